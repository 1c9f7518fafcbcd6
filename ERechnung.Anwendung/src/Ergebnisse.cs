/*
 * Immutable records that group related values, such as two Beleg instances, mail account settings,
 * contacts, and a send draft with its attachment info.
 */
using System.Collections.Generic;
using ERechnung.Core.Model;
using ERechnung.Mail;

namespace ERechnung.Anwendung;

public sealed record Korrekturergebnis(Beleg Storno, Beleg Kopie);

public sealed record Belegverweis(int BelegId, string Beschreibung);

public sealed record MailEinstellungen(MailKonto Konto, bool HatPasswort);

public sealed record Mailvorlage(string Betreff, string Text);

public sealed record Kontakt(string Name, string Adresse)
{
	public override string ToString()
	{
		return string.IsNullOrWhiteSpace(Name) ? Adresse : $"{Name} <{Adresse}>";
	}
}

public sealed record Anhanginfo(string Dateiname, long Groesse, bool Pflicht, string Typ = "PDF");

public sealed record Versandentwurf(string An, string Cc, string Bcc, string Betreff, string Text, IReadOnlyList<Anhanginfo> Anhaenge, IReadOnlyList<Kontakt> Kontakte, int BisherigeVersendungen);
