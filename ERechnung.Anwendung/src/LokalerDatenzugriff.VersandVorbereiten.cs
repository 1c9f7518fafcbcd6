/*
 * Builds a send draft for one document: it checks the sending permission, then loads the document,
 * its company and optional customer, and gathers address suggestions from the document, the
 * customer and its contact persons. The mail template for the document type is chosen, and for a
 * reminder the dunning stage's settings can replace its text and subject. Placeholders in subject
 * and text are filled from a context that carries the computed totals. Archived files are listed
 * as attachments only for finalized documents, and the self-copy settings decide whether the own
 * address goes to CC or BCC.
 */
using ERechnung.Core.Berechnung;
using ERechnung.Core.Model;
using ERechnung.Core.Sicherheit;
using ERechnung.Core.Texte;
using ERechnung.Data;
using Microsoft.EntityFrameworkCore;

namespace ERechnung.Anwendung;

/// <summary>Greift direkt auf die gemeinsame Datenbank zu (Einzelplatz).</summary>
public sealed partial class LokalerDatenzugriff : IDatenzugriff
{
    public async Task<Versandentwurf> VersandVorbereitenAsync(int belegId, CancellationToken ct = default)
    {
        Pruefe(Recht.BelegeBearbeiten);
        await using var db = await _factory.CreateDbContextAsync(ct);
        // SingleAsync throws if no document has this id; the document is read untracked because
        // nothing is saved here.
        var beleg = await db.Belege.AsNoTracking().Include(x => x.Positionen).SingleAsync(x => x.Id == belegId, ct);
        var firma = await Festschreibung.FirmaFuerAsync(db, beleg, ct);
        var kunde = beleg.KundeId is { } kid
            ? await db.Kunden.AsNoTracking().Include(k => k.Ansprechpartner).SingleOrDefaultAsync(k => k.Id == kid, ct)
            : null;
        var kontakte = new List<Kontakt>();
        // Skips blank addresses but keeps duplicates, so one address can appear under several
        // names.
        void Kontakt(string name, string adresse)
        {
            if (!string.IsNullOrWhiteSpace(adresse))
                kontakte.Add(new Kontakt(name, adresse));
        }
        Kontakt(beleg.EmpfaengerFirma ?? beleg.EmpfaengerName, beleg.EmpfaengerEmail);
        if (kunde != null)
        {
            Kontakt(kunde.Anzeigename, kunde.Email);
            Kontakt(kunde.Anzeigename + " (CC)", kunde.EmailCc);
            // Each name is first and last name plus ", Funktion" when set; Trim drops the space
            // left by an empty name part.
            foreach (var a in kunde.Ansprechpartner)
                Kontakt(($"{a.Vorname} {a.Nachname}"
                    + (string.IsNullOrWhiteSpace(a.Funktion) ? "" : $", {a.Funktion}")).Trim(), a.Email);
        }
        var vorlage = await MailvorlageAsync(beleg.Art, ct);
        int? stufe = beleg.Art == Belegart.Mahnung ? beleg.Mahnstufe : null;
        if (stufe is { } st)
        {
            var einstellungen = await MahneinstellungenAsync(ct);
            var s = einstellungen.Stufen.FirstOrDefault(x => x.Stufe == st);
            if (s != null)
            {
                // Der E-Mail-Text der Stufe ersetzt den Vorlagentext; ein gespeicherter Betreff
                // des Belegs hat Vorrang vor dem der Vorlage.
                if (!string.IsNullOrWhiteSpace(s.EmailText))
                    vorlage = vorlage with { Text = s.EmailText };
                // Runs whenever the stage exists, even if that stage has no e-mail text of its
                // own.
                vorlage = vorlage with { Betreff = beleg.Betreff ?? vorlage.Betreff };
            }
        }
        var kontext = new Textkontext(beleg, firma, Belegrechner.Berechne(beleg, beleg.Vorauszahlung));

        var anhaenge = new List<Anhanginfo>();
        if (beleg.IstFestgeschrieben)
        {
            var wurzel = await ArchivwurzelAsync(db, ct);
            // The PDF is the only mandatory attachment; the XML and the reminded invoices are
            // optional.
            anhaenge.Add(new Anhanginfo(Belegdateiname(beleg) + ".pdf",
                Groesse(wurzel, beleg.ArchivPdfPfad), Pflicht: true, Typ: "PDF"));
            if (beleg.ArchivXmlPfad != null)
                anhaenge.Add(new Anhanginfo(Belegdateiname(beleg) + ".xml",
                    Groesse(wurzel, beleg.ArchivXmlPfad), Pflicht: false, Typ: "XML"));
            foreach (var rechnung in await GemahnteRechnungenAsync(beleg, db, ct))
                anhaenge.Add(new Anhanginfo(Belegdateiname(rechnung) + ".pdf",
                    Groesse(wurzel, rechnung.ArchivPdfPfad), Pflicht: false, Typ: "Original"));
        }

        var bisherigeVersendungen = await db.Versandprotokolle.CountAsync(v => v.BelegId == belegId && v.Erfolgreich, ct);
        var eigenkopie = EigenkopieAus(await MailwerteAsync(db, ct));
        // CC starts from the customer's CC address and the self-copy is appended to it, while BCC
        // holds only the own address.
        var cc = kunde?.EmailCc ?? "";
        var bcc = "";
        if (eigenkopie.Aktiv && eigenkopie.Art == Eigenkopieart.Cc)
            cc = AdresseErgaenzen(cc, eigenkopie.Adresse);
        if (eigenkopie.Aktiv && eigenkopie.Art == Eigenkopieart.Bcc)
            bcc = eigenkopie.Adresse;
        // The recipient prefers the document's address over the customer's; newlines in the
        // subject become spaces so it stays on one line.
        return new Versandentwurf(
            beleg.EmpfaengerEmail ?? kunde?.Email ?? "",
            cc,
            bcc,
            Platzhalter.Ersetze(vorlage.Betreff, kontext).Replace("\n", " "),
            Platzhalter.Ersetze(vorlage.Text, kontext),
            anhaenge,
            kontakte,
            bisherigeVersendungen);
    }
}
