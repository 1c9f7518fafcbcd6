using System.Text;

namespace ERechnung.Core.Import;

/// <summary>
/// Reiner CSV-Leser/-Schreiber ohne Abhängigkeit von Excel oder LibreOffice. Die Spaltentrennung wird
/// aus dem Inhalt erkannt: Semikolon · Komma · Tabulator · senkrechter Strich.
/// Ausgewählt wird das Zeichen mit den meisten Treffern in der ersten Zeile außerhalb von Anführungszeichen;
/// bei Gleichstand gilt die Reihenfolge von <see cref="MoeglicheTrennzeichen"/>.
///
/// Schreiben verwendet standardmäßig die <b>deutsche</b> Variante (Semikolon), wie sie Excel und LibreOffice
/// in Deutschland erwarten.
/// </summary>
public static class Csv
{
    public static readonly char[] MoeglicheTrennzeichen = { ';', ',', '\t', '|' };

    static Csv()
    {
        // Macht Windows-1252 (ANSI) unter .NET verfügbar.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// Liest eine CSV-Datei. Leere Zeilen werden übersprungen; die erste Zeile wird zu den
    /// Spaltenüberschriften. Fehlende Überschriften heißen „Spalte n“.
    /// </summary>
    public static CsvDatei Lesen(byte[] daten, char? trennzeichen = null)
    {
        var (text, codierung) = Dekodieren(daten);
        var t = trennzeichen ?? ErkenneTrennzeichen(text);
        var roh = Zerlegen(text, t);
        var zeilen = roh.Where(z => z.Werte.Any(w => !string.IsNullOrWhiteSpace(w))).ToList();
        if (zeilen.Count == 0)
            return new CsvDatei([], [], t, codierung);
        var spalten = zeilen[0].Werte.Select((s, i) => string.IsNullOrWhiteSpace(s) ? $"Spalte {i + 1}" : s.Trim()).ToList();
        var datenzeilen = zeilen.Skip(1).Select(z => new CsvZeile(z.Nummer,
            Enumerable.Range(0, Math.Max(spalten.Count, z.Werte.Count))
                .Select(i => i < z.Werte.Count ? Entschaerfen(z.Werte[i]) : "").ToList())).ToList();
        // hat eine Zeile mehr Werte als die Kopfzeile Spalten, werden weitere Spalten ergänzt
        var maxBreite = datenzeilen.DefaultIfEmpty().Max(z => z?.Werte.Count ?? 0);
        for (var i = spalten.Count; i < maxBreite; i++)
            spalten.Add($"Spalte {i + 1}");
        return new CsvDatei(spalten, datenzeilen, t, codierung);
    }

    /// <summary>Entfernt das beim Schreiben vorangestellte Hochkomma vor <c>=</c> bzw. <c>@</c>.</summary>
    private static string Entschaerfen(string s) =>
        s.Length > 1 && s[0] == '\'' && (s[1] is '=' or '@') ? s[1..] : s;

    /// <summary>
    /// Ermittelt die Zeichenkodierung: Byte-Order-Mark (UTF-8, UTF-16 LE/BE), sonst gültiges UTF-8;
    /// ist der Inhalt kein gültiges UTF-8, wird „ANSI“ (Windows-1252) angenommen.
    /// </summary>
    public static (string Text, string Codierung) Dekodieren(byte[] d)
    {
        if (d.Length >= 3 && d[0] == 0xEF && d[1] == 0xBB && d[2] == 0xBF)
            return (Encoding.UTF8.GetString(d, 3, d.Length - 3), "UTF-8");
        if (d.Length >= 2 && d[0] == 0xFF && d[1] == 0xFE)
            return (Encoding.Unicode.GetString(d, 2, d.Length - 2), "UTF-16");
        if (d.Length >= 2 && d[0] == 0xFE && d[1] == 0xFF)
            return (Encoding.BigEndianUnicode.GetString(d, 2, d.Length - 2), "UTF-16 BE");
        try
        {
            return (new UTF8Encoding(false, true).GetString(d), "UTF-8");
        }
        catch (DecoderFallbackException)
        {
            return (Encoding.GetEncoding(1252).GetString(d), "Windows-1252 (ANSI)");
        }
    }

    /// <summary>Das häufigste Trennzeichen der ersten Zeile außerhalb von Anführungszeichen; ohne Treffer Semikolon.</summary>
    public static char ErkenneTrennzeichen(string text)
    {
        var gefunden = MoeglicheTrennzeichen.ToDictionary(c => c, _ => 0);
        var imFeld = false;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c == '"') imFeld = !imFeld;
            else if (!imFeld && (c is '\n' or '\r')) break; // nur die erste Zeile auswerten
            else if (!imFeld && gefunden.ContainsKey(c)) gefunden[c]++;
        }
        var wahl = gefunden.OrderByDescending(kv => kv.Value).ThenBy(kv => Array.IndexOf(MoeglicheTrennzeichen, kv.Key)).First();
        return wahl.Value == 0 ? ';' : wahl.Key;
    }

    /// <summary>Zerlegt den Text in Zeilen und Werte; Zeilenumbrüche innerhalb von Anführungszeichen gehören zum Wert.</summary>
    private static List<CsvZeile> Zerlegen(string text, char t)
    {
        var zeilen = new List<CsvZeile>();
        var wert = new StringBuilder();
        var werte = new List<string>();
        var imFeld = false;
        var nummer = 1;
        var zeilennummer = 1;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (imFeld)
            {
                if (c == '"')
                {
                    if (i + 1 < text.Length && text[i + 1] == '"') { wert.Append('"'); i++; }
                    else imFeld = false;
                }
                else
                {
                    if (c == '\n') zeilennummer++;
                    if (c != '\r') wert.Append(c);
                }
                continue;
            }
            // ein Anführungszeichen öffnet nur dann einen Wert in Anführungszeichen, wenn davor
            // höchstens Leerzeichen stehen; sonst gehört es zum Wert
            if (c == '"' && wert.ToString().Trim().Length == 0)
            {
                wert.Clear();
                imFeld = true;
                continue;
            }
            if (c == t) { werte.Add(wert.ToString()); wert.Clear(); continue; }
            if (c is '\n' or '\r')
            {
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++; // CRLF als ein Zeilenende
                werte.Add(wert.ToString()); wert.Clear();
                zeilen.Add(new CsvZeile(nummer, werte));
                werte = [];
                zeilennummer++;
                nummer = zeilennummer;
                continue;
            }
            wert.Append(c);
        }
        if (wert.Length > 0 || werte.Count > 0)
        {
            werte.Add(wert.ToString());
            zeilen.Add(new CsvZeile(nummer, werte));
        }
        return zeilen;
    }

    /// <summary>Schreibt im <b>deutschen</b> Format: Semikolon als Trennzeichen. Werte, die als Rechenformel
    /// gelesen werden könnten, werden mit einem Hochkomma abgesichert (<c>'=</c>).</summary>
    public static string Schreiben(IReadOnlyList<string> spalten, IEnumerable<IReadOnlyList<string>> zeilen, char t = ';')
    {
        var sb = new StringBuilder();
        void Zeile(IEnumerable<string> werte) => sb.Append(string.Join(t, werte.Select(w => Feld(w, t)))).Append("\r\n");
        Zeile(spalten);
        foreach (var z in zeilen) Zeile(z);
        return sb.ToString();
    }

    private static string Feld(string w, char t)
    {
        w ??= "";
        if (w.Length > 0 && w[0] is '=' or '@') w = "'" + w;
        if (w.IndexOfAny([t, '"', '\r', '\n']) < 0 && w == w.Trim()) return w;
        return "\"" + w.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>Der Text als UTF-8 mit Byte-Order-Mark.</summary>
    public static byte[] AlsBytes(string text)
    {
        var bom = Encoding.UTF8.GetPreamble();
        var textBytes = Encoding.UTF8.GetBytes(text);
        var ausgabeBytes = new byte[bom.Length + textBytes.Length];
        var offset = 0;
        new ReadOnlySpan<byte>(bom).CopyTo(ausgabeBytes.AsSpan(offset, bom.Length));
        offset += bom.Length;
        new ReadOnlySpan<byte>(textBytes).CopyTo(ausgabeBytes.AsSpan(offset, textBytes.Length));
        offset += textBytes.Length;
        return ausgabeBytes;
    }
}
