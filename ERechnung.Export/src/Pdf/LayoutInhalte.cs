/*
 * Turns layout settings and company and document data into plain display strings, with no MigraDoc
 * types involved. Firmengruppen picks the requested company fields, drops blank ones and returns
 * up to five non-empty line groups. Firmentext flattens those groups, and Spaltenbreiten estimates
 * column widths from their character counts. Infozeilen resolves the visible info rows of a
 * document into label–value pairs. Labels come from the row, or else from Standardbezeichnung for
 * that document.
 */
using System.Globalization;
using System.Linq;
using ERechnung.Core.Belege;
using ERechnung.Core.Berechnung;
using ERechnung.Core.Layout;
using ERechnung.Core.Model;
using ERechnung.Core.Texte;

namespace ERechnung.Export.Pdf;

/// <summary>
/// Wandelt die Bausteine des Layouts in druckfertige Texte um: Bezeichnungen der Feldtypen, die Firmenangaben in
/// Gruppen, die Belegfelder — sämtlich unabhängig von MigraDoc, also gezielt testbar.
/// </summary>
public static class Layoutinhalte
{
    /// <summary>
    /// Fixed German culture so that every dd.MM.yyyy date here comes out the same whatever the
    /// thread culture is.
    /// </summary>
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>Bezeichnung eines auswählbaren Firmenfelds.</summary>
    public static string Text(Firmenfeld f) => f switch
    {
        Firmenfeld.Name => "Firmenname",
        Firmenfeld.Namenszusatz => "Namenszusatz",
        Firmenfeld.Anschrift => "Anschrift",
        Firmenfeld.Telefon => "Telefon",
        Firmenfeld.Email => "E-Mail",
        Firmenfeld.Webseite => "Webseite",
        Firmenfeld.Bankverbindung => "Bankverbindung (Zahlungskonto des Belegs)",
        Firmenfeld.AlleBankkonten => "Alle Bankkonten",
        Firmenfeld.Steuernummer => "Steuernummer",
        Firmenfeld.UStIdNr => "USt-IdNr.",
        Firmenfeld.Geschaeftsfuehrer => "Geschäftsführung",
        Firmenfeld.Handelsregister => "Handelsregister",
        Firmenfeld.HaftendePersonen => "Haftende Personen / Komplementär",
        _ => f.ToString(),
    };

    /// <summary>
    /// Die gewählten Firmenfelder, unbefüllte weggelassen, in der gewählten Anordnung.
    /// Als Liste der Zeilen je Gruppe.
    /// </summary>
    public static List<List<string>> Firmengruppen(Firma f, IReadOnlyCollection<Firmenfeld> felder)
    {
        // Only checks membership. The order of felder has no effect, because the sequence below
        // fixes the line order.
        bool Hat(Firmenfeld x) => felder.Contains(x);

        // First group holds the name, the name suffix and the address lines.
        var gruppen = new List<string>();
        if (Hat(Firmenfeld.Name)) Bz(gruppen, f.Name);
        if (Hat(Firmenfeld.Namenszusatz)) Bz(gruppen, f.Namenszusatz);
        if (Hat(Firmenfeld.Anschrift))
        {
            Bz(gruppen, f.Strasse);
            // The country prefix is left out for an empty Land or "DE". For example, Land "AT",
            // Plz "1010" and Ort "Wien" give "AT-1010 Wien". Trim removes the stray space, so an
            // empty German address yields "" and Bz skips it.
            Bz(gruppen, ((string.IsNullOrEmpty(f.Land) || f.Land == "DE" ? "" : f.Land + "-") + f.Plz + " " + f.Ort).Trim());
        }

        var kontakt = new List<string>();
        // The prefix is added only to a non-blank number; otherwise null is passed so Bz drops the
        // line.
        if (Hat(Firmenfeld.Telefon)) Bz(kontakt, string.IsNullOrWhiteSpace(f.Telefon) ? null : "Tel. " + f.Telefon);
        if (Hat(Firmenfeld.Email)) Bz(kontakt, f.Email);
        if (Hat(Firmenfeld.Webseite)) Bz(kontakt, f.Webseite);

        var konten = new List<string>();
        // With at least one stored account, active accounts are listed, and OrderByDescending on
        // the bool puts the standard account first. If accounts exist but none is active, this
        // group stays empty. With no stored accounts, the else branch falls back to the single
        // bank fields on Firma.
        if (Hat(Firmenfeld.AlleBankkonten) && f.Bankkonten.Count > 0)
        {
            foreach (var k in f.Bankkonten.Where(k => k.Aktiv).OrderByDescending(k => k.Standard))
                Bz(konten, (string.IsNullOrWhiteSpace(k.Bankname) ? "" : k.Bankname + " · ") + "IBAN " + IbanLesbar(k.Iban)
                           + (string.IsNullOrWhiteSpace(k.Bic) ? "" : " · BIC " + k.Bic));
        }
        else if (Hat(Firmenfeld.Bankverbindung) || Hat(Firmenfeld.AlleBankkonten))
        {
            Bz(konten, f.Bankname);
            Bz(konten, string.IsNullOrWhiteSpace(f.Iban) ? null : "IBAN " + IbanLesbar(f.Iban));
            Bz(konten, string.IsNullOrWhiteSpace(f.Bic) ? null : "BIC " + f.Bic);
        }

        var steuer = new List<string>();
        if (Hat(Firmenfeld.Steuernummer)) Bz(steuer, string.IsNullOrWhiteSpace(f.Steuernummer) ? null : "St.-Nr. " + f.Steuernummer);
        if (Hat(Firmenfeld.UStIdNr)) Bz(steuer, string.IsNullOrWhiteSpace(f.UStIdNr) ? null : "USt-IdNr. " + f.UStIdNr);

        var haftung = new List<string>();
        if (Hat(Firmenfeld.Geschaeftsfuehrer)) Bz(haftung, string.IsNullOrWhiteSpace(f.Geschaeftsfuehrer) ? null : "Geschäftsführung: " + f.Geschaeftsfuehrer);
        if (Hat(Firmenfeld.Handelsregister)) Bz(haftung, f.Handelsregister);
        if (Hat(Firmenfeld.HaftendePersonen)) Bz(haftung, f.HaftendePersonen);

        // Groups keep this fixed order, and empty groups are removed, so every returned group has
        // at least one line. The list itself may be empty.
        return new[] { gruppen, kontakt, konten, steuer, haftung }
            .Where(g => g.Count > 0)
            .ToList();
    }

    /// <summary>
    /// Null, empty and whitespace-only values are ignored. Any other value is stored trimmed.
    /// </summary>
    internal static void Bz(List<string> l, string? s)
    {
        if (!string.IsNullOrWhiteSpace(s)) l.Add(s.Trim());
    }

    /// <summary>
    /// Spaltenbreiten aus dem Inhalt: erforderliche Breite je Spalte, bei knapper Summe proportional gekürzt, die
    /// übrige Breite nach Bedarf der Spalte verteilt.
    /// </summary>
    public static double[] Spaltenbreiten(IReadOnlyList<List<string>> gruppen, double breiteMm, double pt)
    {
        // Width per character is estimated in mm, so 10 pt gives 2 mm, and each column gets 2.5 mm
        // padding. Max requires each group to have at least one line, which Firmengruppen
        // guarantees.
        var zeichen = pt * 0.2;  // geschätzte Zeichenbreite (mm)
        // Kleinste sinnvolle Spaltenbreite: bei langen Zeilen das längste Wort, sonst die ganze Zeile.
        var minimum = gruppen
            .Select(g => g.Max(z => z.Length > 26 ? z.Split(' ').Max(w => w.Length) : z.Length) * zeichen + 2.5)
            .ToArray();
        // Lines longer than 26 characters may wrap at spaces, so their minimum is the longest
        // word. Shorter lines count in full.
        var rest = breiteMm - minimum.Sum();
        // When the minima don't fit, they are scaled to fill breiteMm exactly. For example, minima
        // 40 and 60 in 80 mm become 32 and 48.
        if (rest <= 0) return minimum.Select(m => m * breiteMm / minimum.Sum()).ToArray();

        // Die übrige Breite geht nach dem Mehrbedarf bis zur vollen Zeilenlänge an die Spalten; ohne Mehrbedarf
        // gleichmäßig.
        var extra = gruppen.Zip(minimum, (g, m) => Math.Max(0, g.Max(z => z.Length) * zeichen + 2.5 - m)).ToArray();
        var summeExtra = extra.Sum();
        // Leftover width is shared by each column's need up to its full line width. For example,
        // 100 mm with minima 20 and 30 leaves 50. Extras of 10 and 0 then give widths 70 and 30.
        // With no extra need, the leftover is split evenly, and no groups give an empty array.
        return minimum.Select((m, i) => m + (summeExtra > 0 ? rest * extra[i] / summeExtra : rest / minimum.Length)).ToArray();
    }

    /// <summary>IBAN in Viererblöcken gruppiert, die letzte Gruppe kürzer.</summary>
    public static string IbanLesbar(string iban)
    {
        // Spaces are removed and letters upper-cased before grouping. (Length + 3) / 4 rounds up
        // the block count: 22 characters give six blocks, the last of two characters, and an empty
        // string gives "".
        var s = iban.Replace(" ", "").ToUpperInvariant();
        return string.Join(" ", Enumerable.Range(0, (s.Length + 3) / 4)
            .Select(i => s.Substring(i * 4, Math.Min(4, s.Length - i * 4))));
    }

    /// <summary>
    /// Firmentext des Blocks als Fließtext; bei der Anordnung „In einer Zeile" mit „ · " getrennt, sonst zeilenweise.
    /// </summary>
    public static string Firmentext(Firma f, Layoutelement e)
    {
        // Group boundaries are lost here, because all lines are joined with the same separator.
        var gruppen = Firmengruppen(f, e.Firmenfelder);
        return e.Anordnung == Firmenanordnung.Einzeilig
            ? string.Join(" · ", gruppen.SelectMany(g => g))
            : string.Join("\n", gruppen.SelectMany(g => g));
    }

    /// <summary>Standardbezeichnung einer Belegzeile, kontextabhängig.</summary>
    public static string Standardbezeichnung(Infofeld feld, Beleg? b) => feld switch
    {
        Infofeld.Belegnummer => b is null ? "Belegnummer" : Belegtexte.Nummernbezeichnung(b.Art),
        Infofeld.Datum => b?.IstRechnungsbeleg == true ? "Rechnungsdatum" : "Datum",
        Infofeld.Kundennummer => "Kundennummer",
        Infofeld.Leistung => b is null ? "Leistungsdatum/-zeitraum" : Leistungszeitraum.Bezeichnung(b),
        Infofeld.Bestellnummer => "Ihre Bestellung",
        Infofeld.Auftragsnummer => "Auftragsnummer",
        Infofeld.Lieferscheinnummer => "Lieferschein",
        Infofeld.Faelligkeit => "Fällig am",
        Infofeld.KundeUStIdNr => "USt-IdNr. Kunde",
        Infofeld.KundeSteuernummer => "Steuernummer Kunde",
        Infofeld.LeitwegId => "Leitweg-ID",
        Infofeld.GueltigBis => "Gültig bis",
        Infofeld.EigeneUStIdNr => "Unsere USt-IdNr.",
        Infofeld.EigeneSteuernummer => "Unsere Steuernummer",
        Infofeld.Bankverbindung => "IBAN",
        Infofeld.Ansprechpartner => "Ihr Ansprechpartner",
        _ => "",
    };

    /// <summary>Bezeichnung je Feldtyp.</summary>
    public static string Text(Infofeld feld) => feld switch
    {
        Infofeld.Belegnummer => "Beleg-/Rechnungsnummer",
        Infofeld.Datum => "Beleg-/Rechnungsdatum",
        Infofeld.Leistung => "Leistungsdatum/-zeitraum",
        Infofeld.Frei => "Eigene Zeile",
        _ => Standardbezeichnung(feld, null),
    };

    /// <summary>
    /// Die Infoblockzeilen aufgelöst: nur sichtbare und befüllte Zeilen, je mit Bezeichnung und Wert.
    /// </summary>
    public static List<(string Bezeichnung, string Wert)> Infozeilen(
        Layoutdefinition l, Beleg b, Firma f, Belegsummen? s, Textkontext? t)
    {
        // Row order follows the layout's Infozeilen, and only visible rows are considered.
        var zeilen = new List<(string, string)>();
        // Records whether a row already showed the recipient's tax number, which decides the
        // fallback row after the loop.
        var steuernummerVertreten = false;
        foreach (var z in l.Infozeilen.Where(z => z.Sichtbar))
        {
            // A null or blank value means the row is skipped. Leistung applies only to invoice
            // documents and falls back to the document date. Faelligkeit prefers the document's
            // own date over the one in the sums. A free row without a text context shows its raw
            // text; with a context, its text is wrapped in [[ ]] and resolved by
            // Platzhalter.Ersetze.
            var wert = z.Feld switch
            {
                Infofeld.Belegnummer => b.Nummer,
                Infofeld.Datum => b.Datum.ToString("dd.MM.yyyy", De),
                Infofeld.Kundennummer => b.KundeKundennummer,
                Infofeld.Leistung => b.IstRechnungsbeleg
                    ? Leistungszeitraum.Text(b)
                      ?? b.Datum.ToString("dd.MM.yyyy", De)
                    : null,
                Infofeld.Bestellnummer => b.Bestellnummer,
                Infofeld.Auftragsnummer => b.Auftragsnummer,
                Infofeld.Lieferscheinnummer => b.Lieferscheinnummer,
                Infofeld.Faelligkeit => (b.IstRechnungsbeleg || b.Art == Belegart.Mahnung)
                                         && (b.Faelligkeit ?? s?.Faelligkeit) is { } fae
                    ? fae.ToString("dd.MM.yyyy", De)
                    : null,
                Infofeld.KundeUStIdNr => b.EmpfaengerUStIdNr,
                Infofeld.KundeSteuernummer => b.EmpfaengerSteuernummer,
                Infofeld.LeitwegId => b.EmpfaengerLeitwegId,
                Infofeld.GueltigBis => b.Art == Belegart.Angebot && b.GueltigBis is { } gb
                    ? gb.ToString("dd.MM.yyyy", De)
                    : null,
                Infofeld.EigeneUStIdNr => f.UStIdNr,
                Infofeld.EigeneSteuernummer => f.Steuernummer,
                Infofeld.Bankverbindung => f.Iban,
                Infofeld.Ansprechpartner => b.EmpfaengerFirma is null ? null : b.EmpfaengerName,
                Infofeld.Frei => t is null ? z.Text : Platzhalter.Ersetze("[[" + z.Text + "]]", t),
                _ => null,
            };
            // Skipping here also hides rows whose custom label is set but whose value is empty.
            if (string.IsNullOrWhiteSpace(wert)) continue;
            // The flag is set only when the row actually has a value. The fallback applies only to
            // Belegart.Rechnung, not to every IstRechnungsbeleg.
            if (z.Feld == Infofeld.KundeSteuernummer) steuernummerVertreten = true;
            // A blank custom label falls back to the default label for this document, for example
            // an invoice-specific number label.
            zeilen.Add((string.IsNullOrWhiteSpace(z.Bezeichnung) ? Standardbezeichnung(z.Feld, b) : z.Bezeichnung, wert.Trim()));
        }

        // Bei Rechnungen die Steuernummer des Empfängers ausweisen, wenn keine eigene Zeile sie bereits zeigt.
        if (b.Art == Belegart.Rechnung && !steuernummerVertreten && !string.IsNullOrWhiteSpace(b.EmpfaengerSteuernummer))
            zeilen.Add(("Ihre Steuernummer", b.EmpfaengerSteuernummer!));

        return zeilen;
    }
}
