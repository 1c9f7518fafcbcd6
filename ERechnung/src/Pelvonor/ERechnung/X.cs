/*
 * Provides LINQ to XML lookups that match elements and attributes by local name only, so UBL and
 * CII prefixes need no namespace handling. P and T follow the first match at each step, while Ps
 * fans out to every match. Txt, Attr, Dec and ParseDate turn blank or unparsable text into null
 * instead of throwing, so callers can chain them over elements that may be missing.
 */
using System.Globalization;
using System.Xml.Linq;

namespace Pelvonor.ERechnung;

/// <summary>Kleine Helfer für die XML-Verarbeitung (namensraumunabhängig über LocalName).</summary>
internal static class X
{
    /// <summary>
    /// A null parent yields an empty sequence, which lets chains of Kid and P pass over missing
    /// elements.
    /// </summary>
    public static IEnumerable<XElement> Kids(XElement? e, string name)
        => e == null ? Enumerable.Empty<XElement>() : e.Elements().Where(c => c.Name.LocalName == name);

    public static XElement? Kid(XElement? e, string name) => Kids(e, name).FirstOrDefault();

    /// <summary>Pfad aus verschachtelten Elementen, z. B. P(inv, "AccountingSupplierParty","Party","PartyName","Name").</summary>
    public static XElement? P(XElement? e, params string[] path)
    {
        var cur = e;
        foreach (var n in path)
        {
            // Returns null as soon as a step is missing; an empty path returns e itself.
            cur = Kid(cur, n);
            if (cur == null) return null;
        }
        return cur;
    }

    /// <summary>Alle Elemente am Ende eines Pfades (mehrere Kinder möglich).</summary>
    public static IEnumerable<XElement> Ps(XElement? e, params string[] path)
    {
        // Each step continues from every current match, so two Party nodes with two Name children
        // each give four results.
        IEnumerable<XElement> cur = e == null ? Enumerable.Empty<XElement>() : new[] { e };
        foreach (var n in path) cur = cur.SelectMany(c => Kids(c, n));
        return cur;
    }

    /// <summary>
    /// Whitespace-only text counts as absent; other text is trimmed.
    /// </summary>
    public static string? Txt(XElement? e) => string.IsNullOrWhiteSpace(e?.Value) ? null : e!.Value.Trim();
    public static string? T(XElement? e, params string[] path) => Txt(P(e, path));

    public static string? Attr(XElement? e, string name)
    {
        // Namespace declarations are skipped so xmlns attributes never match a requested name.
        var a = e?.Attributes().FirstOrDefault(a => a.Name.LocalName == name && !a.IsNamespaceDeclaration);
        return string.IsNullOrEmpty(a?.Value) ? null : a!.Value.Trim();
    }

    public static decimal? Dec(XElement? e, params string[] path) => ParseDecimal(Txt(P(e, path)));

    public static decimal? ParseDecimal(string? t)
    {
        if (string.IsNullOrWhiteSpace(t)) return null;
        t = t!.Trim();
        // Zahlen können Punkt oder Komma als Dezimaltrenner haben.
        if (t.Contains(',') && !t.Contains('.')) t = t.Replace(',', '.');
        return decimal.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;
    }

    /// <summary>Datum aus CII (udt:DateTimeString) bzw. UBL (YYYY-MM-DD) oder Format 102/610.</summary>
    public static DateTime? ParseDate(string? t, string? format = null)
    {
        if (string.IsNullOrWhiteSpace(t)) return null;
        t = t!.Trim();
        // Format 616 holds a year and an ISO week; it parses to the Monday of that week.
        if (format == "616" && t.Length == 6
            && int.TryParse(t.Substring(0, 4), NumberStyles.None, CultureInfo.InvariantCulture, out var year)
            && int.TryParse(t.Substring(4), NumberStyles.None, CultureInfo.InvariantCulture, out var week)
            && year >= 1 && week >= 1 && week <= ISOWeek.GetWeeksInYear(year))
            return ISOWeek.ToDateTime(year, week, DayOfWeek.Monday);
        // A known format code selects fixed patterns, for example a month-only value that parses
        // to the first day of that month. Any other or null code tries the broader list.
        string[] fmts = format switch
        {
            "102" => new[] { "yyyyMMdd" },
            "610" => new[] { "yyyyMM" },          // nur Monat
            "203" => new[] { "yyyyMMddHHmm" },
            "616" => new[] { "yyyyMMdd" },
            _ => new[] { "yyyyMMdd", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ssK", "yyyy-MM-ddzzz", "yyyy-MM-ddK", "dd.MM.yyyy" }
        };
        if (DateTimeOffset.TryParseExact(t, fmts, CultureInfo.InvariantCulture, DateTimeStyles.None, out var o))
            return o.Date;
        // Fallbacks run in order: the two basic patterns, then a general invariant parse. Any time
        // part is always dropped.
        if (DateTime.TryParseExact(t, new[] { "yyyyMMdd", "yyyy-MM-dd" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            return d.Date;
        if (DateTimeOffset.TryParse(t, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out o))
            return o.Date;
        return null;
    }
}
