/*
 * Builds a semicolon-separated CSV with a header row and one row per booking line of each
 * Exportbeleg, repeating the document's header data on every row. Text cells pass through T for
 * quoting, while amounts and dates use German formats. The last column points to the PDF copy
 * named by Belegdatei, so the CSV and the copied files must use the same naming rule.
 */
using System.Globalization;
using System.Text;
using ERechnung.Core.Export;
using ERechnung.Core.Model;

namespace ERechnung.Export.Datev;

/// <summary>Flache Mitgabe für den Steuerberater: eine Zeile je Buchungszeile eines Belegs.</summary>
public static class Buchungsliste
{
    public const string Dateiname  = "Buchungsliste.csv";
    public const string Belegordner = "Belege";

    /// <summary>
    /// The German culture gives comma decimals in amounts and rates.
    /// </summary>
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    public static readonly string[] Spalten =
    [
        "Belegdatum", "Belegnummer", "Belegart", "Kundennummer", "Debitorenkonto", "Kunde",
        "Buchungstext", "Betrag brutto", "Netto", "Steuersatz", "Steuerbetrag",
        "Steuerkategorie", "Erloeskonto", "BU-Schluessel", "Kostenstelle", "Soll/Haben",
        "Faellig am", "Leistungsdatum", "Bezahlt am", "Bezug (Originalrechnung)",
        "USt-IdNr. Kunde", "Belegdatei",
    ];

    /// <summary>
    /// Without this provider, code page 1252 is not available on .NET and the encoding step in
    /// Erzeugen would fail.
    /// </summary>
    static Buchungsliste() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>Dateiname der Belegkopie im Ordner <see cref="Belegordner"/>: die Belegnummer,
    /// ersatzweise die Kennung des Belegs.</summary>
    public static string Belegdatei(Exportbeleg e) =>
        Sicher(e.Beleg.Nummer ?? $"Beleg-{e.Beleg.Id}") + ".pdf";

    /// <summary>Ersetzt Zeichen, die in Windows-Dateinamen ungültig sind.</summary>
    public static string Sicher(string name)
    {
        // Besides the platform's invalid characters, '/', ':' and '\\' are always replaced, so
        // "RE/17:3" becomes "RE_17_3" on any system.
        char[] ungueltig = Path.GetInvalidFileNameChars();
        return new string(name.Select(c => ungueltig.Contains(c) || c is '/' or ':' or '\\' ? '_' : c)
            .ToArray());
    }

    private static string T(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // Line breaks become spaces so that one booking line stays one CSV row.
        string x = s.Replace("\r", " ").Replace("\n", " ").Trim();
        // Quotes only cells that contain a quote or a semicolon and doubles the inner quotes:
        // a"b;c becomes "a""b;c".
        return x.IndexOfAny(['"', ';']) >= 0 ? "\"" + x.Replace("\"", "\"\"") + "\"" : x;
    }

    /// <summary>
    /// Two decimals with no thousands separator: 1234.5 becomes "1234,50".
    /// </summary>
    private static string Zahl(decimal d) => d.ToString("0.00", De);
    private static string Datum(DateOnly? d) => d?.ToString("dd.MM.yyyy", De) ?? "";

    /// <summary>
    /// Ordinary invoices and any other kind not listed map to "Rechnung".
    /// </summary>
    private static string Art(Belegart a) => a switch
    {
        Belegart.Abschlagsrechnung   => "Abschlagsrechnung",
        Belegart.Schlussrechnung     => "Schlussrechnung",
        Belegart.Teilschlussrechnung => "Teilschlussrechnung",
        Belegart.Rechnungskorrektur  => "Rechnungskorrektur",
        _                            => "Rechnung",
    };

    public static byte[] Erzeugen(IReadOnlyList<Exportbeleg> belege)
    {
        var sb = new StringBuilder();
        // Rows end with CRLF, and the header uses the same separator as the data rows.
        sb.Append(string.Join(";", Spalten)).Append("\r\n");

        foreach (Exportbeleg e in belege)
        {
            Beleg b = e.Beleg;
            foreach (Buchungszeile z in e.Zeilen)
            {
                // Tax is derived as gross minus net, e.g. 119.00 − 100.00 = 19.00; negative lines
                // give negative tax.
                decimal steuer = z.Betrag - z.Netto;
                // Cells follow the order of Spalten; Soll/Haben is H for a negative gross amount
                // and S otherwise, including zero.
                string[] zelle =
                [
                    Datum(b.Datum),
                    T(b.Nummer),
                    Art(b.Art),
                    T(b.KundeKundennummer),
                    b.KundeDebitorennummer?.ToString(CultureInfo.InvariantCulture) ?? "",
                    T(e.Kundenname),
                    T(z.Text),
                    Zahl(z.Betrag),
                    Zahl(z.Netto),
                    z.SteuerProzent.ToString("0.##", De),
                    Zahl(steuer),
                    z.Kategorie.ToString(),
                    z.Konto?.ToString(CultureInfo.InvariantCulture) ?? "",
                    z.BuSchluessel?.ToString(CultureInfo.InvariantCulture) ?? "",
                    T(z.Kostenstelle),
                    z.Betrag < 0m ? "H" : "S",
                    Datum(b.Faelligkeit),
                    Datum(e.Leistungsdatum),
                    Datum(e.BezahltAm),
                    T(e.BezugNummer),
                    T(b.EmpfaengerUStIdNr),
                    T("Belege\\" + Belegdatei(e)),            // relativ zur Buchungsliste
                ];
                sb.Append(string.Join(";", zelle)).Append("\r\n");
            }
        }

        // Windows-1252: Buchungstexte und Namen sind deutsch
        return Encoding.GetEncoding(1252).GetBytes(sb.ToString());
    }
}
