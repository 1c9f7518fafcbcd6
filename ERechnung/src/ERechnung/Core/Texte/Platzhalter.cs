/*
 * Fills `{Name}` and `{Name.Sub}` placeholders in a text with values read from a Textkontext,
 * which holds company data, the current document and its totals. The values come from a fixed
 * table of definitions that is built once and looked up by name, ignoring case. Rendere walks the
 * text with a stack of levels: `[[` opens an optional section and `]]` closes it. A closed section
 * is dropped if one of its known placeholders came out empty, and only its line breaks stay.
 * Aufraeumen then strips separators and emptied lines left behind, comparing line by line with the
 * original. Ersetze returns the filled text, Leere reuses the same pass to collect empty names
 * outside sections, and Unbekannte lists names not in the table.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using ERechnung.Core.Belege;
using ERechnung.Core.Berechnung;
using ERechnung.Core.Model;

namespace ERechnung.Core.Texte;

/// <summary>
/// Ersetzt <c>{Feld}</c>-Ausdrücke im Schreiben- und Betreff-Text durch die Daten des
/// aktuell ausgewählten Belegs.
///
/// Die erlaubten Namen sind fest vorgegeben (siehe <see cref="Verzeichnis"/>); unbekannte
/// Platzhalter bleiben im Text stehen, damit ein Tippfehler sichtbar wird.
/// </summary>
public static partial class Platzhalter
{
    /// <summary>
    /// A fixed German culture makes amounts, dates and percentages format the same whatever the
    /// thread culture is.
    /// </summary>
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>
    /// Groups thousands with a dot and always shows two decimals after a comma: 1234.5m becomes
    /// "1.234,50 €".
    /// </summary>
    public static string Euro(decimal d) => d.ToString("#,##0.00", De) + " €";

    /// <summary>
    /// A null date gives an empty string, which callers usually pass through Leer to turn into
    /// null.
    /// </summary>
    private static string Datum(DateOnly? d) => d?.ToString("dd.MM.yyyy", De) ?? "";

    /// <summary>
    /// Shows at most two decimals and drops trailing zeros: 2.50m gives "2,5" and 3m gives "3".
    /// </summary>
    private static string Prozent(decimal d) => d.ToString("0.##", De);

    /// <summary>
    /// Maps null, empty and whitespace-only strings to null so that Rendere treats the field as
    /// missing. Any other string is returned unchanged and untrimmed.
    /// </summary>
    private static string? Leer(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

    /// <summary>
    /// nr is one-based and callers pass only 1 or 2. With one discount stage, nr 1 reads index 0
    /// and nr 2 returns null.
    /// </summary>
    private static Skontostufe? Stufe(Textkontext k, int nr) =>
        k.Summen.Skontostufen.Count >= nr ? k.Summen.Skontostufen[nr - 1] : null;

    /// <summary>
    /// Name is the key written inside the braces and used for lookup. Beschreibung and Beispiel
    /// only feed Verzeichnis. Wert computes the text, and a null or empty result means the field is
    /// missing.
    /// </summary>
    private sealed record Def(string Name, string Beschreibung, string Beispiel,
        Func<Textkontext, string?> Wert);

    /// <summary>
    /// The yield order sets the order of Verzeichnis. Names must be unique ignoring case, because
    /// ToDictionary throws on a duplicate key during static initialization.
    /// </summary>
    private static IEnumerable<Def> BaueDefinitionen()
    {
        yield return new("Firma.Name", "Firmenname", "Nordlicht Handel GmbH", k => Leer(k.Firma.Name));
        yield return new("Firma.Namenszusatz", "Namenszusatz", "", k => Leer(k.Firma.Namenszusatz));
        yield return new("Firma.Strasse", "Straße", "Musterstr. 1", k => Leer(k.Firma.Strasse));
        yield return new("Firma.Plz", "PLZ", "12345", k => Leer(k.Firma.Plz));
        yield return new("Firma.Ort", "Ort", "Musterstadt", k => Leer(k.Firma.Ort));
        // Trimming spaces and commas removes the separators of missing parts. An empty street
        // gives "PLZ Ort", a missing PLZ and Ort leave just the street, and all three empty trims
        // to "" and then null.
        yield return new("Firma.Anschrift", "Straße, PLZ Ort", "Musterstr. 1, 12345 Musterstadt",
            k => Leer($"{k.Firma.Strasse}, {k.Firma.Plz} {k.Firma.Ort}".Trim(' ', ',')));
        yield return new("Firma.Telefon", "Telefon", "0123 456789", k => Leer(k.Firma.Telefon));
        yield return new("Firma.Email", "E-Mail", "info@firma.de", k => Leer(k.Firma.Email));
        yield return new("Firma.Webseite", "Webseite", "www.firma.de", k => Leer(k.Firma.Webseite));
        yield return new("Firma.Steuernummer", "Steuernummer", "123/456/78901",
            k => Leer(k.Firma.Steuernummer));
        yield return new("Firma.UStIdNr", "USt-IdNr.", "DE123456789", k => Leer(k.Firma.UStIdNr));
        yield return new("Firma.Handelsregister", "Handelsregister", "HRB 12345 AG Musterstadt",
            k => Leer(k.Firma.Handelsregister));
        yield return new("Firma.Geschaeftsfuehrer", "Geschäftsführung", "Max Muster",
            k => Leer(k.Firma.Geschaeftsfuehrer));
        yield return new("Firma.HaftendePersonen", "Haftende Personen / Komplementär",
            "Komplementärin: Muster Verwaltungs GmbH",
            k => Leer(k.Firma.HaftendePersonen));
        yield return new("Firma.Bank", "Name der Bank", "Sparkasse Musterstadt",
            k => Leer(k.Firma.Bankname));
        // IbanLesbar removes spaces, groups the characters in fours and returns null for a blank
        // IBAN.
        yield return new("Firma.Iban", "IBAN (in Vierergruppen)", "DE02 1203 0000 0000 2020 51",
            k => IbanLesbar(k.Firma.Iban));
        yield return new("Firma.Bic", "BIC", "BYLADEM1001", k => Leer(k.Firma.Bic));
        yield return new("Firma.GlaeubigerId", "Gläubiger-Identifikationsnummer (SEPA-Lastschrift)",
            "DE98ZZZ09999999999", k => Leer(k.Firma.GlaeubigerId));
        yield return new("Lastschrift.Datum", "Einzugsdatum der Lastschrift", "15.12.2026",
            k => Leer(Datum(k.Beleg.Einzugsdatum)));
        yield return new("Lastschrift.Mandat", "Mandatsreferenz", "M-10001-1",
            k => Leer(k.Beleg.MandatsReferenz));
        yield return new("Lastschrift.Mandatsdatum", "Datum der Mandatsunterschrift", "01.11.2026",
            k => Leer(Datum(k.Beleg.MandatDatum)));
        yield return new("Lastschrift.Iban", "IBAN des Zahlers, gekürzt", "DE89 **** **** **** **30 00",
            k => IbanGekuerzt(k.Beleg.LastschriftIban));
        // Gives null when the document is not a direct debit, so the field counts as missing.
        // Otherwise Firmen maps to the business text and every other kind maps to the basic one.
        yield return new("Lastschrift.Art", "Basis- oder Firmenlastschrift", "SEPA-Basislastschrift",
            k => k.Beleg.Lastschrift
                ? k.Beleg.Lastschriftart == Lastschriftart.Firmen
                    ? "SEPA-Firmenlastschrift" : "SEPA-Basislastschrift"
                : null);
        // Reads the same value as Firma.Name under a second name.
        yield return new("Firma.Kontoinhaber", "Kontoinhaber (Firmenname)", "Nordlicht Handel GmbH",
            k => Leer(k.Firma.Name));
        yield return new("Beleg.Art", "Belegart (z. B. Rechnung, Angebot)", "Rechnung",
            k => Belegartname(k.Beleg.Art));
        yield return new("Beleg.Nummer", "Belegnummer", "RE-2026-0001", k => Leer(k.Beleg.Nummer));
        // Not wrapped in Leer, but a null date still yields "", and Rendere treats that as missing
        // too.
        yield return new("Beleg.Datum", "Belegdatum", "17.11.2026",
            k => Datum(k.Beleg.Datum));
        // This name and Leistungszeitraum share Leistung: the period text if there is one,
        // otherwise the document date.
        yield return new("Beleg.Leistungsdatum", "Leistungsdatum bzw. -zeitraum", "10.11.2026",
            k => Leistung(k.Beleg));
        yield return new("Leistungszeitraum", "Leistungszeitraum als Text (z. B. Januar 2026, KW 1 – 3/2026)",
            "Januar 2026", k => Leistung(k.Beleg));
        yield return new("Beleg.Bestellnummer", "Bestellnummer des Kunden", "4711",
            k => Leer(k.Beleg.Bestellnummer));
        yield return new("Beleg.Auftragsnummer", "Auftragsnummer", "A-2026-015",
            k => Leer(k.Beleg.Auftragsnummer));
        yield return new("Beleg.Lieferscheinnummer", "Lieferscheinnummer", "LS-2026-0042",
            k => Leer(k.Beleg.Lieferscheinnummer));
        yield return new("Beleg.GueltigBis", "Angebot gültig bis", "31.12.2026",
            k => Leer(Datum(k.Beleg.GueltigBis)));
        // Uses the company if it is non-blank, otherwise the contact name.
        yield return new("Kunde.Name", "Kundenname (Firma, sonst Name)", "Muster GmbH",
            k => Leer(k.Beleg.EmpfaengerFirma) ?? Leer(k.Beleg.EmpfaengerName));
        yield return new("Kunde.Ansprechpartner", "Ansprechpartner", "Anna Schmidt",
            k => Leer(k.Beleg.EmpfaengerName));
        yield return new("Kunde.Nummer", "Kundennummer", "10001",
            k => Leer(k.Beleg.KundeKundennummer));
        yield return new("Kunde.UStIdNr", "USt-IdNr. des Kunden", "ATU12345678",
            k => Leer(k.Beleg.EmpfaengerUStIdNr));
        yield return new("Kunde.Steuernummer", "Steuernummer des Kunden (Gutschrift: des Lieferanten)",
            "12/345/67890", k => Leer(k.Beleg.EmpfaengerSteuernummer));
        yield return new("Kunde.Iban", "IBAN des Kunden (Gutschrift: Auszahlungskonto)",
            "DE89 3704 0044 0532 0130 00", k => IbanLesbar(k.Beleg.EmpfaengerIban));
        // Uses invariant culture and gives null when there is no dunning level. A level of 0 is
        // printed as "0" and is not missing.
        yield return new("Mahnung.Stufe", "Mahnstufe (0 = Zahlungserinnerung)", "1",
            k => k.Beleg.Mahnstufe?.ToString(CultureInfo.InvariantCulture));
        // Amount fields always produce text, so they never count as missing, even when the amount
        // is zero.
        yield return new("Summe.Netto", "Nettobetrag", "698,60 €", k => Euro(k.Summen.SummeNetto));
        yield return new("Summe.Steuer", "Umsatzsteuer", "78,85 €", k => Euro(k.Summen.SummeSteuer));
        yield return new("Summe.Brutto", "Gesamtbetrag brutto", "777,45 €",
            k => Euro(k.Summen.SummeBrutto));
        yield return new("Zahlbetrag", "Zahlbetrag (nach Abzug von Vorauszahlungen)", "777,45 €",
            k => Euro(k.Summen.Zahlbetrag));
        yield return new("Faellig.Datum", "Fälligkeitsdatum (berechnet)", "17.12.2026",
            k => Leer(Datum(k.Summen.Faelligkeit)));
        yield return new("Faellig.Tage", "Zahlungsziel in Tagen", "30",
            k => k.Summen.ZielTage?.ToString(De));
        // "Skonto" and "Skonto1" both address stage 1 and "Skonto2" addresses stage 2. Each alias
        // yields five names, fifteen in all.
        foreach (var (eindeutig, nr) in new[] { ("Skonto", 1), ("Skonto1", 1), ("Skonto2", 2) })
        {
            var stufe = nr;
            // Stage 1 descriptions get no suffix and stage 2 descriptions get " (Stufe 2)".
            var nachgestellt = nr == 1 ? "" : " (Stufe " + nr + ")";
            // A stage that does not exist yields null, so a `[[...]]` section using this field is
            // dropped.
            yield return new(eindeutig + ".Prozent", "Skontosatz" + nachgestellt, "2",
                k => Stufe(k, stufe) is { } s ? Prozent(s.Prozent) : null);
            yield return new(eindeutig + ".Tage", "Skontofrist in Tagen" + nachgestellt, "10",
                k => Stufe(k, stufe) is { } s ? s.Tage.ToString(De) : null);
            yield return new(eindeutig + ".Datum", "Zahlung bis (berechnet)" + nachgestellt, "27.11.2026",
                k => Stufe(k, stufe) is { } s ? Datum(s.Bis) : null);
            yield return new(eindeutig + ".Betrag", "Skontobetrag" + nachgestellt, "15,55 €",
                k => Stufe(k, stufe) is { } s ? Euro(s.Betrag) : null);
            yield return new(eindeutig + ".Zahlbetrag", "Zahlbetrag nach Skontoabzug" + nachgestellt, "761,90 €",
                k => Stufe(k, stufe) is { } s ? Euro(s.Zahlbetrag) : null);
        }
        // Short aliases that repeat earlier definitions. They still need names distinct from every
        // other name, ignoring case.
        yield return new("Rechnungsnummer", "= Beleg.Nummer", "RE-2026-0001",
            k => Leer(k.Beleg.Nummer));
        yield return new("Kundenname", "= Kunde.Name", "Muster GmbH",
            k => Leer(k.Beleg.EmpfaengerFirma) ?? Leer(k.Beleg.EmpfaengerName));
        yield return new("Betrag", "= Zahlbetrag", "777,45 €", k => Euro(k.Summen.Zahlbetrag));
        yield return new("Fälligkeit", "= Faellig.Datum", "17.12.2026", k => Leer(Datum(k.Summen.Faelligkeit)));
    }

    /// <summary>
    /// Built once. The lookup and Verzeichnis both derive from this array, so their content and
    /// order match.
    /// </summary>
    private static readonly Def[] Definitionen = BaueDefinitionen().ToArray();
    /// <summary>
    /// OrdinalIgnoreCase makes `{firma.name}` resolve like `{Firma.Name}`.
    /// </summary>
    private static readonly Dictionary<string, Def> NachName =
        Definitionen.ToDictionary(d => d.Name, StringComparer.OrdinalIgnoreCase);

    /// <summary>Der Platzhaltervorrat für die Anzeige im Bedienfeld.</summary>
    public static IReadOnlyList<PlatzhalterInfo> Verzeichnis { get; } =
        Definitionen.Select(d => new PlatzhalterInfo("{" + d.Name + "}", d.Beschreibung, d.Beispiel))
            .ToList();

    /// <summary>
    /// Matches a brace, a run of letters or digits, optionally one dot and a second run, then a
    /// closing brace. Group 1 is the name. `{A.B.C}` and `{Firma Name}` do not match and stay as
    /// plain text, and umlauts are allowed.
    /// </summary>
    [GeneratedRegex(@"\{([\p{L}0-9]+(?:\.[\p{L}0-9]+)?)\}")]
    private static partial Regex Feld();

    /// <summary>Die im Text vorkommenden Platzhalternamen, die unbekannt sind.</summary>
    public static IReadOnlyList<string> Unbekannte(string? text)
    {
        if (string.IsNullOrEmpty(text)) return new List<string>();
        // Lookup ignores case, so `{firma.name}` is not reported. Distinct compares
        // case-sensitively, so each differently cased unknown spelling is listed once.
        return Feld().Matches(text).Select(m => m.Groups[1].Value)
            .Where(n => !NachName.ContainsKey(n)).Distinct().ToList();
    }

    /// <summary>
    /// Die Platzhalter außerhalb bedingter Abschnitte, die zu einem leeren Text führen würden.
    /// </summary>
    public static IReadOnlyList<string> Leere(string? text, Textkontext k)
    {
        // Unbekannte Platzhalter zaehlen nicht als leer.
        var leere = new List<string>();
        // The rendered text is thrown away; only the list filled along the way is used.
        Rendere(text, k, leere);
        // A name used several times is listed once, in the order it first appears.
        return leere.Distinct().ToList();
    }

    /// <param name="k">Der Textkontext.</param>
    /// <param name="text">Der Text mit Platzhaltern.</param>
    /// <returns>Der Text mit eingesetzten Werten.</returns>
    public static string? Ersetze(string? text, Textkontext k)
    {
        // A null text stays null, while an empty string comes back as "" through Rendere.
        if (text == null) return null;
        return Rendere(text, k, null);
    }

    /// <summary>Eine öffnende Klammer und alles, was ab ihr bis zur nächsten schließenden zu finden ist.</summary>
    private sealed class Ebene
    {
        /// <summary>
        /// The output collected at this level. On close it is appended to the parent level or
        /// discarded.
        /// </summary>
        public StringBuilder Text { get; } = new();

        /// <summary>Enthielt ein Feld, das leer ist und nicht sein durfte.</summary>
        public bool Fehlt { get; set; }
    }

    /// <summary>
    /// leere is null when called from Ersetze. The bottom level always stays on the stack and holds
    /// the result.
    /// </summary>
    private static string Rendere(string? text, Textkontext k, List<string>? leere)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        var ebenen = new Stack<Ebene>();
        ebenen.Push(new Ebene());
        var i = 0;
        while (i < text.Length)
        {
            // At the last character the comparison covers only one character, so a lone '[' is
            // never taken as an opener.
            if (string.CompareOrdinal(text, i, "[[", 0, 2) == 0)
            {
                ebenen.Push(new Ebene());
                i += 2;
                continue;
            }
            // The Count check makes a `]]` with no open section fall through and be copied as
            // ordinary characters.
            if (string.CompareOrdinal(text, i, "]]", 0, 2) == 0 && ebenen.Count > 1)
            {
                // A dropped inner section does not mark its parent as missing. In `[[a
                // [[{Skonto2.Prozent}]] b]]` with no stage 2, the outer text "a  b" is kept.
                var ebene = ebenen.Pop();
                // Fehlt im Abschnitt ein Wert, entfaellt der ganze Abschnitt. Dafuer ist er
                // gedacht; sonst bliebe "Skonto  fällig" zurueck.
                if (!ebene.Fehlt) ebenen.Peek().Text.Append(ebene.Text);
                // Die Zeilenumbrueche des Abschnitts bleiben, damit die Zeilen zur Vorlage passen.
                else ebenen.Peek().Text.Append('\n', ebene.Text.ToString().Count(c => c == '\n'));
                // A dropped section passes on only its newline count, so the output keeps the
                // original line numbering that Aufraeumen relies on.
                i += 2;
                continue;
            }
            if (text[i] == '{')
            {
                // Match searches onward from i, so the Index check makes sure the match starts
                // exactly at this brace. Otherwise the '{' is copied literally.
                var m = Feld().Match(text, i);
                if (m.Success && m.Index == i)
                {
                    var name = m.Groups[1].Value;
                    if (NachName.TryGetValue(name, out var def))
                    {
                        var wert = def.Wert(k);
                        if (string.IsNullOrEmpty(wert))
                        {
                            // Marks the innermost open level. At the top level the flag is never
                            // read, so the field is simply replaced by nothing.
                            ebenen.Peek().Fehlt = true;
                            // Das Verzeichnen gilt nur, solange keine Klammer offen ist; darin dient
                            // die Angabe dazu, das Feld wegzulassen, und gilt damit nicht als Fehler.
                            if (ebenen.Count == 1) leere?.Add(name);
                        }
                        else ebenen.Peek().Text.Append(wert);
                    }
                    else
                    {
                        // Unbekannter Platzhalter bleibt stehen, damit der Tippfehler sichtbar wird.
                        ebenen.Peek().Text.Append(m.Value);
                    }
                    // Skips the whole matched placeholder, braces included.
                    i += m.Length;
                    continue;
                }
            }
            ebenen.Peek().Text.Append(text[i]);
            i++;
        }
        // Nicht geschlossene Klammern bleiben wörtlich stehen.
        while (ebenen.Count > 1)
        {
            // Unclosed sections are popped innermost first and written back with their `[[`, even
            // if a value in them was missing. Those missing values were already left out.
            var ebene = ebenen.Pop();
            ebenen.Peek().Text.Append("[[").Append(ebene.Text);
        }
        // The original text lets Aufraeumen tell which lines contained sections.
        return Aufraeumen(ebenen.Pop().Text.ToString(), text);
    }

    /// <summary>
    /// Streicht die Reste, die ein leerer Abschnitt hinterlässt: Divisions-Punkte, Kommata und
    /// Zeilen, die nur Innereien des Abschnitts waren. Was bereits im Text stand, bleibt unangetastet,
    /// sonst wäre ein selbstgeschriebenes "A · B" nach dem Einsetzen nicht mehr das, was dort steht.
    /// </summary>
    private static string Aufraeumen(string ergebnis, string original)
    {
        // Output and original lines are paired by index. This lines up because dropped sections
        // keep their line breaks and the markers add none.
        var zeilen = ergebnis.Replace("\r\n", "\n").Split('\n');
        var vorher = original.Replace("\r\n", "\n").Split('\n');
        var aus = new List<string>();
        for (int i = 0; i < zeilen.Length; i++)
        {
            var zeile = zeilen[i].TrimEnd();
            // Nur Zeilen mit bedingten Abschnitten werden am Rand bereinigt; sonst wäre ein Text
            // aus "A · B · C" nach dem Einsetzen nicht mehr der, der dasteht.
            if (i < vorher.Length && vorher[i].Contains("[["))
            {
                // Example: a line "[[{Skonto.Prozent} %]] · {Beleg.Nummer}" with no discount
                // renders as " · RE-1" and is cut to "RE-1".
                zeile = zeile.Trim();
                while (zeile.StartsWith("· ", StringComparison.Ordinal) || zeile.StartsWith(", ", StringComparison.Ordinal))
                    zeile = zeile[2..].TrimStart();
                // A trailing comma is cut by one character and a trailing " ·" by two, repeatedly
                // until neither is left.
                while (zeile.EndsWith(" ·", StringComparison.Ordinal) || zeile.EndsWith(','))
                    zeile = zeile[..^(zeile.EndsWith(',') ? 1 : 2)].TrimEnd();
            }
            // A line that ended up empty is kept only if the original line was blank. Lines
            // emptied by missing values are removed, and so are empty lines beyond the original
            // line count.
            var leereEingabe = i < vorher.Length && string.IsNullOrWhiteSpace(vorher[i]);
            if (zeile.Length > 0 || leereEingabe) aus.Add(zeile);
        }
        // Output always uses "\n", so CRLF input comes back as LF.
        return string.Join("\n", aus);
    }

    /// <summary>
    /// Only Auftragsbestaetigung is respelled; every other kind uses its enum name.
    /// </summary>
    public static string Belegartname(Belegart art) =>
        art == Belegart.Auftragsbestaetigung ? "Auftragsbestätigung" : art.ToString();

    /// <summary>Die IBAN in Vierergruppen, bis auf die ersten und letzten vier Stellen mit Sternen ausgeblendet.</summary>
    private static string? IbanGekuerzt(string? iban)
    {
        // Blank input gives null so the field counts as missing.
        if (string.IsNullOrWhiteSpace(iban)) return null;
        var roh = iban.Replace(" ", "").ToUpperInvariant();
        // Input of eight characters or fewer is only grouped, without masking.
        if (roh.Length <= 8) return IbanLesbar(roh);
        // A 22-character IBAN keeps its first and last four characters with 14 stars between, then
        // is grouped as five fours and a final pair.
        return IbanLesbar(roh[..4] + new string('*', roh.Length - 8) + roh[^4..]);
    }

    /// <summary>Die IBAN in Vierergruppen, wie sie auf Belege im Umlauf gebracht wird.</summary>
    private static string? IbanLesbar(string? iban)
    {
        if (string.IsNullOrWhiteSpace(iban)) return null;
        var roh = iban.Replace(" ", "").ToUpperInvariant();
        // (Length + 3) / 4 rounds up: 22 characters give 6 groups. Math.Min shortens the last
        // group to the 2 remaining characters.
        return string.Join(" ", Enumerable.Range(0, (roh.Length + 3) / 4)
            .Select(i => roh.Substring(i * 4, Math.Min(4, roh.Length - i * 4))));
    }

    /// <summary>
    /// If both the period text and the document date are missing, the result is "", which Rendere
    /// treats as missing.
    /// </summary>
    private static string? Leistung(Beleg b) =>
        Leistungszeitraum.Text(b) ?? Datum(b.Datum);
}
