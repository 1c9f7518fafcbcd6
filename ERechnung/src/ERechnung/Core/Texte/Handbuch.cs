/*
 * Turns the HTML manual into a flat list of blocks. It cuts out the main or body region and splits
 * it with a regex into tags, comments and text runs. Each token goes to a stateful Leser, which
 * gathers formatted text pieces in a buffer and flushes them into headings, paragraphs, lists,
 * tables or images whenever a block tag opens or closes. Text flattens blocks back into strings,
 * and Fundstellen counts search hits over that flattened text.
 */
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;

namespace ERechnung.Core.Texte;

/// <summary>Die HTML-Fassung des Handbuchs, in Blöcke gegliedert.</summary>
public static partial class Handbuch
{
    /// <summary>
    /// Group 1 is the slash of a closing tag, group 2 the tag name, group 3 the raw attribute text
    /// and group 4 a text run; HTML comments match with none of these groups.
    /// </summary>
    [GeneratedRegex("<(/?)([a-zA-Z][a-zA-Z0-9]*)([^>]*)>|<!--.*?-->|([^<]+)", RegexOptions.Singleline)]
    private static partial Regex Token();

    /// <summary>
    /// Group 1 is the attribute name, and group 2 or 3 is its double- or single-quoted value;
    /// unquoted values never match.
    /// </summary>
    [GeneratedRegex("\\b([a-zA-Z-]+)\\s*=\\s*(?:\"([^\"]*)\"|'([^']*)')")]
    private static partial Regex Attribut();

    [GeneratedRegex("\\s+")]
    private static partial Regex Leerraum();

    /// <summary>Liest eine HTML-Datei in die Handbuch-Blöcke. Felder, Steuerung,
    /// Verweise, Fettschrift und Schreibung bleiben erhalten.</summary>
    public static IReadOnlyList<Hilfeblock> Lesen(string html)
    {
        // The region runs from the first "<main" to the last "</main>", or else the body;
        // Math.Max(0, …) falls back to the whole string when there is no body either.
        var anfang = html.IndexOf("<main", System.StringComparison.OrdinalIgnoreCase);
        var ende = html.LastIndexOf("</main>", System.StringComparison.OrdinalIgnoreCase);
        if (anfang < 0)
        {
            anfang = System.Math.Max(0, html.IndexOf("<body", System.StringComparison.OrdinalIgnoreCase));
            ende = html.LastIndexOf("</body>", System.StringComparison.OrdinalIgnoreCase);
        }
        // A missing closing tag gives -1 (or an end before the start), so the slice then runs to
        // the end of the string.
        var text = ende > anfang ? html[anfang..ende] : html[anfang..];

        var leser = new Leser();
        foreach (Match t in Token().Matches(text))
        {
            if (t.Groups[4].Success)
            {
                leser.Text(WebUtility.HtmlDecode(t.Groups[4].Value));
                continue;
            }
            // Comments have no group 2, so they are dropped here.
            if (!t.Groups[2].Success) continue;
            // The name is lower-cased so that Tag can match it case-insensitively.
            leser.Tag(t.Groups[2].Value.ToLowerInvariant(), t.Groups[1].Value == "/", t.Groups[3].Value);
        }
        // This flushes text left in the buffer after the last tag as a final paragraph.
        leser.Abschliessen();
        return leser.Bloecke;
    }

    /// <summary>Der fortlaufende Text eines Blocks.</summary>
    public static string Text(Hilfeblock b) => b switch
    {
        Hilfeueberschrift x => x.Text,
        Hilfeabsatz a => Text(a.Teile),
        Hilfeliste l => string.Join("\n", l.Punkte.Select(p => Text(p.Teile))),
        Hilfetabelle t => string.Join("\n",
            t.Zeilen.Select(z => string.Join(" | ", z.Select(c => Text(c.Teile))))),
        Hilfebild g => g.Text ?? "",
        _ => ""
    };

    /// <summary>Der Text mehrerer Stücke zusammen.</summary>
    public static string Text(IEnumerable<Textstueck> teile) => string.Concat(teile.Select(t => t.Text));

    /// <summary>Wie oft ein Begriff in den Blöcken des Handbuchs vorkommt.</summary>
    public static int Fundstellen(IEnumerable<Hilfeblock> bloecke, string begriff)
    {
        // An empty term would be found at every position without moving forward, so empty or blank
        // terms count as 0.
        if (string.IsNullOrWhiteSpace(begriff)) return 0;
        var n = 0;
        foreach (var blockText in bloecke.Select(Text))
        {
            // Each block is searched on its own, so a term spanning two blocks is not counted;
            // hits don't overlap, so "aa" in "aaaa" counts 2.
            var stelle = blockText.IndexOf(begriff, System.StringComparison.CurrentCultureIgnoreCase);
            while (stelle >= 0)
            {
                n += 1;
                stelle = blockText.IndexOf(begriff, stelle + begriff.Length, System.StringComparison.CurrentCultureIgnoreCase);
            }
        }
        return n;
    }

    // ---- der Leser -------------------------------------------------------

    private static string? Attr(string attribute, string name)
    {
        // The first attribute whose name matches case-insensitively wins; an absent attribute
        // gives null.
        var m = Attribut().Matches(attribute).FirstOrDefault(x => x.Groups[1].Value.Equals(name, System.StringComparison.OrdinalIgnoreCase));
        if (m == null) return null;
        return WebUtility.HtmlDecode(m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value);
    }

    private sealed class Leser
    {
        public List<Hilfeblock> Bloecke { get; } = new();
        private readonly List<Textstueck> _puffer = new();
        /// <summary>
        /// These are nesting depths, and a piece is bold, italic or code while its depth is above
        /// 0.
        /// </summary>
        private int _fett, _kursiv, _code;
        /// <summary>
        /// An a tag without href pushes null, so every closing tag still pops its own entry; the
        /// innermost link applies.
        /// </summary>
        private readonly Stack<string?> _verweise = new();
        /// <summary>
        /// Each entry records whether that div was a hint, so closing it lowers _hinweis only for
        /// hint divs.
        /// </summary>
        private readonly Stack<bool> _divs = new();
        /// <summary>
        /// Depth of open script, style or nav elements; all content is ignored while it is above 0.
        /// </summary>
        private int _ueberspringen;
        /// <summary>
        /// Holds the level and anchor of a heading between its opening and closing tag.
        /// </summary>
        private (int Stufe, string? Anker)? _ueberschrift;
        private int _hinweis;

        /// <summary>
        /// One entry per open list level, holding the ordered flag and the items numbered so far.
        /// </summary>
        private readonly Stack<(bool geordnet, int zaehler)> _listen = new();
        /// <summary>
        /// Collects the items of the outermost list and all lists nested in it.
        /// </summary>
        private List<Listenpunkt>? _punkte;
        private List<IReadOnlyList<Tabellenzelle>>? _zeilen;
        private List<Tabellenzelle>? _zeile;
        /// <summary>
        /// Non-null only inside a cell; it also stops Absatz from flushing the cell text.
        /// </summary>
        private bool? _zelleKopf;

        public void Text(string roh)
        {
            if (_ueberspringen > 0) return;
            // Whitespace runs, line breaks included, collapse to one space.
            var text = Leerraum().Replace(roh, " ");
            if (text.Length == 0) return;
            // A lone space is dropped at the start of the buffer or after a trailing space, which
            // avoids doubled blanks between tags.
            if (text == " " && (_puffer.Count == 0 || _puffer[^1].Text.EndsWith(' '))) return;
            var stueck = new Textstueck(text, _fett > 0, _kursiv > 0, _code > 0, _verweise.Count > 0 ? _verweise.Peek() : null);
            // Gleichartige Stücke zusammenfassen, damit Ergebnisse knapp bleiben.
            if (_puffer.Count > 0 && _puffer[^1] with { Text = "" } is var ohne
                && ohne == stueck with { Text = "" })
            {
                // For example, bold "Hallo" followed by bold " Welt" becomes one piece "Hallo
                // Welt".
                _puffer[^1] = _puffer[^1] with { Text = _puffer[^1].Text + text };
                return;
            }
            _puffer.Add(stueck);
        }

        /// <summary>
        /// The buffer is copied and emptied, then whitespace-only pieces (br line breaks included)
        /// are dropped at both ends and the outer pieces are trimmed.
        /// </summary>
        private List<Textstueck> Entnehmen()
        {
            var teile = _puffer.ToList();
            _puffer.Clear();
            while (teile.Count > 0 && string.IsNullOrWhiteSpace(teile[0].Text)) teile.RemoveAt(0);
            while (teile.Count > 0 && string.IsNullOrWhiteSpace(teile[^1].Text)) teile.RemoveAt(teile.Count - 1);
            if (teile.Count > 0) teile[0] = teile[0] with { Text = teile[0].Text.TrimStart() };
            if (teile.Count > 0) teile[^1] = teile[^1] with { Text = teile[^1].Text.TrimEnd() };
            return teile;
        }

        private void Absatz()
        {
            // Inside a list or cell the text stays buffered for Punkt or the cell.
            if (_zelleKopf != null || _listen.Count > 0) return;
            var teile = Entnehmen();
            if (teile.Count > 0) Bloecke.Add(new Hilfeabsatz(teile, _hinweis > 0));
        }

        private void Punkt()
        {
            var teile = Entnehmen();
            // Empty items return before the counter rises, so they use no number.
            if (teile.Count == 0 || _listen.Count == 0 || _punkte == null) return;
            // Stack entries are tuples, so the counter is replaced by pop and push; in
            // <ol><li>A</li><li>B</li></ol>, A gets 1 and B gets 2.
            var (geordnet, zaehler) = _listen.Pop();
            zaehler++;
            _listen.Push((geordnet, zaehler));
            // Depth is 0 for the outermost list.
            _punkte.Add(new Listenpunkt(teile, _listen.Count - 1, geordnet ? zaehler : null));
        }

        public void Tag(string name, bool schliessend, string attribute)
        {
            if (name is "script" or "style" or "nav")
            {
                _ueberspringen += schliessend ? -1 : 1;
                // A stray closing tag cannot drive the depth below 0.
                _ueberspringen = System.Math.Max(0, _ueberspringen);
                return;
            }
            if (_ueberspringen > 0) return;
            switch (name)
            {
                case "strong" or "b": _fett += schliessend ? -1 : 1; return;
                case "em" or "i": _kursiv += schliessend ? -1 : 1; return;
                case "code" or "kbd": _code += schliessend ? -1 : 1; return;
                case "a":
                    if (schliessend) { if (_verweise.Count > 0) _verweise.Pop(); }
                    else _verweise.Push(Attr(attribute, "href"));
                    return;
                // This bypasses Text, so the newline is neither collapsed nor merged.
                case "br": _puffer.Add(new Textstueck("\n", false, false, false, null)); return;
                case "h1" or "h2" or "h3" or "h4":
                    // The opening tag flushes the preceding paragraph, and the level comes from
                    // the digit: "h3" gives '3' - '0' = 3.
                    if (!schliessend) { Absatz(); _ueberschrift = (name[1] - '0', Attr(attribute, "id")); }
                    else if (_ueberschrift is { } k)
                    {
                        // Heading text is flattened, so its formatting is not kept.
                        Bloecke.Add(new Hilfeueberschrift(k.Stufe, k.Anker, Handbuch.Text(Entnehmen())));
                        _ueberschrift = null;
                    }
                    return;
                case "p": Absatz(); return;
                case "div":
                    Absatz();
                    if (!schliessend)
                    {
                        // Any class containing "hinweis" counts, and nested hint divs keep
                        // _hinweis above 0.
                        var hinweis = (Attr(attribute, "class") ?? "").Contains("hinweis", System.StringComparison.OrdinalIgnoreCase);
                        _divs.Push(hinweis);
                        if (hinweis) _hinweis++;
                    }
                    else if (_divs.Count > 0 && _divs.Pop()) _hinweis--;
                    return;
                case "ul" or "ol":
                    if (!schliessend)
                    {
                        // The outermost list starts a new item list; a nested list first flushes
                        // the parent item's text as its own item.
                        if (_listen.Count == 0) { Absatz(); _punkte = new List<Listenpunkt>(); }
                        else Punkt();
                        _listen.Push((name == "ol", 0));
                    }
                    else
                    {
                        // Only closing the outermost list emits the block, and empty lists emit
                        // nothing.
                        Punkt();
                        if (_listen.Count > 0) _listen.Pop();
                        if (_listen.Count == 0 && _punkte is { } liste)
                        {
                            if (liste.Count > 0) Bloecke.Add(new Hilfeliste(liste));
                            _punkte = null;
                        }
                    }
                    return;
                case "li":
                    // Both the opening and closing tag flush the buffered text as an item.
                    if (!schliessend) Punkt(); else Punkt();
                    return;
                case "table":
                    if (!schliessend) { Absatz(); _zeilen = new List<IReadOnlyList<Tabellenzelle>>(); }
                    else if (_zeilen is { } ts) { if (ts.Count > 0) Bloecke.Add(new Hilfetabelle(ts)); _zeilen = null; }
                    return;
                case "tr":
                    if (!schliessend) _zeile = new List<Tabellenzelle>();
                    else if (_zeile != null && _zeilen != null) { _zeilen.Add(_zeile); _zeile = null; }
                    return;
                case "td" or "th":
                    // Opening a cell discards buffered text, such as whitespace between cells.
                    if (!schliessend) { _puffer.Clear(); _zelleKopf = name == "th"; }
                    else if (_zeile != null)
                    {
                        _zeile.Add(new Tabellenzelle(Entnehmen(), _zelleKopf ?? false));
                        _zelleKopf = null;
                    }
                    return;
                case "img":
                    // The preceding text is flushed first so the image sits between blocks; an
                    // empty src adds no block.
                    Absatz();
                    var quelle = Attr(attribute, "src");
                    if (!string.IsNullOrEmpty(quelle)) Bloecke.Add(new Hilfebild(quelle, Attr(attribute, "alt")));
                    return;
            }
        }

        public void Abschliessen() => Absatz();
    }
}
