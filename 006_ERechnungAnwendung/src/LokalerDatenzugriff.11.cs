/*
 * Checks a dispatch order for one document before sending: it resolves the mail account, the
 * recipient, CC and BCC lists, and an optional fixed attachment. Each dispatch is then written to
 * the log, and a successful send moves a freshly captured document to the created state. The
 * user's confirmation of the liability notice is stored and read back as a JSON setting tied to a
 * 64-digit hex check value, so a confirmation counts only while that value matches. Static helpers
 * build non-taxable claim line items, map column types to XML data-type elements, read optional
 * values from a dictionary and add an address to a comma-separated list without duplicating it.
 * Every database method opens its own short-lived context from the factory.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using Microsoft.EntityFrameworkCore;
using ERechnung.Core.Dienste;
using ERechnung.Core.Export;
using ERechnung.Core.Model;
using ERechnung.Core.Sicherheit;
using ERechnung.Data;
using ERechnung.Mail;

namespace ERechnung.Anwendung;

public sealed partial class LokalerDatenzugriff : IDatenzugriff
{
    // Versandprotokoll ----------------------------------------------------------------

    private async Task<(Beleg Beleg, MailKonto Konto, List<string> An, List<string> Cc, List<string> Bcc, List<Anhang> Anhaenge)> VersandauftragPruefenAsync(
        int belegId, Versandauftrag auftrag, bool anMussSein, CancellationToken ct)
    {
        // These channel checks run before any database access. An account explicitly marked
        // inactive is refused, but a missing account counts as active through the ?? true
        // fallback, because the mailbox is resolved further down.
        if (auftrag.Kanal == Versandkanal.Email && !(auftrag.Konto?.Aktiv ?? true))
        {
            throw new EingabeFehlerException(new Meldung<string>(
                "Das Postfach ist deaktiviert (vorbereitet für den Empfang von Mandanten). Es kann keine E-Mail versendet werden."));
        }

        // Only electronic dispatch needs the liability confirmation flag on the order; the other
        // channels pass without it.
        if (auftrag.Kanal == Versandkanal.Elektronisch && !auftrag.PruefpflichtBestaetigt)
        {
            throw new EingabeFehlerException(new Meldung<string>(
                "Die Prüfpflicht (HGB 257) ist Voraussetzung: mit der bereitgestellten Datei und mit einer E-Mail muss die Bestätigung bereits erreichbar sein. An der elektronischen Schnittstelle wird der Drucker des Empfängers angesprochen, es wird nichts bereitgestellt."));
        }

        using var db = await _factory.CreateDbContextAsync(ct);
        // The partner is loaded with the document because its e-mail is the fallback recipient
        // below. An unknown id ends in an input error rather than null.
        var beleg = await db.Belege
            .Include(b => b.Partner)
            .SingleOrDefaultAsync(b => b.Id == belegId, ct)
            ?? throw new EingabeFehlerException(new Meldung<string>("Der Beleg wurde nicht gefunden."));

        if (auftrag.Kanal == Versandkanal.Email)
        {
            MailKonto konto;
            // An explicit account on the order wins. Otherwise the client's rules from RegelnAsync
            // supply their receiving account, and if RegelnAsync returns null, AusMandant builds
            // the rules from the client record itself.
            if (auftrag.Konto != null)
            {
                konto = auftrag.Konto;
            }
            else
            {
                // Ohne ausdrückliches Konto folgt der Versand dem Postfach des Mandanten.
                if (beleg.Mandant == null)
                {
                    throw new EingabeFehlerException(new Meldung<string>(
                        "Das Dokument ist keinem Mandanten zugeordnet; es lässt sich kein E-Mail-Postfach bestimmen."));
                }
                konto = ((await RegelnAsync(beleg.Mandant.Id, ct)) ?? AusMandant(beleg.Mandant)).Empfang;
            }

            if (string.IsNullOrWhiteSpace(konto.Server) || string.IsNullOrWhiteSpace(konto.Absenderadresse))
            {
                throw new EingabeFehlerException(new Meldung<string>(
                    "Für das E-Mail-Versandkonto sind Server und Absenderadresse erforderlich."));
            }


            // The order's address overrides the partner's e-mail, and Zerlege turns that string
            // into the recipient list.
            var an = Adressen.Zerlege(auftrag.E_MailAdresse ?? beleg.Partner?.E_Mail!);
            if (auftrag.MandantVertreten)
            {
                // When the order acts for the client, the client's addresses are appended and
                // OhneDoppelte merges both lists, so an address found in both is sent only once.
                an = Adressen.OhneDoppelte(an.Concat(VertreteneAdressen(konto)));
            }
            if (an.Count == 0)
            {
                throw new EingabeFehlerException(new Meldung<string>("Für diese E-Mail ist keine Empfängeradresse hinterlegt."));
            }

            // CC and BCC each have three cases. A list on the order replaces the account default.
            // An empty list on the order means none at all. No list on the order falls back to the
            // account's string. Example: ZusatzCc empty with CcVersand set gives null.
            var cc = auftrag.ZusatzCc is { } aC
                ? (aC.Count == 0 ? null : Adressen.OhneDoppelte(aC))
                : (konto.CcVersand == null ? null : Adressen.Zerlege(konto.CcVersand));
            var bcc = auftrag.ZusatzBcc is { } aB
                ? (aB.Count == 0 ? null : Adressen.OhneDoppelte(aB))
                : (konto.BccVersand == null ? null : Adressen.Zerlege(konto.BccVersand));

            List<Anhang>? anhaenge = null;
            // The account's fixed attachment is read completely into memory through the document
            // store. It is named by its file name and typed by MailAuswerter.Anhangart.
            if (!string.IsNullOrEmpty(konto.AnlageDatei))
            {
                using var m = new MemoryStream();
                await _dokumente.HohlenAsync(konto.AnlageDatei, m, ct);
                anhaenge = [new Anhang(System.IO.Path.GetFileName(konto.AnlageDatei), MailAuswerter.Anhangart(konto.AnlageDatei), m.ToArray())];
            }


            // An der Adresse darf es nichts auszusetzen geben, und mindestens ein
            // Dokument wird es geben: eingebettet oder per Link.
            if (anMussSein)
            {
                // Only the attachment list from AbschlussBausteine is used here; the text builder
                // is thrown away. The order's closing label takes precedence over the account's
                // Anlagefuss.
                var (_, angehaengt, _) = AbschlussBausteine(auftrag, auftrag.E_MailAbschlussBez ?? konto.Anlagefuss, new StringBuilder());
                if (angehaengt.Count == 0)
                {
                    throw new EingabeFehlerException(new Meldung<string>(
                        "Die E-Mail enthält weder sichtbare Daten noch einen Anhang."));
                }
            }

            return (beleg, konto, an, cc, bcc, anhaenge);
        }

        // Non-e-mail channels get the order's account unchecked, an empty recipient list, and null
        // for CC, BCC and attachments, so those values carry no meaning on these channels.
        return (beleg, auftrag.Konto!, [], null!, null!, null!);
    }

    private async Task ProtokollSpeichernAsync(Versandprotokoll v, Beleg b, CancellationToken ct)
    {
        // The log entry and the status change are saved by one SaveChangesAsync. The audit entry
        // follows only after that save has succeeded.
        await using var db = await _factory.CreateDbContextAsync(ct);
        db.Versandprotokolle.Add(v);
        if (v.Erfolgreich)
        {
            // The document is reloaded in this context so that its status change is tracked and
            // saved together with the log entry.
            var d = await db.Belege.SingleAsync(x => x.Id == b.Id, ct);
            // Einmal versendet, gilt der Beleg als erstellt; ein erneuter Versand lässt den Stand unverändert.
            if (d.Status == Belegstatus.Erfasst) d.Status = Belegstatus.Erstellt;
        }
        await db.SaveChangesAsync(ct);
        await _protokoll.SchreibeAsync("Beleg", b.Id, Protokollaktion.Freigabe,
            $"{(v.Erfolgreich ? "erfolgreich" : "FEHLGESCHLAGEN")} an {v.An}{(v.Cc == null ? "" : ", CC " + v.Cc)}{(v.Bcc == null ? "" : ", BCC " + v.Bcc)}", ct);
    }

    public async Task<List<Versandprotokoll>> VersandprotokollAsync(int belegId, CancellationToken ct = default)
    {
        Pruefe(Recht.AnsehenRecht);
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Returns read-only entries, newest first.
        return await db.Versandprotokolle.AsNoTracking()
            .Where(v => v.BelegId == belegId)
            .OrderByDescending(v => v.Zeitpunkt)
            .ToListAsync(ct);
    }

    public async Task<Pruefpflichtbestaetigung?> PruefpflichtAsync(string pruefwert, CancellationToken ct = default)
    {
        Pruefe(Recht.AnsehenRecht);
        // Returns null when the setting is missing, when its JSON cannot be read, or when the
        // stored check value differs, compared case-insensitively.
        var rohwert = await EinstellungAsync("Pruefpflicht.Bestaetigt", ct);
        if (string.IsNullOrEmpty(rohwert))
        {
            return null;
        }
        try
        {
            var b = JsonSerializer.Deserialize<Pruefpflichtbestaetigung>(rohwert);
            return b != null && string.Equals(b.Pruefwert, pruefwert, StringComparison.OrdinalIgnoreCase) ? b : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public async Task<Pruefpflichtbestaetigung> PruefpflichtBestaetigenAsync(string pruefwert, string quelle, CancellationToken ct = default)
    {
        Pruefe(Recht.StammPflegen);
        // Exactly 64 hex digits of either case are accepted. The value is stored in lowercase, so
        // the later comparison does not depend on the input case.
        if (pruefwert.Length != 64 || !pruefwert.All(Uri.IsHexDigit))
        {
            throw new EingabeFehlerException(new Meldung<string>(
                "Ungültiger Prüfwert des Hinweises „Prüfpflicht und Haftung“."));
        }

        // A blank source becomes "im Programm", otherwise it is trimmed. The time comes from the
        // injected time provider's local clock.
        var b = new Pruefpflichtbestaetigung(pruefwert.ToLowerInvariant(), _zeit.GetLocalNow().DateTime,
            Benutzer.Anmeldename, string.IsNullOrWhiteSpace(quelle) ? "im Programm" : quelle.Trim());
        // Stored under the same key that PruefpflichtAsync reads; the audit entry shows only the
        // first 12 digits.
        await EinstellungInternAsync("Pruefpflicht.Bestaetigt", JsonSerializer.Serialize(b), ct);
        await _protokoll.SchreibeAsync("Einstellungen", null, Protokollaktion.Aendern,
            $"Hinweis „Prüfpflicht und Haftung“ bestätigt {b.Quelle} (Prüfwert {b.Pruefwert[..12]}…)", ct);
        return b;
    }

    // Weitere Forderung -------------------------------------------------------------------------

    private static DateOnly? DatumAus(string k, IReadOnlyDictionary<string, string> werte) =>
        werte.TryGetValue(k, out var s) && DateOnly.TryParse(s, CultureInfo.InvariantCulture, out var d) ? d : null;

    /// <summary>
    /// Builds one unit (C62) at the given net amount, not taxable at 0 percent, with a fixed
    /// exemption text. bezug links the item to a referenced document.
    /// </summary>
    internal static Belegposition DienstleistungSatz(string bezeichnung, decimal betrag, int? bezug, string? langtext = null) => new()
    {
        Bezeichnung = bezeichnung,
        Langtext = langtext,
        Menge = 1m,
        Einheit = "C62",
        EinzelpreisNetto = betrag,
        BezugBelegId = bezug,
        SteuerKategorie = Steuerkategorie.NichtSteuerbar,
        SteuerProzent = 0m,
        BefreiungsgrundText = "Nicht umsatzsteuerbar (Forderung bzw. Schadensersatz)"
    };

    /// <summary>
    /// Zahl gets two decimal places, Ganzzahl a plain numeric, Datum a day.month.year format, and
    /// every other type falls back to alphanumeric.
    /// </summary>
    private static XElement Datentyp<T>(Spaltentyp t) => t switch
    {
        Spaltentyp.Zahl => new XElement("Numeric", new XElement("Accuracy", 2)),
        Spaltentyp.Ganzzahl => new XElement("Numeric"),
        Spaltentyp.Datum => new XElement("Date", new XElement("Format", "DD.MM.YYYY")),
        _ => new XElement("AlphaNumeric")
    };

    /// <summary>
    /// A missing key and an empty string both give null; whitespace is kept. DatumAus likewise
    /// gives null for a value that does not parse as an invariant-culture date.
    /// </summary>
    private static string? TextAus(string k, IReadOnlyDictionary<string, string> werte) =>
        werte.TryGetValue(k, out var s) && s.Length > 0 ? s : null;

    internal static string? LeerAlsNull(string? s) => string.IsNullOrEmpty(s) ? null : s;

    internal static string AdresseErgaenzen(string? liste, string adresse)
    {
        if (Adressen.Zerlege(liste).Any(a => a.Equals(adresse, StringComparison.OrdinalIgnoreCase)))
        {
            return liste ?? "";
        }
        return string.IsNullOrWhiteSpace(liste) ? adresse : liste.Trim() + ", " + adresse;
    }

    private sealed record Vorbereitung(
        List<(Exportbeleg Datei, bool Gutschrift)>? Belege, List<string> Allgemein, Firma Firma, Exporteinstellungen Einstellungen);

    private sealed record Spalte<T>(string Name, Spaltentyp Typ, Func<T, object?> Wert, string? Verweis = null);
}
