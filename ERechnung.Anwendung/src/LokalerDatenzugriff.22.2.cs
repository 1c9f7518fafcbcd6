using ERechnung.Core;
using ERechnung.Core.Berechnung;
using ERechnung.Core.Mahnwesen;
using ERechnung.Core.Model;
using ERechnung.Core.Sicherheit;
using ERechnung.Core.Texte;
using ERechnung.Data;
using ERechnung.Export.Pdf;
using ERechnung.Mail;
using Microsoft.EntityFrameworkCore;

namespace ERechnung.Anwendung;

/// <summary>IDatenzugriff gegen die eigene SQLite-Datenbank (getrenntes Design).</summary>
public sealed partial class LokalerDatenzugriff : IDatenzugriff
{

    /// <summary>Versand vorbereiten: setzt den Mailvorlagen-Text ein, ermittelt die Empfänger
    /// (Beleg-Empfänger, Kunde, Ansprechpartner mit E-Mail) und die Anhänge. Bei Mahnungen
    /// kommt der Text ggf. aus der Mahnstufe. Der Versand selbst passiert erst nach
    /// der Bestätigung im Dialog.</summary>
    public async Task<Versandentwurf> VersandVorbereitenAsync(int belegId, CancellationToken ct)
    {
        Pruefe(Recht.RechnungenBearbeiten);
        await using ERechnungDbContext db = await _factory.CreateDbContextAsync(ct);
        Beleg beleg = await db.Belege.AsNoTracking().Include(x => x.Positionen).SingleAsync(x => x.Id == belegId, ct);
        Firma firma = await Festschreibung.FirmaFuerAsync(db, beleg, ct);
        Kunde? kunde = beleg.KundeId is { } kid
            ? await db.Kunden.AsNoTracking().Include(k => k.Ansprechpartner).SingleOrDefaultAsync(k => k.Id == kid, ct) : null;

        // Empfänger: Primär der Beleg-Empfänger, dann Kunde + CC, dann Ansprechpartner.
        var kontakte = new List<Kontakt>();
        void Add(string name, string? email)
        {
            if (!string.IsNullOrWhiteSpace(email) && MailAdressen.Pruefe(email))
                kontakte.Add(new Kontakt { Name = name, Email = email! });
        }
        Add(beleg.EmpfaengerFirma ?? beleg.EmpfaengerName, beleg.EmpfaengerEmail);
        if (kunde is not null)
        {
            Add(kunde.Anzeigename, kunde.Email);
            Add($"{kunde.Anzeigename} (CC)", kunde.EmailCc);
            foreach (Ansprechpartner p in kunde.Ansprechpartner)
                Add($"{p.Vorname} {p.Nachname}{(string.IsNullOrWhiteSpace(p.Funktion) ? "" : $", {p.Funktion}")}".Trim(), p.Email);
        }

        Mailvorlage vorlage = await MailvorlageAsync(beleg.Art, ct);

        // Bei Mahnungen bringt die Mahnstufe ggf. ihren eigenen Text mit; der Betreff kommt aus dem Beleg.
        int? mahnstufe = beleg.Art == Belegart.Mahnung ? beleg.Mahnstufe : null;
        if (mahnstufe is not null)
        {
            Mahneinstellungen me = await MahneinstellungenAsync(ct);
            Mahnstufe? stufe = me.Stufen.FirstOrDefault(s => s.Stufe == mahnstufe);
            if (stufe is not null)
            {
                if (!string.IsNullOrWhiteSpace(stufe.EmailText))
                    vorlage = vorlage with { Text = stufe.EmailText };
                vorlage = vorlage with { Betreff = beleg.Betreff ?? vorlage.Betreff };
            }
        }
        var ctx = new Textkontext(beleg, firma, Belegrechner.Berechne(beleg, beleg.Vorauszahlung));

        // Anhänge: PDF + XML aus dem Archiv, gemahnte Rechnungen als Original-PDFs.
        var anhaenge = new List<Anhanginfo>();
        string? archiv = null;
        if (beleg.IstFestgeschrieben)
        {
            archiv = await ArchivwurzelAsync(db, ct);
            anhaenge.Add(new Anhanginfo($"{Belegdateiname(beleg)}.pdf", Groesse(archiv, beleg.ArchivPdfPfad), true, "PDF"));
            if (beleg.ArchivXmlPfad is not null)
                anhaenge.Add(new Anhanginfo($"{Belegdateiname(beleg)}.xml", Groesse(archiv, beleg.ArchivXmlPfad), false, "XML"));
            foreach (Beleg o in await GemahnteRechnungenAsync(db, beleg, ct))
                anhaenge.Add(new Anhanginfo($"{Belegdateiname(o)}.pdf", Groesse(archiv, o.ArchivPdfPfad), false, "Original"));
        }

        int bisher = await db.Versandprotokolle.CountAsync(v => v.BelegId == belegId && v.Erfolgreich, ct);
        return new Versandentwurf(
            beleg.EmpfaengerEmail ?? kunde?.Email ?? "",
            kunde?.EmailCc ?? "",
            "",
            Platzhalter.Ersetze(vorlage.Betreff, ctx).Replace("\n", " "),
            Platzhalter.Ersetze(vorlage.Text, ctx),
            anhaenge, kontakte, bisher);
    }
}
