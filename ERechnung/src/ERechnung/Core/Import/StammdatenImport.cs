/*
 * Imports customer and article master data from CSV, exports it again and builds sample files.
 * Columns are mapped to fields by header name. Each row then runs through a field table whose
 * setters turn cells into entity properties and whose readers drive the export. Einlesen parses
 * every row, matches it against existing records and, under the update rule, applies the row to a
 * JSON copy of the match. KundenPruefen and ArtikelPruefen then add plausibility errors, hints and
 * in-file duplicate checks, and set each row's action; customers without a number get one last. A
 * Kontext carries tax rates and the current row's hints between setters and Einlesen, and Bericht
 * renders the result as text.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using ERechnung.Core.Model;
using ERechnung.Core.Zahlung;

namespace ERechnung.Core.Import;

/// <summary>
/// Stammdatenimport aus CSV: Spaltenzuordnung, Plausibilisierung, Dubletten- und Nummernprüfung sowie Export und Musterdateien.
/// Die Umwandlung zwischen CSV-Zellen und Stammdatensätzen steht in den Feldtabellen; der Export liest dieselben Tabellen.
/// </summary>
public static partial class Stammdatenimport
{
    /// <summary>
    /// German culture, used to format prices in row descriptions and the timestamp in the report.
    /// </summary>
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    // ------------------------------------------------------------------ Feldtabellen

    private sealed record Feld<T>(Importfeld Info, Func<T, Kontext, string?> Lesen, Action<T, string?, Kontext> Setzen);

    /// <summary>Zustand eines Importlaufs: verfügbare Steuersätze und gesammelte Hinweise der aktuellen Zeile.</summary>
    public sealed class Kontext
    {
        public Kontext(IReadOnlyList<Steuersatz> steuersaetze)
        {
            Steuersaetze = steuersaetze;
            Hinweise = new List<string>();
        }

        /// <summary>
        /// Customer runs pass an empty list, because only the article tax-rate field reads these
        /// rates.
        /// </summary>
        public IReadOnlyList<Steuersatz> Steuersaetze { get; }

        /// <summary>
        /// Setters append to this shared list while a row is parsed; Einlesen moves the entries
        /// into the row and clears the list, so hints never leak into the next row.
        /// </summary>
        internal List<string> Hinweise { get; }
    }

    /// <summary>Erkennt ISO-Codes und gängige Ländernamen; unbekannte Namen werden abgelehnt statt stillschweigend übernommen.</summary>
    private static readonly Dictionary<string, string> Laender = new(StringComparer.OrdinalIgnoreCase)
    {
        ["deutschland"] = "DE", ["germany"] = "DE", ["d"] = "DE", ["brd"] = "DE",
        ["österreich"] = "AT", ["oesterreich"] = "AT", ["austria"] = "AT", ["a"] = "AT",
        ["schweiz"] = "CH", ["switzerland"] = "CH", ["ch"] = "CH",
        ["frankreich"] = "FR", ["france"] = "FR", ["italien"] = "IT",
        ["niederlande"] = "NL", ["holland"] = "NL", ["belgien"] = "BE", ["luxemburg"] = "LU",
        ["dänemark"] = "DK", ["polen"] = "PL", ["tschechien"] = "CZ", ["spanien"] = "ES",
        ["vereinigtes königreich"] = "GB", ["großbritannien"] = "GB", ["england"] = "GB",
        ["usa"] = "US", ["vereinigte staaten"] = "US",
        ["liechtenstein"] = "LI", ["schweden"] = "SE", ["ungarn"] = "HU", ["slowenien"] = "SI",
    };

    /// <summary>
    /// The order of this table is the column order of the export and the sample file, and the order
    /// in which Anwenden applies fields. Entries built through F receive trimmed text or null. That
    /// is why the required address setters use ?? "" to store an empty string. Land is built
    /// directly, so Land() receives the raw cell.
    /// </summary>
    private static readonly List<Feld<Kunde>> KundenFelder =
    [
        F<Kunde>("Kundennummer", "= Debitorennummer, nur Ziffern (ab 10000); leer = nächste freie Nummer",
            k => k.Kundennummer, static (k, w) => k.Kundennummer = w ?? "",
            aliase: ["kundennr", "kdnr", "kundennummer", "kunden-nr", "kd-nr", "customer number", "customerno", "nr", "nummer"]),
        F<Kunde>("Debitorennummer", "nur für Altdaten: wird zur Kundennummer, wenn diese fehlt oder Buchstaben enthält",
            k => k.Debitorennummer?.ToString(CultureInfo.InvariantCulture),
            static (k, w) => k.Debitorennummer = w is null ? null
                : long.TryParse(w.Replace(" ", ""), out var n) ? n : throw new FormatException($"Debitorennummer „{w}“ besteht nicht nur aus Ziffern."),
            aliase: ["debitor", "debitorennr", "debitorenkonto", "personenkonto", "konto", "kontonummer"]),
        F<Kunde>("Firmenname", "Firma (oder Nachname angeben)", k => k.Firmenname, static (k, w) => k.Firmenname = w,
            aliase: ["firma", "firmenname", "name", "name1", "unternehmen", "company", "kunde", "kundenname", "firmierung"]),
        F<Kunde>("Anrede", "z. B. Herr, Frau", k => k.Anrede, static (k, w) => k.Anrede = w, aliase: ["anrede", "salutation"]),
        F<Kunde>("Vorname", "", k => k.Vorname, static (k, w) => k.Vorname = w, aliase: ["vorname", "firstname"]),
        F<Kunde>("Nachname", "Pflicht, wenn kein Firmenname", k => k.Nachname, static (k, w) => k.Nachname = w, aliase: ["nachname", "familienname", "lastname", "surname"]),
        F<Kunde>("Strasse", "Straße und Hausnummer", k => k.Strasse, static (k, w) => k.Strasse = w ?? "", pflicht: true,
            aliase: ["strasse", "straße", "str", "strassehausnummer", "adresse", "anschrift", "street"]),
        F<Kunde>("Adresszusatz", "", k => k.Adresszusatz, static (k, w) => k.Adresszusatz = w, aliase: ["adresszusatz", "zusatz", "name2", "co"]),
        F<Kunde>("Plz", "Postleitzahl", k => k.Plz, static (k, w) => k.Plz = w ?? "", pflicht: true,
            aliase: ["plz", "postleitzahl", "zip", "postcode"]),
        F<Kunde>("Ort", "", k => k.Ort, static (k, w) => k.Ort = w ?? "", pflicht: true, aliase: ["ort", "stadt", "city", "wohnort"]),
        new Feld<Kunde>(
            new Importfeld("Land", "ISO-Code (DE, AT, …) oder Name; leer = DE", false, ["land", "länderkennzeichen", "laenderkennzeichen", "country", "staat"]),
            (k, _) => k.Land, (k, w, _) => k.Land = Land(w)),
        F<Kunde>("Email", "Rechnungs-E-Mail, mehrere mit Komma", k => k.Email, static (k, w) => k.Email = w,
            aliase: ["email", "e-mail", "mail", "rechnungsemail", "emailadresse"]),
        F<Kunde>("EmailCc", "Kopie an", k => k.EmailCc, static (k, w) => k.EmailCc = w, aliase: ["emailcc", "cc"]),
        F<Kunde>("Telefon", "", k => k.Telefon, static (k, w) => k.Telefon = w, aliase: ["telefon", "tel", "phone", "telefonnummer"]),
        F<Kunde>("UStIdNr", "USt-IdNr., z. B. DE123456789", k => k.UStIdNr, static (k, w) => k.UStIdNr = w?.Replace(" ", "").ToUpperInvariant(),
            aliase: ["ustidnr", "ustid", "ustidnummer", "umsatzsteuerid", "umsatzsteueridentifikationsnummer", "vatid", "vat"]),
        F<Kunde>("Steuernummer", "", k => k.Steuernummer, static (k, w) => k.Steuernummer = w, aliase: ["steuernummer", "stnr", "steuernr"]),
        F<Kunde>("LeitwegId", "für öffentliche Auftraggeber (XRechnung)", k => k.LeitwegId, static (k, w) => k.LeitwegId = w, aliase: ["leitwegid", "leitweg"]),
        F<Kunde>("Iban", "", k => k.Iban, static (k, w) => k.Iban = w?.Replace(" ", "").ToUpperInvariant(), aliase: ["iban"]),
        F<Kunde>("Bic", "", k => k.Bic, static (k, w) => k.Bic = w?.Replace(" ", "").ToUpperInvariant(), aliase: ["bic", "swift"]),
        F<Kunde>("ZahlungszielTage", "abweichendes Zahlungsziel in Tagen", k => k.ZahlungszielTage?.ToString(CultureInfo.InvariantCulture),
            static (k, w) => k.ZahlungszielTage = w is null ? null : Werte.Ganzzahl(w),
            aliase: ["zahlungsziel", "zahlungszieltage", "ziel", "zieltage", "zahlungsfrist"]),
        F<Kunde>("Unternehmer", "ja = Unternehmer (B2B), nein = Verbraucher; leer = ja", k => Werte.Text(k.IstUnternehmer),
            static (k, w) => k.IstUnternehmer = w is null || Werte.Wahrheitswert(w),
            aliase: ["unternehmer", "istunternehmer", "b2b", "gewerblich"]),
        F<Kunde>("Kostenstelle", "", k => k.Kostenstelle, static (k, w) => k.Kostenstelle = w, aliase: ["kostenstelle", "kost1"]),
        F<Kunde>("Notiz", "", k => k.Notiz, static (k, w) => k.Notiz = w, aliase: ["notiz", "bemerkung", "bemerkungen", "kommentar", "info"]),
        F<Kunde>("Aktiv", "ja/nein; leer = ja", k => Werte.Text(k.Aktiv), static (k, w) => k.Aktiv = w is null || Werte.Wahrheitswert(w),
            aliase: ["aktiv", "active"]),
    ];

    /// <summary>Schlüssel für den Abgleich: die Artikelnummer, bei leerer Nummer die normalisierte Bezeichnung.</summary>
    internal static string ArtikelSchluessel(Artikel a) =>
        string.IsNullOrWhiteSpace(a.Artikelnummer) ? "B:" + Normalisiere(a.Bezeichnung) : "N:" + a.Artikelnummer.Trim().ToUpperInvariant();

    /// <summary>
    /// Einheit, PreisNetto and Steuersatz are built directly because their setters need the
    /// Kontext, for hints or tax rates; they receive the untrimmed cell. The Steuersatz reader
    /// writes the matching rate's percentage, for example 19, which Steuersatz() resolves again on
    /// reimport. A rate id that is no longer in the list exports as an empty cell.
    /// </summary>
    private static readonly List<Feld<Artikel>> ArtikelFelder =
    [
        F<Artikel>("Artikelnummer", "", a => a.Artikelnummer, static (a, w) => a.Artikelnummer = w,
            aliase: ["artikelnummer", "artikelnr", "artnr", "art-nr", "nr", "nummer", "sku"]),
        F<Artikel>("Bezeichnung", "Kurztext", a => a.Bezeichnung, static (a, w) => a.Bezeichnung = w ?? "", pflicht: true,
            aliase: ["bezeichnung", "artikel", "artikelbezeichnung", "name", "kurztext", "beschreibung"]),
        F<Artikel>("Langtext", "", a => a.Langtext, static (a, w) => a.Langtext = w, aliase: ["langtext", "beschreibunglang", "details"]),
        new Feld<Artikel>(
            new Importfeld("Einheit", "Code (H87, HUR, …) oder Text (Stk., Std., m², pauschal …); leer = Stück", false, ["einheit", "me", "mengeneinheit", "unit"]),
            (a, _) => a.Einheit,
            (a, w, k) =>
            {
                // A blank unit becomes H87 (piece) without a hint.
                if (string.IsNullOrWhiteSpace(w)) { a.Einheit = "H87"; return; }
                // An unknown unit is not an error: the row stays importable as H87 and only
                // carries a hint.
                var code = Einheiten.Code(w);
                if (code is null) k.Hinweise.Add($"Unbekannte Einheit „{w.Trim()}“ – als Stück (H87) übernommen.");
                a.Einheit = code ?? "H87";
            }),
        new Feld<Artikel>(new("PreisNetto", "Einzelpreis netto, z. B. 78,50", false, ["preisnetto", "preis", "einzelpreis", "nettopreis", "vk", "vkpreis", "verkaufspreis", "price"]),
            (a, _) => Werte.Text(a.PreisNetto),
            (a, w, k) =>
            {
                // A blank price becomes 0 rather than an error.
                if (string.IsNullOrWhiteSpace(w)) { a.PreisNetto = 0; return; }
                // Werte.Dezimal may hand back a hint through the out parameter, which is forwarded
                // to the row. A FormatException it throws becomes a row error in Anwenden.
                a.PreisNetto = Werte.Dezimal(w, out var hinweis);
                if (hinweis is not null) k.Hinweise.Add(hinweis);
            }),
        new Feld<Artikel>(new("Steuersatz", "USt in Prozent (19, 7, 0) oder Bezeichnung; leer = Standard", false, ["steuersatz", "ust", "ustsatz", "mwst", "mwstsatz", "steuer", "umsatzsteuer", "vatrate"]),
            (a, k) => a.SteuersatzId is { } id && k.Steuersaetze.FirstOrDefault(s => s.Id == id) is { } satz ? Werte.Text(satz.Prozent) : null,
            (a, w, k) => a.SteuersatzId = string.IsNullOrWhiteSpace(w) ? null : Steuersatz(w, k)),
        F<Artikel>("Gruppe", "Warengruppe", a => a.Gruppe, static (a, w) => a.Gruppe = w, aliase: ["gruppe", "warengruppe", "artikelgruppe", "kategorie"]),
        F<Artikel>("Erloeskonto", "abweichendes Erlöskonto", a => a.Erloeskonto?.ToString(CultureInfo.InvariantCulture),
            static (a, w) => a.Erloeskonto = w is null ? null : Werte.Ganzzahl(w), aliase: ["erlöskonto", "erloeskonto", "sachkonto", "konto"]),
    ];

    /// <summary>
    /// Adapts a plain getter and setter to the Kontext-based delegates by ignoring the Kontext. The
    /// cell passes through Leer first, so these setters only ever see null or trimmed text.
    /// </summary>
    private static Feld<T> F<T>(string name, string beschreibung, Func<T, string?> lesen, Action<T, string?> setzen, bool pflicht = false, params string[] aliase) =>
        new(new Importfeld(name, beschreibung, pflicht, aliase), (e, _) => lesen(e), (e, w, _) => setzen(e, Leer(w)));

    /// <summary>
    /// Example: "   " gives null, " Berlin " gives "Berlin".
    /// </summary>
    private static string? Leer(string? w) => string.IsNullOrWhiteSpace(w) ? null : w.Trim();

    /// <summary>
    /// Findet den Steuersatz zu einer Angabe im CSV: zuerst die Bezeichnung („19 %“, „Ermäßigt 7 %“,
    /// „0 % Export“), sonst der Prozentwert — und bei mehreren Sätzen mit demselben Prozentsatz zuerst
    /// einer der Kategorie S, dann der Standardsatz.
    /// </summary>
    private static int Steuersatz(string w, Kontext k)
    {
        // Inactive rates are never chosen, either by name or by percentage.
        var aktiv = k.Steuersaetze.Where(s => s.Aktiv).ToList();
        // A name match wins before any number parsing: "ermäßigt 7 %" matches a rate named
        // "Ermäßigt 7 %", case-insensitively, after trimming.
        if (aktiv.FirstOrDefault(s => s.Bezeichnung.Equals(w.Trim(), StringComparison.OrdinalIgnoreCase)) is { } nachName)
            return nachName.Id;
        decimal prozent;
        // Text that is neither a rate name nor a number is rethrown with a message naming the
        // input; Anwenden records it as a row error.
        try { prozent = Werte.Dezimal(w, out _); }
        catch (FormatException) { throw new FormatException($"Steuersatz „{w.Trim()}“ nicht gefunden."); }
        // Anteile unter 1 gelten als Bruchteil: „0,19“ wird zu 19 %.
        if (prozent is > 0 and < 1) prozent *= 100;
        // Rates valid today are preferred, so an expired and a current rate with the same
        // percentage resolve to the current one.
        var heute = DateOnly.FromDateTime(DateTime.Today);
        var kandidaten = aktiv.Where(s => s.Prozent == prozent && s.IstGueltigAm(heute)).ToList();
        // If no rate with that percentage is valid today, any active one with that percentage is
        // used regardless of its validity.
        if (kandidaten.Count == 0) kandidaten = aktiv.Where(s => s.Prozent == prozent).ToList();
        if (kandidaten.Count == 0) throw new FormatException($"Kein Steuersatz mit {Werte.Text(prozent)} % vorhanden.");
        // Preference: category S first, then the rate flagged as standard, then the first
        // candidate in list order. Example: "0,07" is scaled to 7 and, with a single active 7 %
        // rate, returns that rate's id.
        var gewaehlt = kandidaten.FirstOrDefault(s => s.Kategorie == Steuerkategorie.S) ?? kandidaten.FirstOrDefault(s => s.Standard) ?? kandidaten[0];
        // Only 0 % with several candidates produces a hint; ties at other percentages are resolved
        // silently by the order above.
        if (kandidaten.Count > 1 && prozent == 0)
            k.Hinweise.Add($"0 % ist mehrdeutig – „{gewaehlt.Bezeichnung}“ gewählt; bitte prüfen.");
        return gewaehlt.Id;
    }
    /// <summary>
    /// Any target other than Kunden yields the article fields.
    /// </summary>
    public static IReadOnlyList<Importfeld> Felder(Importziel ziel) =>
        ziel == Importziel.Kunden ? KundenFelder.Select(f => f.Info).ToList() : ArtikelFelder.Select(f => f.Info).ToList();

    /// <summary>
    /// Macht getippte Länderangaben einheitlich: ISO-Code (egal, wie geschrieben) oder gängiger Name.
    /// Leer bedeutet Deutschland; alles andere wird nicht geraten, sondern abgelehnt.
    /// </summary>
    private static string Land(string? w)
    {
        // A blank or missing country means DE.
        var eingabe = w?.Trim() ?? "";
        if (eingabe.Length == 0) return "DE";
        // The name table is checked first, so single letters such as "a" and "d" map to AT and DE.
        if (Laender.TryGetValue(eingabe, out var code)) return code;
        // Any other two ASCII letters are taken as an ISO code and uppercased, for example "nl"
        // gives "NL". Longer unknown text throws, which becomes a row error.
        if (eingabe.Length == 2 && eingabe.All(char.IsAsciiLetter)) return eingabe.ToUpperInvariant();
        throw new FormatException($"Land „{eingabe}“ unbekannt – bitte als ISO-Code (z. B. DE, AT, CH) angeben.");
    }

    /// <summary>Kleinschreibung, Umlaute aufgelöst, Sonderzeichen entfernt – für den Vergleich von Spaltenüberschriften.</summary>
    public static string Normalisiere(string s) => new(s.Trim().ToLowerInvariant()
        .Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue").Replace("ß", "ss")
        .Where(char.IsLetterOrDigit).ToArray());

    // ------------------------------------------------------------------ Zuordnung

    public static Dictionary<string, int> AutomatischZuordnen(Importziel ziel, IReadOnlyList<string> spalten)
    {
        // Result maps field names to zero-based column indexes; unmatched fields and columns are
        // simply absent.
        var zuordnung = new Dictionary<string, int>();
        // Headers are normalized once, so "Kunden-Nr." becomes "kundennr" and matches the alias of
        // the same spelling.
        var normalisiert = spalten.Select(Normalisiere).ToList();
        var felder = Felder(ziel);
        // Zwei Durchläufe: erst exakte Feldnamen, dann Aliasnamen – so schnappt keine Spalte einem
        // anderen Feld den exakten Namen weg.
        foreach (var phase in new[] { 0, 1 })
            foreach (var feld in felder)
            {
                // A field matched by its exact name in phase 0 is not looked at again in phase 1.
                if (zuordnung.ContainsKey(feld.Name)) continue;
                // Phase 0 compares only the normalized field name; phase 1 compares all aliases.
                List<string> kandidaten = phase == 0 ? [Normalisiere(feld.Name)] : feld.Aliase.Select(Normalisiere).ToList();
                // The leftmost matching column that no other field holds wins, so a column is
                // never assigned twice. In phase 1, fields earlier in the table claim shared
                // aliases first.
                for (var i = 0; i < normalisiert.Count; i++)
                    if (kandidaten.Contains(normalisiert[i]) && !zuordnung.ContainsValue(i))
                    { zuordnung[feld.Name] = i; break; }
            }
        return zuordnung;
    }

    // ------------------------------------------------------------------ Prüfung & Import

    private static T Kopie<T>(T e) => System.Text.Json.JsonSerializer.Deserialize<T>(System.Text.Json.JsonSerializer.Serialize(e))!;

    /// <summary>
    /// Applied to each address separately after splitting: one @, no whitespace, comma or
    /// semicolon, and at least two characters after the last dot of the domain.
    /// </summary>
    [GeneratedRegex(@"^[^@\s,;]+@[^@\s,;]+\.[^@\s,;]{2,}$")]
    private static partial Regex Mailadresse();
    /// <summary>
    /// Two uppercase letters, then 2 to 12 digits, uppercase letters, + or *. The setter has
    /// already removed spaces and uppercased the value.
    /// </summary>
    [GeneratedRegex(@"^[A-Z]{2}[0-9A-Z+*]{2,12}$")]
    private static partial Regex UstIdFormat();
    /// <summary>
    /// Digits, an optional alphanumeric middle part and a two-digit end, for example
    /// "991-01234-56". A mismatch only yields a hint.
    /// </summary>
    [GeneratedRegex(@"^\d{2,12}(-[0-9A-Za-z]{1,30})?-\d{2}$")]
    private static partial Regex LeitwegFormat();

    /// <summary>
    /// Builds one Importzeile per CSV row with the entity that would be stored. Only the matching
    /// callback differs between customers and articles.
    /// </summary>
    private static List<(Importzeile<T> Zeile, T Daten)> Einlesen<T>(CsvDatei datei, IReadOnlyDictionary<string, int> zuordnung,
        List<Feld<T>> felder, Kontext k, Func<T, T?> vorhanden, Importoptionen o, Func<T> neu) where T : Entitaet
    {
        var erg = new List<(Importzeile<T>, T)>();
        foreach (var z in datei.Zeilen)
        {
            // A fresh entity for every row; fields without a mapped column keep the entity's
            // defaults.
            var zeile = neu();
            var fehler = new List<string>();
            Anwenden(zeile, z, zuordnung, felder, k, fehler, nurBelegte: false);
            // The lookup key comes from the freshly parsed values, such as the number or name from
            // the CSV, not from any stored record.
            var altbestand = vorhanden(zeile);
            var daten = zeile;
            // In update mode the row is applied again, this time to a JSON copy of the existing
            // record, so the stored object is left untouched. Errors and hints from the first pass
            // are dropped because they describe the discarded fresh entity.
            if (altbestand is not null && o.Dubletten == Dublettenregel.Aktualisieren)
            {
                daten = Kopie(altbestand);
                fehler.Clear();
                k.Hinweise.Clear();
                // Unless blank values should be taken over, blank cells leave the existing values
                // in place.
                Anwenden(daten, z, zuordnung, felder, k, fehler, nurBelegte: !o.LeereWerteUebernehmen);
            }
            // Vorhanden keeps the stored record, while Daten is either the new entity or the
            // updated copy.
            var ix = new Importzeile<T> { Zeile = z.Nummer, Daten = daten, Vorhanden = altbestand };
            ix.Fehler.AddRange(fehler);
            ix.Hinweise.AddRange(k.Hinweise);
            k.Hinweise.Clear();
            // Fehler is never set here; the checking methods assign it later. Skipped rows keep
            // any parse errors from the first pass but stay Ueberspringen.
            ix.Aktion = altbestand is null ? Importaktion.Neu
                : o.Dubletten == Dublettenregel.Aktualisieren ? Importaktion.Aktualisieren : Importaktion.Ueberspringen;
            erg.Add((ix, daten));
        }

        return erg;
    }

    /// <summary>
    /// Fields are applied in table order, not column order.
    /// </summary>
    private static void Anwenden<T>(T e, CsvZeile z, IReadOnlyDictionary<string, int> zuordnung, List<Feld<T>> felder, Kontext k,
        List<string> fehler, bool nurBelegte)
    {
        foreach (var f in felder)
        {
            if (!zuordnung.TryGetValue(f.Info.Name, out var index)) continue;
            // A row shorter than the mapped column index counts as an empty cell.
            var wert = index < z.Werte.Count ? z.Werte[index] : "";
            if (nurBelegte && string.IsNullOrWhiteSpace(wert)) continue;
            // A FormatException is recorded as "Field: message" and the remaining fields are still
            // applied; other exception types propagate.
            try { f.Setzen(e, wert, k); }
            catch (FormatException fx) { fehler.Add($"{f.Info.Name}: {fx.Message}"); }
        }
    }

    /// <summary>
    /// Checks the mapping itself, independent of any row; the messages end up as general entries of
    /// the result.
    /// </summary>
    private static List<string> ZuordnungPruefen(Importziel ziel, IReadOnlyDictionary<string, int> zuordnung)
    {
        var erg = new List<string>();
        foreach (var f in Felder(ziel).Where(f => f.Pflicht && !zuordnung.ContainsKey(f.Name)))
            erg.Add($"Pflichtfeld „{f.Name}“ ist keiner Spalte zugeordnet.");
        // Customers need at least one name column, since a row must have either a company name or
        // a surname.
        if (ziel == Importziel.Kunden && !zuordnung.ContainsKey("Firmenname") && !zuordnung.ContainsKey("Nachname"))
            erg.Add("Weder „Firmenname“ noch „Nachname“ ist zugeordnet.");
        // AutomatischZuordnen never maps one column twice, so this only triggers for mappings
        // built in other ways.
        foreach (var doppelt in zuordnung.GroupBy(kv => kv.Value).Where(g => g.Count() > 1))
            erg.Add($"Eine Spalte ist mehreren Feldern zugeordnet: {string.Join(", ", doppelt.Select(kv => kv.Key))}.");
        return erg;
    }

    public static Importpruefung<Kunde> KundenPruefen(CsvDatei datei, IReadOnlyDictionary<string, int> zuordnung,
        IReadOnlyList<Kunde> bestand, Importoptionen? optionen = null)
    {
        // Defaults: skip rows that match existing records and do not overwrite with blank cells.
        var o = optionen ?? new Importoptionen(Dublettenregel.Ueberspringen, false);
        var allgemein = ZuordnungPruefen(Importziel.Kunden, zuordnung);
        var k = new Kontext([]);
        // Stock without a Debitorennummer can never be matched by number; when several records
        // share a number, the first wins.
        var nachNummer = bestand.Where(b => b.Debitorennummer is not null).GroupBy(b => b.Debitorennummer!.Value)
            .ToDictionary(g => g.Key, g => g.First());
        // Rows are matched to stock only by number, via Nummer(). Name and postcode only lead to a
        // possible-duplicate hint further down.
        var eingelesen = Einlesen(datei, zuordnung, KundenFelder, k, n => Nummer(n) is { } nr ? nachNummer.GetValueOrDefault(nr) : null, o,
            () => new Kunde());

        // Dubletten im Bestand: gleicher Anzeigename und gleiche PLZ.
        var nachNamePlz = bestand.GroupBy(b => Normalisiere(b.Anzeigename) + "|" + b.Plz.Trim())
            .ToDictionary(g => g.Key, g => g.First());
        // Maps each customer number to the first CSV row that uses it.
        var vergebeneNummern = new Dictionary<long, int>();
        var nummernvorschlag = new Nummernvorschlag(bestand);

        foreach (var (ix, kd) in eingelesen)
        {
            // Skipped rows get no plausibility checks.
            if (ix.Aktion == Importaktion.Ueberspringen)
            {
                ix.Hinweise.Add($"Kunde {ix.Vorhanden!.Kundennummer} ist bereits vorhanden – übersprungen.");
                ix.Beschreibung = kd.Kundennummer + " " + kd.Anzeigename;
                continue;
            }

            // Restores a leading zero lost in spreadsheets, for example "1067" becomes "01067". It
            // only applies to DE, so Austrian four-digit codes such as 1010 stay unchanged. It
            // runs before the completeness and five-digit checks, so the repaired code passes
            // them.
            if (kd.Land == "DE" && Regex.IsMatch(kd.Plz, @"^\d{4}$"))
            {
                ix.Hinweise.Add($"PLZ „{kd.Plz}“ auf „0{kd.Plz}“ ergänzt (führende Null fehlte, z. B. durch Excel).");
                kd.Plz = "0" + kd.Plz;
            }
            if (string.IsNullOrWhiteSpace(kd.Firmenname) && string.IsNullOrWhiteSpace(kd.Nachname))
                ix.Fehler.Add("Firmenname oder Nachname fehlt.");
            // Because of the else, the five-digit hint only appears when the address is complete.
            if (string.IsNullOrWhiteSpace(kd.Strasse) || string.IsNullOrWhiteSpace(kd.Plz) || string.IsNullOrWhiteSpace(kd.Ort))
                ix.Fehler.Add("Anschrift unvollständig (Straße, PLZ und Ort sind Pflicht).");
            else if (kd.Land == "DE" && !Regex.IsMatch(kd.Plz, @"^\d{5}$"))
                ix.Hinweise.Add($"PLZ „{kd.Plz}“ ist keine deutsche Postleitzahl.");
            // Runs before the range check, so that check sees the number derived from either
            // column.
            NummerVereinheitlichen(kd, ix);
            // Example: 9999 is rejected; 10000 up to 999999999, the nine-digit maximum that Nummer
            // accepts, passes.
            if (kd.Debitorennummer is { } nr0 && nr0 is < 10000 or > 999999999)
                ix.Fehler.Add("Kundennummer muss zwischen 10000 und 999999999 liegen.");
            foreach (var einzel in new[] { kd.Email, kd.EmailCc }.Where(e => !string.IsNullOrWhiteSpace(e))
                .SelectMany(e => e!.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)))
                if (!Mailadresse().IsMatch(einzel)) ix.Fehler.Add($"E-Mail-Adresse „{einzel}“ ist ungültig.");
            if (!string.IsNullOrWhiteSpace(kd.Iban) && !Iban.IstGueltig(kd.Iban)) ix.Fehler.Add($"IBAN „{kd.Iban}“ ist ungültig (Prüfziffer).");
            // Since && binds tighter than ||, German IDs must also match exactly DE plus nine
            // digits; "DE12345678" fails that rule.
            if (!string.IsNullOrWhiteSpace(kd.UStIdNr) && (!UstIdFormat().IsMatch(kd.UStIdNr)
                || kd.UStIdNr.StartsWith("DE") && !Regex.IsMatch(kd.UStIdNr, @"^DE\d{9}$")))
                ix.Fehler.Add($"USt-IdNr. „{kd.UStIdNr}“ hat kein gültiges Format.");
            if (!string.IsNullOrWhiteSpace(kd.LeitwegId) && !LeitwegFormat().IsMatch(kd.LeitwegId))
                ix.Hinweise.Add($"Leitweg-ID „{kd.LeitwegId}“ hat ein ungewöhnliches Format.");
            // Catches numbers repeated within the file; later rows get an error that names the
            // first row.
            if (kd.Debitorennummer is { } nr)
            {
                if (vergebeneNummern.TryGetValue(nr, out var vorher)) ix.Fehler.Add($"Kundennummer {nr} kommt bereits in Zeile {vorher} vor.");
                else vergebeneNummern[nr] = ix.Zeile;
            }
            // Only rows not matched by number are compared by normalized display name and
            // postcode, and this gives a hint, not an error.
            if (ix.Vorhanden is null && nachNamePlz.TryGetValue(Normalisiere(kd.Anzeigename) + "|" + kd.Plz.Trim(), out var doppelt))
                ix.Hinweise.Add($"Mögliche Dublette: Kunde {doppelt.Kundennummer} „{doppelt.Anzeigename}“ mit gleicher PLZ ist bereits vorhanden.");
            // Any error overrides Neu or Aktualisieren, so the row is not imported.
            if (ix.Fehler.Count > 0) ix.Aktion = Importaktion.Fehler;
        }

        // Fehlende Kundennummern erst zuletzt vergeben, nachdem alle angegebenen Nummern als belegt gelten.
        nummernvorschlag.Belegt(eingelesen.Where(x => x.Zeile.Aktion != Importaktion.Fehler).Select(x => x.Daten));
        // Only new, error-free rows without a number receive a proposal, after all numbers given
        // in the file have been marked as taken.
        foreach (var (ix, kd) in eingelesen.Where(x => x.Zeile.Aktion == Importaktion.Neu))
            if (kd.Debitorennummer is null)
            {
                kd.Kundennummer = nummernvorschlag.Kundennummer();
                // Kundennummer and Debitorennummer are set to the same value.
                kd.Debitorennummer = long.Parse(kd.Kundennummer, CultureInfo.InvariantCulture);
                ix.Hinweise.Add($"Kundennummer {kd.Kundennummer} vergeben.");
            }
        // Runs for every row, including skipped and faulty ones, and replaces any description set
        // earlier.
        foreach (var (ix, kd) in eingelesen) ix.Beschreibung = $"{kd.Kundennummer} {kd.Anzeigename}, {kd.Plz} {kd.Ort}".Trim();

        return new Importpruefung<Kunde>(eingelesen.Select(x => x.Zeile).ToList(), allgemein);
    }

    /// <summary>
    /// Nummer für den Abgleich mit dem Bestand: die Kundennummer, wenn sie aus bis zu neun Ziffern besteht, sonst die Debitorennummer.
    /// </summary>
    private static long? Nummer(Kunde k)
    {
        // Example: "10 001" gives 10001, while "K-100" or a ten-digit value falls back to the
        // Debitorennummer, which may be null and then matches nothing.
        var n = k.Kundennummer.Replace(" ", "");
        return n.Length is > 0 and <= 9 && n.All(char.IsAsciiDigit) ? long.Parse(n, CultureInfo.InvariantCulture) : k.Debitorennummer;
    }

    /// <summary>Gleicht Kundennummer und Debitorennummer an; abweichende oder nicht numerische Angaben werden gemeldet.</summary>
    private static void NummerVereinheitlichen(Kunde kd, Importzeile<Kunde> z)
    {
        var zahl = kd.Kundennummer.Replace(" ", "");
        // A numeric Kundennummer of up to nine digits wins; a differing Debitorennummer is an
        // error. Both are then stored with spaces removed, for example Kundennummer "10 001" with
        // Debitorennummer 10002 gives an error.
        if (zahl.Length is > 0 and <= 9 && zahl.All(char.IsAsciiDigit))
        {
            var nr = long.Parse(zahl, CultureInfo.InvariantCulture);
            if (kd.Debitorennummer is { } alt && alt != nr)
                z.Fehler.Add($"Kundennummer {zahl} und Debitorennummer {alt} weichen voneinander ab – sie müssen gleich sein.");
            (kd.Kundennummer, kd.Debitorennummer) = (zahl, nr);
        }
        else if (zahl.Length > 0)
            if (kd.Debitorennummer is { } nr)
            {
                // Letters in the Kundennummer are tolerated only when a Debitorennummer exists,
                // which then replaces it.
                z.Hinweise.Add($"Kundennummer „{zahl}“ durch die Debitorennummer {nr} ersetzt (Kundennummer = Debitorennummer).");
                kd.Kundennummer = nr.ToString(CultureInfo.InvariantCulture);
            }
            else z.Fehler.Add($"Kundennummer „{zahl}“ darf nur Ziffern enthalten (Kundennummer = Debitorennummer).");
        else if (kd.Debitorennummer is { } vergeben)
            kd.Kundennummer = vergeben.ToString(CultureInfo.InvariantCulture);
    }

    public static Importpruefung<Artikel> ArtikelPruefen(CsvDatei datei, IReadOnlyDictionary<string, int> zuordnung, IReadOnlyList<Artikel> bestand,
        IReadOnlyList<Steuersatz> steuersaetze, Importoptionen? optionen = null)
    {
        var o = optionen ?? new Importoptionen(Dublettenregel.Ueberspringen, false);
        var allgemein = ZuordnungPruefen(Importziel.Artikel, zuordnung);
        // The Kontext gets the real rates because the Steuersatz setter resolves against them.
        var k = new Kontext(steuersaetze);
        // Stock is keyed by ArtikelSchluessel, so "a-001 " matches "A-001", and articles without a
        // number match by normalized name; the first record per key wins.
        var index = bestand.GroupBy(ArtikelSchluessel).ToDictionary(g => g.Key, g => g.First());
        var eingelesen = Einlesen(datei, zuordnung, ArtikelFelder, k, a => index.GetValueOrDefault(ArtikelSchluessel(a)), o, () => new Artikel());

        // Maps each article key to the first CSV row that uses it.
        var vergeben = new Dictionary<string, int>();
        foreach (var (ix, ar) in eingelesen)
        {
            // Set before the skip check, so skipped rows are described too. The price uses German
            // format, for example 1250 gives "1.250,00 €".
            ix.Beschreibung = $"{ar.Artikelnummer} {ar.Bezeichnung} – {ar.PreisNetto.ToString("#,##0.00", De)} €".Trim();
            if (ix.Aktion == Importaktion.Ueberspringen)
            {
                ix.Hinweise.Add("Artikel ist bereits vorhanden – übersprungen.");
                continue;
            }
            if (string.IsNullOrWhiteSpace(ar.Bezeichnung)) ix.Fehler.Add("Bezeichnung fehlt.");
            // A negative price is allowed and only noted.
            if (ar.PreisNetto < 0) ix.Hinweise.Add("Negativer Preis (z. B. Rabatt-Position).");
            // Rows without a name already carry an error and are left out of the duplicate check.
            if (ar.Bezeichnung.Length > 0)
            {
                // The message depends on whether the key came from the article number or from the
                // name.
                if (vergeben.TryGetValue(ArtikelSchluessel(ar), out var vorher))
                    ix.Fehler.Add(string.IsNullOrWhiteSpace(ar.Artikelnummer)
                        ? $"Gleiche Bezeichnung bereits in Zeile {vorher}."
                        : $"Artikelnummer {ar.Artikelnummer} kommt bereits in Zeile {vorher} vor.");
                else vergeben[ArtikelSchluessel(ar)] = ix.Zeile;
            }
            if (ix.Fehler.Count > 0) ix.Aktion = Importaktion.Fehler;
        }

        return new Importpruefung<Artikel>(eingelesen.Select(x => x.Zeile).ToList(), allgemein);
    }

    // ------------------------------------------------------------------ Bericht & Muster

    public static string Bericht<T>(Importpruefung<T> p, string datei, Importziel ziel, DateTime zeitpunkt, bool ausgefuehrt) where T : Entitaet
    {
        // Plain-text report: header, counts, general mapping messages, then one block per row that
        // has errors or hints.
        var sb = new StringBuilder();
        // The German date format is applied to the timestamp passed in.
        sb.AppendLine($"Importbericht {(ziel == Importziel.Kunden ? "Kunden" : "Artikel")} – {zeitpunkt.ToString("dd.MM.yyyy HH:mm", De)}");
        sb.AppendLine($"Datei: {datei}");
        sb.AppendLine(ausgefuehrt ? "Status: Import ausgeführt" : "Status: nur geprüft, nichts gespeichert");
        sb.AppendLine();
        sb.AppendLine($"Zeilen gesamt:   {p.Zeilen.Count}");
        sb.AppendLine($"Neu angelegt:    {p.Neu}");
        sb.AppendLine($"Aktualisiert:    {p.Aktualisiert}");
        sb.AppendLine($"Übersprungen:    {p.Uebersprungen}");
        sb.AppendLine($"Fehlerhaft:      {p.Fehlerhaft}");
        // General mapping messages are marked with "!".
        foreach (var a in p.Allgemein) sb.AppendLine("! " + a);
        sb.AppendLine();
        // Rows without errors or hints are left out of the detail list.
        foreach (var z in p.Zeilen.Where(z => z.Fehler.Count > 0 || z.Hinweise.Count > 0))
        {
            sb.AppendLine($"Zeile {z.Zeile} [{Aktionstext(z.Aktion)}] {z.Beschreibung}");
            foreach (var f in z.Fehler) sb.AppendLine($"   Fehler:  {f}");
            foreach (var h in z.Hinweise) sb.AppendLine($"   Hinweis: {h}");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Every value not listed, including Fehler, is shown as "Fehler".
    /// </summary>
    public static string Aktionstext(Importaktion a) => a switch
    {
        Importaktion.Neu => "neu",
        Importaktion.Aktualisieren => "aktualisieren",
        Importaktion.Ueberspringen => "übersprungen",
        _ => "Fehler",
    };

    /// <summary>Alle Stammdaten als CSV – in der Reihenfolge der Importfelder, damit die Datei direkt wieder einlesbar ist.</summary>
    public static string KundenExport(IEnumerable<Kunde> kunden) =>
        Csv.Schreiben(KundenFelder.Select(f => f.Info.Name).ToList(), kunden.Select(k => KundenFelder.Select(f => f.Lesen(k, new Kontext([])) ?? "").ToList()), ';');

    /// <summary>
    /// The Kontext carries the rates so the tax column shows percentages instead of ids. Headers
    /// are the field names, so phase 0 of AutomatischZuordnen maps every column again on reimport.
    /// </summary>
    public static string ArtikelExport(IEnumerable<Artikel> artikel, IReadOnlyList<Steuersatz> steuersaetze)
    {
        var k = new Kontext(steuersaetze);
        return Csv.Schreiben(ArtikelFelder.Select(f => f.Info.Name).ToList(), artikel.Select(a => ArtikelFelder.Select(f => f.Lesen(a, k) ?? "").ToList()), ';');
    }

    /// <summary>
    /// The sample rows cover several invoice addresses, a consumer, an Austrian four-digit postcode
    /// with Land AT and a Leitweg-ID. For articles they cover a text cell containing the separator
    /// and a line break.
    /// </summary>
    public static string Musterdatei(Importziel ziel)
    {
        if (ziel == Importziel.Kunden)
            return KundenExport(
            [
                new() { Kundennummer = "10001", Debitorennummer = 10001, Firmenname = "Müller & Söhne GmbH", Strasse = "Hauptstraße 12",
                    Plz = "01067", Ort = "Dresden", Email = "rechnung@mueller-soehne.de, buchhaltung@mueller-soehne.de", Telefon = "0351 123456",
                    UStIdNr = "DE123456789", ZahlungszielTage = 30 },
                new() { Kundennummer = "10002", Debitorennummer = 10002, Anrede = "Frau", Vorname = "Jürgen", Nachname = "Weiß",
                    Strasse = "Am Bach 3", Plz = "80331", Ort = "München", Email = "j.weiss@example.de", IstUnternehmer = false },
                new() { Kundennummer = "10003", Debitorennummer = 10003, Firmenname = "Alpen Handel GmbH", Strasse = "Ringstraße 1", Plz = "1010",
                    Ort = "Wien", Land = "AT", UStIdNr = "ATU12345678", Notiz = "Lieferung nur werktags" },
                new() { Kundennummer = "10004", Debitorennummer = 10004, Firmenname = "Stadt Musterstadt – Bauamt", Strasse = "Rathausplatz 1",
                    Plz = "12345", Ort = "Musterstadt", LeitwegId = "991-01234-56", Email = "eingangsrechnungen@musterstadt.de" },
            ]);
        // A local list of two rates, only so that the sample SteuersatzId values 1 and 2 export as
        // 19 and 7.
        var steuersaetze = new List<Steuersatz> { new() { Id = 1, Prozent = 19, Bezeichnung = "19 %" }, new() { Id = 2, Prozent = 7, Bezeichnung = "7 %" } };
        return ArtikelExport(
        [
            new() { Artikelnummer = "A-001", Bezeichnung = "Arbeitszeit Meister", Einheit = "HUR", PreisNetto = 78, SteuersatzId = 1, Gruppe = "Arbeitszeit" },
            new() { Artikelnummer = "M-210", Bezeichnung = "Thermostatventil „Komfort“", Langtext = "inkl. Montagematerial;\nGarantie 2 Jahre",
                Einheit = "H87", PreisNetto = 24.90m, SteuersatzId = 1, Gruppe = "Material" },
            new() { Artikelnummer = "B-001", Bezeichnung = "Fachbuch Heizungstechnik", Einheit = "H87", PreisNetto = 39.90m, SteuersatzId = 2, Gruppe = "Bücher" },
            new() { Artikelnummer = "P-100", Bezeichnung = "Anfahrtspauschale", Einheit = "LS", PreisNetto = 1250, SteuersatzId = 1 },
        ], steuersaetze);
    }
}
