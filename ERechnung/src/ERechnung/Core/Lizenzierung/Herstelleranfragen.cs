/*
 * Each Pruefen overload runs its checks in a fixed order and returns the message of the first
 * check that fails, or null when all pass, so a caller only ever sees one problem at a time. Both
 * overloads use the shared IstEmail and Lang helpers. Order validation also asks Modulkatalog
 * about each requested module.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ERechnung.Core.Lizenzierung;

/// <summary>Bestellung der Jahreslizenz.</summary>
public sealed record Bestellanfrage(
    string Installationsnummer,
    string Lizenznummer,
    string Version,
    IReadOnlyList<string> Module,
    int Arbeitsplaetze,
    IReadOnlyList<string> Firmen,
    Bestellkunde Kunde,
    string Bemerkung,
    decimal JahrespreisNetto,
    bool BedingungenAkzeptiert,
    string? Produktkennung = null);

/// <summary>Antwort des Servers: die Bestellnummer (Auftragsnummer).</summary>
public sealed record Bestellantwort(string Bestellnummer, string Meldung);

/// <summary>Ein Support- oder Änderungsticket.</summary>
public sealed record Ticketanfrage(
    Ticketart Art,
    string Betreff,
    string Text,
    string Name,
    string Email,
    string Firma,
    string? Version = null,
    string? Installationsnummer = null,
    string? Lizenznummer = null,
    string? System = null);

/// <summary>Der Server bestätigt das Ticket mit einer Ticketnummer.</summary>
public sealed record Ticketantwort(string Ticketnummer, string Meldung);

/// <summary>Prüfung der Eingaben vor dem Versand – unabhängig von der Oberfläche, damit sie in den Tests greifbar ist.</summary>
public static partial class Herstelleranfragen
{
    /// <summary>Obergrenzen für die Bestellung.</summary>
    public const int MaxArbeitsplaetze = 99;
    public const int MaxFirmen = 20;

    public const int MaxBytes = 32 * 1024;

    /// <summary>
    /// Three groups of four digits or capital letters joined by hyphens, so "AB12-CD34-EF56"
    /// matches while lowercase letters or missing hyphens do not.
    /// </summary>
    [GeneratedRegex(@"^[0-9A-Z]{4}-[0-9A-Z]{4}-[0-9A-Z]{4}$")]
    private static partial Regex InstallationsnummerMuster();

    [GeneratedRegex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$")]
    private static partial Regex EmailMuster();

    public static bool IstEmail(string? s) => s is not null && s.Length <= 200 && EmailMuster().IsMatch(s.Trim());

    /// <summary>Fehlermeldung für die Bestellung – null, wenn alles stimmt.</summary>
    public static string? Pruefen(Bestellanfrage b)
    {
        // A null number is tested as an empty string, which the pattern rejects, so null and
        // malformed numbers get the same message.
        if (!InstallationsnummerMuster().IsMatch(b.Installationsnummer ?? ""))
            return "Die Installationsnummer fehlt – bitte einmal „Jetzt online abgleichen“ wählen.";

        var k = b.Kunde;
        if (k is null)
            return "Die Rechnungsanschrift fehlt.";
        if (string.IsNullOrWhiteSpace(k.Firma) || k.Firma.Length > 200)
            return "Bitte in den Firmendaten den Firmennamen eintragen.";
        if (string.IsNullOrWhiteSpace(k.Strasse) || string.IsNullOrWhiteSpace(k.Plz) || string.IsNullOrWhiteSpace(k.Ort))
            return "Bitte in den Firmendaten die Anschrift (Straße, PLZ, Ort) eintragen – sie ist die Rechnungsanschrift.";
        // Null fields count as length zero here, so only the fields checked above are mandatory
        // and the rest are just capped at 200 characters.
        if (Lang(k.Strasse, k.Plz, k.Ort, k.Land, k.Ansprechpartner, k.Telefon, k.UstIdNr))
            return "Eine Angabe der Anschrift ist zu lang.";
        if (!IstEmail(k.Email))
            return "Bitte eine gültige E-Mail-Adresse angeben (für Auftragsbestätigung und Rechnung).";

        // Inclusive range, so 1 and 99 pass while 0 and 100 fail.
        if (b.Arbeitsplaetze is < 1 or > MaxArbeitsplaetze)
            return $"Arbeitsplätze: 1 bis {MaxArbeitsplaetze}.";
        // A null list fails like an empty one, and every company name must be non-blank and at
        // most 200 characters.
        if (b.Firmen is null || b.Firmen.Count is < 1 or > MaxFirmen || b.Firmen.Any(f => string.IsNullOrWhiteSpace(f) || f.Length > 200))
            return $"Firmen: 1 bis {MaxFirmen}, jeweils mit Namen.";
        // Nur was öffentlich im Katalog steht, lässt sich bestellen.
        if (b.Module?.FirstOrDefault(m => Modulkatalog.Finden(m) is not { Typ: Modultyp.Public }) is { } k2)
            return "Das Modul „" + k2 + "“ lässt sich nicht bestellen.";
        // A missing remark counts as zero characters, so the remark is optional.
        if ((b.Bemerkung?.Length ?? 0) > 2000)
            return "Die Bemerkung ist zu lang (höchstens 2000 Zeichen).";
        if (!b.BedingungenAkzeptiert)
            return "Bitte AGB und Lizenzvertrag bestätigen.";
        return null;
    }

    /// <summary>Fehlermeldung für ein Ticket – null, wenn alles stimmt.</summary>
    public static string? Pruefen(Ticketanfrage t)
    {
        // The minimum of 3 counts trimmed characters, but the 200 maximum on the next check counts
        // the raw length including spaces.
        if (string.IsNullOrWhiteSpace(t.Betreff) || t.Betreff.Trim().Length < 3)
            return "Bitte einen kurzen Betreff eingeben.";
        if (t.Betreff.Length > 200)
            return "Der Betreff ist zu lang (höchstens 200 Zeichen).";
        if (string.IsNullOrWhiteSpace(t.Text) || t.Text.Trim().Length < 10)
            return "Bitte beschreiben Sie Ihr Anliegen in ein paar Sätzen.";
        if (t.Text.Length > 10000)
            return "Die Beschreibung ist zu lang (höchstens 10.000 Zeichen).";
        // Unlike an order, a ticket may leave the e-mail blank, and only a non-blank address is
        // validated.
        if (!string.IsNullOrWhiteSpace(t.Email) && !IstEmail(t.Email))
            return "Die E-Mail-Adresse ist ungültig.";
        if (Lang(t.Name, t.Firma, t.Version, t.Installationsnummer, t.Lizenznummer, t.System))
            return "Eine Angabe ist zu lang.";
        return null;
    }

    /// <summary>
    /// True as soon as any value exceeds 200 characters, with null values counting as empty.
    /// </summary>
    private static bool Lang(params string?[] werte) => werte.Any(w => (w?.Length ?? 0) > 200);

    /// <summary>
    /// Every value other than Fehler and Wunsch falls through to "Frage", including undefined enum
    /// values.
    /// </summary>
    public static string ArtText(Ticketart art) => art switch
    {
        Ticketart.Fehler => "Fehler",
        Ticketart.Wunsch => "Änderungswunsch",
        _ => "Frage"
    };

    /// <summary>
    /// The Web defaults give camelCase property names and case-insensitive matching when reading.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
