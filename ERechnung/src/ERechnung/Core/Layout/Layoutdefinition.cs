/*
 * Holds every adjustable setting of a document layout in millimetres on an A4 sheet (210 × 297
 * mm), starting from built-in defaults, and offers presets for DIN 5008 Form A and B business
 * letters that switch off the standard header and footer and add free elements instead. Layouts
 * are stored as JSON, and the same JSON round trip produces the deep copy used for editing. Pruefe
 * checks a layout and returns a list of warnings and errors, with extra mandatory-content checks
 * for invoices. EffektiveRaender turns the margins and any blocking areas (Sperrflaeche elements)
 * into the top and bottom limits for body text, for both the preview and the PDF.
 */
using System.Text.Json.Serialization;
using ERechnung.Core.Berechnung;

namespace ERechnung.Core.Layout;

using System.Text.Json;

/// <summary>
/// Das vollständig anpassbare Layout eines Belegs: Seitenränder, Anschriftfeld, Infoblock,
/// Tabellenspalten und freie Layoutelemente.
/// </summary>
public sealed class Layoutdefinition
{
    // ------------------------------------------------------------------
    // Allgemeines
    // ------------------------------------------------------------------

    public string Schrift { get; set; } = "Arial";
    public double Schriftgroesse { get; set; } = 9.5;

    /// <summary>
    /// RandOben is where text starts on pages after the first; the first page uses
    /// InhaltErsteSeiteY instead, as EffektiveRaender shows.
    /// </summary>
    public double RandOben { get; set; } = 27;
    public double RandUnten { get; set; } = 32;
    public double RandLinks { get; set; } = 25;
    public double RandRechts { get; set; } = 20;

    /// <summary>Beginn des Rechnungstexts auf der 1. Seite (mm)</summary>
    public double InhaltErsteSeiteY { get; set; } = 98.5;

    // ------------------------------------------------------------------
    // Anschriftfeld
    // ------------------------------------------------------------------

    public bool AnschriftfeldAnzeigen { get; set; } = true;
    public bool AbsenderzeileAnzeigen { get; set; } = true;
    public double AnschriftX { get; set; } = 20;
    public double AnschriftY { get; set; } = 45;
    public double AnschriftBreite { get; set; } = 85;
    public double AnschriftHoehe { get; set; } = 45;

    // ------------------------------------------------------------------
    // Infoblock
    // ------------------------------------------------------------------

    public bool InfoblockAnzeigen { get; set; } = true;
    public double InfoX { get; set; } = 125;
    public double InfoY { get; set; } = 50;
    public double InfoBreite { get; set; } = 65;
    public double InfoHoehe { get; set; } = 45;
    /// <summary>
    /// Each new instance gets its own list from StandardInfozeilen, so editing one layout's lines
    /// never affects another.
    /// </summary>
    public List<Infozeile> Infozeilen { get; set; } = StandardInfozeilen();

    /// <summary>
    /// Builds a fresh list on every call: the first eight fields are left at their default
    /// visibility and the last eight are hidden.
    /// </summary>
    public static List<Infozeile> StandardInfozeilen() =>
    [
        new() { Feld = Infofeld.Belegnummer },
        new() { Feld = Infofeld.Datum },
        new() { Feld = Infofeld.Kundennummer },
        new() { Feld = Infofeld.Leistung },
        new() { Feld = Infofeld.Bestellnummer },
        new() { Feld = Infofeld.KundeUStIdNr },
        new() { Feld = Infofeld.LeitwegId },
        new() { Feld = Infofeld.GueltigBis },
        new() { Feld = Infofeld.Auftragsnummer, Sichtbar = false },
        new() { Feld = Infofeld.Lieferscheinnummer, Sichtbar = false },
        new() { Feld = Infofeld.Faelligkeit, Sichtbar = false },
        new() { Feld = Infofeld.Ansprechpartner, Sichtbar = false },
        new() { Feld = Infofeld.EigeneUStIdNr, Sichtbar = false },
        new() { Feld = Infofeld.EigeneSteuernummer, Sichtbar = false },
        new() { Feld = Infofeld.Bankverbindung, Sichtbar = false },
        new() { Feld = Infofeld.KundeSteuernummer, Sichtbar = false }
    ];

    /// <summary>
    /// The DIN presets turn both of these off. Pruefe then requires seller data from free elements,
    /// and the name and address check also needs StandardKopf off.
    /// </summary>
    public bool StandardKopf { get; set; } = true;
    public bool StandardFuss { get; set; } = true;
    public bool UebertragAnzeigen { get; set; } = true;

    public bool QrCodeImInhalt { get; set; } = true;
    public string QrCodeText { get; set; } = "Bezahlen Sie mit dem QR-Code:";
    /// <summary>Hintergrund-PDF-Bytes des Briefpapiers (optional)</summary>
    public byte[]? HintergrundPdf { get; set; }
    /// <summary>
    /// Pruefe counts this or HintergrundPdf as letterhead. With either set, missing seller data is
    /// only a warning instead of an error.
    /// </summary>
    public byte[]? HintergrundBild { get; set; }

    // ------------------------------------------------------------------
    // Tabelle
    // ------------------------------------------------------------------

    public List<Tabellenspalte> Spalten { get; set; } = StandardSpalten();

    /// <summary>
    /// Builds a fresh list on every call. Artikelnummer starts hidden, and Bezeichnung gets no
    /// width here; Pruefe leaves it out of the width sum and expects it to take the remaining
    /// space.
    /// </summary>
    public static List<Tabellenspalte> StandardSpalten() =>
    [
        new() { Schluessel = "Pos", Titel = "Pos.", Breite = 9 },
        new() { Schluessel = "Artikelnummer", Titel = "Art.-Nr.", Breite = 20, Sichtbar = false },
        new() { Schluessel = "Bezeichnung", Titel = "Bezeichnung" },
        new() { Schluessel = "Menge", Titel = "Menge", Breite = 15 },
        new() { Schluessel = "Einheit", Titel = "Einheit", Breite = 14 },
        new() { Schluessel = "Einzelpreis", Titel = "Einzelpreis", Breite = 22 },
        new() { Schluessel = "Rabatt", Titel = "Rabatt", Breite = 16 },
        new() { Schluessel = "USt", Titel = "USt", Breite = 12 },
        new() { Schluessel = "Gesamt", Titel = "Gesamt", Breite = 23 }
    ];

    /// <summary>
    /// Falls back to the default column when the saved list lacks the key, e.g. an older layout
    /// without "Rabatt" gets width 16. A key that is also missing from the defaults makes First
    /// throw.
    /// </summary>
    public Tabellenspalte Spalte(string schluessel) =>
        Spalten.FirstOrDefault(s => s.Schluessel == schluessel)
        ?? StandardSpalten().First(s => s.Schluessel == schluessel);

    public int HintergrundSeiteErste { get; set; } = 1;
    public int HintergrundSeiteFolge { get; set; } = 1;
    public bool HintergrundNurMitBriefkopf { get; set; } = true;

    // ------------------------------------------------------------------
    // Freie Layoutelemente
    // ------------------------------------------------------------------

    public List<Layoutelement> Elemente { get; set; } = [];

    // ------------------------------------------------------------------
    // Vorlagen für die Sonderformate (Geschäftsbrief DIN B/DIN A)
    // ------------------------------------------------------------------

    /// <summary>Geschäftsbrief nach DIN 5008 Form B: Firmenkopf statt Standardkopf/-fuß,
    /// optional Falzmarken bei 105/210 mm und Lochmarke bei 148,5 mm</summary>
    public static Layoutdefinition DinFormB(bool fenster = false)
    {
        // Form B puts the logo at 10 mm from the top and keeps the default address and info
        // positions. Fold marks are added only when a window envelope is wanted.
        Layoutdefinition Def = new() { StandardKopf = false, StandardFuss = false };
        Def.Elemente.AddRange(Firmenkopf(10));
        if (fenster) Def.Elemente.AddRange(Marken(105, 210));
        return Def;
    }

    /// <summary>Geschäftsbrief nach DIN 5008 Form A: Anschriftfeld und Infoblock weiter oben,
    /// optional Falzmarken bei 87/192 mm und Lochmarke bei 148,5 mm</summary>
    public static Layoutdefinition DinFormA(bool fenster = false)
    {
        // Form A moves the address field up to 27 mm, the info block to 32 mm and the first-page
        // text to 80 mm, and places the logo at 5 mm.
        Layoutdefinition Def = new()
        {
            AnschriftY = 27,
            InfoY = 32,
            InhaltErsteSeiteY = 80,
            RandOben = 20,
            StandardKopf = false,
            StandardFuss = false
        };
        Def.Elemente.AddRange(Firmenkopf(5));
        if (fenster) Def.Elemente.AddRange(Marken(87, 192));
        return Def;
    }

    /// <summary>
    /// Logo at the top right at the given height, a grey rule at 268 mm and the company details in
    /// columns below it. All three appear on every page, but only when letterhead is printed.
    /// </summary>
    public static IEnumerable<Layoutelement> Firmenkopf(double logoY) =>
    [
        new Layoutelement
        {
            Typ = Elementtyp.Firmenlogo, Name = "Firmenlogo",
            X = 140, Y = logoY, Breite = 50, Hoehe = 15, Ausrichtung = Ausrichtung.Rechts,
            Seiten = Seitenwahl.AlleSeiten, NurMitBriefkopf = true
        },
        new Layoutelement
        {
            Typ = Elementtyp.Linie, Name = "Linie Fußzeile",
            X = 25, Y = 268, Breite = 165, Hoehe = 0, Linienstaerke = 0.5,
            Seiten = Seitenwahl.AlleSeiten, NurMitBriefkopf = true, Farbe = "#808080"
        },
        Layoutelement.NeuesFirmenfeld("Firmenangaben Fußzeile", 25, 269.5, 165, 18, Firmenanordnung.Spalten,
            Firmenfeld.Name, Firmenfeld.Namenszusatz, Firmenfeld.Anschrift, Firmenfeld.Telefon,
            Firmenfeld.Email, Firmenfeld.Webseite, Firmenfeld.Bankverbindung, Firmenfeld.Steuernummer,
            Firmenfeld.UStIdNr, Firmenfeld.Geschaeftsfuehrer, Firmenfeld.Handelsregister, Firmenfeld.HaftendePersonen)
    ];

    /// <summary>
    /// Three short grey lines at X 4 mm: fold marks 5 mm long at the given heights, and an 8 mm
    /// punch mark at mid-sheet (148.5 mm).
    /// </summary>
    public static IEnumerable<Layoutelement> Marken(double falz1, double falz2) =>
        new (double Y, string Name)[] { (falz1, "Falzmarke"), (148.5, "Lochmarke"), (falz2, "Falzmarke") }
        .Select(m => new Layoutelement
        {
            Name = m.Name, Typ = Elementtyp.Linie, X = 4, Y = m.Y,
            Breite = m.Name == "Lochmarke" ? 8 : 5, Hoehe = 0, Linienstaerke = 0.3,
            Seiten = Seitenwahl.AlleSeiten, NurMitBriefkopf = true, Farbe = "#808080"
        });

    // ------------------------------------------------------------------
    // Serialisierung
    // ------------------------------------------------------------------

    private static readonly JsonSerializerOptions Optionen = new()
    {
        WriteIndented = false,
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Enums are written as names and null properties are left out, so a layout without background
    /// bytes has no background keys. Byte arrays are written as Base64 text.
    /// </summary>
    public string AlsJson() => JsonSerializer.Serialize(this, Optionen);

    /// <summary>
    /// Empty or whitespace text, or JSON that reads as null, gives a default layout. Properties
    /// missing from the JSON keep their initializer defaults.
    /// </summary>
    public static Layoutdefinition AusJson(string json) =>
        !string.IsNullOrWhiteSpace(json) ? JsonSerializer.Deserialize<Layoutdefinition>(json, Optionen) ?? new Layoutdefinition()
        : new Layoutdefinition();

    /// <summary>tiefe Kopie (Arbeitskopie für den Layouteditor)</summary>
    public Layoutdefinition Kopie() => AusJson(AlsJson());

    // ------------------------------------------------------------------
    // Prüfung des Layouts
    // ------------------------------------------------------------------

    public IReadOnlyList<Pruefmeldung> Pruefe(bool fuerRechnungen)
    {
        // Every check adds to this list; the only early return is the one that skips the invoice
        // checks.
        List<Pruefmeldung> Liste = [];
        if (RandLinks < 10 || RandRechts < 10) Liste.Add(new(Schwere.Warnung,
            "Seitenränder unter 10 mm werden von vielen Druckern abgeschnitten."));
        // With the defaults, 25 + 20 = 45 mm, so an error appears only once the two side margins
        // together take more than 120 mm of the 210 mm width.
        if (RandLinks + RandRechts > 120) Liste.Add(new(Schwere.Fehler,
            "Die Seitenränder lassen zu wenig Platz für die Positionstabelle."));
        if (InhaltErsteSeiteY < RandOben || InhaltErsteSeiteY > 200) Liste.Add(new(Schwere.Fehler,
            "Der Textbeginn der ersten Seite liegt außerhalb des Blattes."));
        // Defaults: 210 − 25 − 20 − 30 = 135 mm allowed, and the visible columns sum to
        // 9+15+14+22+16+12+23 = 111 mm. Showing Art.-Nr. (+20) gives 131, which still passes.
        if (Spalten.Where(s => s.Sichtbar && s.Schluessel != "Bezeichnung").Sum(s => s.Breite) > 210 - RandLinks - RandRechts - 30) Liste.Add(new(Schwere.Fehler,
            "Die Tabellenspalten sind zu breit – für die Bezeichnung bleiben weniger als 30 mm."));
        // Joins the text of all text elements so placeholders such as {Firma.Name} can be
        // searched; it is only called for invoices. The edge check below allows 0.5 mm of
        // overhang.
        string Alle() => string.Join(" ", Elemente.Where(e => e.Typ == Elementtyp.Text).Select(e => e.Text));
        // Elemente dürfen nicht über das Blatt (210 × 297 mm) hinausragen
        foreach (Layoutelement E in Elemente.Where(e => e.X < 0 || e.Y < 0
            || e.X + e.Breite > 210.5
            || e.Y + e.Hoehe > 297.5))
            Liste.Add(new(Schwere.Warnung,
                "Element „" + (E.Name ?? E.Typ.ToString()) + "“ ragt über den Blattrand hinaus."));
        // EffektiveRaender only uses blocking areas lying wholly above or below 148.5 mm, so one
        // spanning that line has no effect on text flow. Example: Y 140, height 20 ends at 160 and
        // warns.
        foreach (Layoutelement E in Elemente.Where(e => e.Typ == Elementtyp.Sperrflaeche
            && e.Y < 148.5 && e.Y + e.Hoehe > 148.5))
            Liste.Add(new(Schwere.Warnung,
                "Sperrfläche „" + (E.Name ?? "Sperrfläche") + "“ liegt mitten im Textbereich – der Text "
                + "bricht nur an Sperrflächen am oberen bzw. unteren Rand um."));

        // Layout checks end here for other documents; the rest applies the invoice content rules.
        if (!fuerRechnungen) return Liste;
        string Alles = Alle();
        // Either background form counts, and it changes how severe the seller-data findings below
        // are.
        bool HatHintergrund = HintergrundPdf is not null || HintergrundBild is not null;

        if (!AnschriftfeldAnzeigen) Liste.Add(new(Schwere.Fehler,
            "Rechnungen benötigen das Anschriftfeld (Name und Anschrift des Leistungsempfängers, § 14 Abs. 4 Nr. 1 UStG)."));
        if (!InfoblockAnzeigen) Liste.Add(new(Schwere.Fehler,
            "Rechnungen benötigen den Infoblock mit Rechnungsnummer, Datum und Leistungsdatum (§ 14 Abs. 4 Nr. 3, 4, 6 UStG)."));
        else
        {
            // die Pflichtangaben dürfen nicht ausgeblendet sein
            foreach ((Infofeld Feld, string Name) in new[]
            {
                (Infofeld.Belegnummer, "Rechnungsnummer"), (Infofeld.Datum, "Rechnungsdatum"),
                (Infofeld.Leistung, "Leistungsdatum/-zeitraum")
            })
            {
                // At least one visible line with the field is enough, even if a duplicate of it is
                // hidden.
                if (!Infozeilen.Any(z => z.Feld == Feld && z.Sichtbar)) Liste.Add(new(Schwere.Fehler,
                    "Im Infoblock fehlt die Angabe „" + Name + "“ (Pflichtangabe nach § 14 Abs. 4 UStG)."));
            }
        }
        // With the standard footer on, the seller-data checks below are skipped entirely.
        if (!StandardFuss)
        {
            // Gathers the company fields chosen in all company-detail elements into one set,
            // regardless of which pages the elements appear on.
            HashSet<Firmenfeld> FirmenElemente = Elemente.Where(e => e.Typ == Elementtyp.Firmenangaben)
                .SelectMany(e => e.Firmenfelder).ToHashSet();
            // die Steuerdaten stehen auf deutschen Rechnungen üblicherweise im Infoblock
            // („Unsere Steuernummer“/„Unsere USt-IdNr.“) – genauso akzeptiert
            bool SteuerdatenAngegeben = Alles.Contains("{Firma.Steuernummer}") || Alles.Contains("{Firma.UStIdNr}")
                || FirmenElemente.Contains(Firmenfeld.Steuernummer) || FirmenElemente.Contains(Firmenfeld.UStIdNr)
                || (InfoblockAnzeigen && Infozeilen.Any(z => z.Sichtbar && z.Feld is Infofeld.EigeneSteuernummer or Infofeld.EigeneUStIdNr));
            // Because && binds tighter than ||, this is satisfied either by the name placeholder
            // plus a street or address placeholder, or by a company element containing both Name
            // and Anschrift.
            bool NameUndAnschrift = Alles.Contains("{Firma.Name}") && (Alles.Contains("{Firma.Strasse}") || Alles.Contains("{Firma.Anschrift}"))
                || FirmenElemente.Contains(Firmenfeld.Name) && FirmenElemente.Contains(Firmenfeld.Anschrift);
            // With a background, the data may be printed on the letterhead itself, so a missing
            // field is downgraded to a warning.
            Schwere Unterlegt = HatHintergrund ? Schwere.Warnung : Schwere.Fehler;
            if (!SteuerdatenAngegeben)
                Liste.Add(new(Unterlegt, HatHintergrund
                        ? "Ihre eigene Steuernummer bzw. USt-IdNr. ist nicht als Feld enthalten – sie muss dann im Briefpapier (Hintergrund) stehen (§ 14 Abs. 4 Nr. 2 UStG)."
                        : "Ihre eigene Steuernummer oder USt-IdNr. fehlt auf der Rechnung – bitte im Firmenfeld oder im Infoblock („Unsere Steuernummer“/„Unsere USt-IdNr.“) anhaken (§ 14 Abs. 4 Nr. 2 UStG)."));
            // Checked only when the standard header is also off.
            if (!NameUndAnschrift && !StandardKopf)
                Liste.Add(new(Unterlegt, HatHintergrund
                        ? "Name und Anschrift der Firma sind nicht als Datenfeld enthalten – sie müssen im Briefpapier stehen."
                        : "Name und Anschrift des Rechnungsstellers fehlen ({Firma.Name}, {Firma.Anschrift}) – § 14 Abs. 4 Nr. 1 UStG."));
        }
        return Liste;
    }

    // ------------------------------------------------------------------
    // Berechnete, von der Vorschau und dem PDF geteilte Layoutwerte
    // ------------------------------------------------------------------

    /// <summary>Effektive Ränder einer Seite: Randprofil, erweitert um Sperrflächen, die ganz in der
    /// oberen bzw. unteren Blatthälfte liegen.</summary>
    public (double Oben, double Unten) EffektiveRaender(bool ersteSeite)
    {
        // Oben is measured from the top edge and Unten from the bottom edge; blocking areas can
        // only widen them, never shrink them.
        double Oben = ersteSeite ? InhaltErsteSeiteY : RandOben, Unten = RandUnten;
        foreach (Layoutelement E in Elemente.Where(e => e.Typ == Elementtyp.Sperrflaeche && e.AufSeite(ersteSeite)))
        {
            // Example: an area at Y 10 with height 30 ends at 40, raising Oben to at least 42 (so
            // no change against 98.5 on the first page). An area at Y 260 makes Unten max(32, 297
            // − 260 + 2) = 39. Areas spanning 148.5 are ignored.
            if (E.Y + E.Hoehe <= 148.5) Oben = Math.Max(Oben, E.Y + E.Hoehe + 2);
            else if (E.Y >= 148.5) Unten = Math.Max(Unten, 297 - E.Y + 2);
        }
        return (Oben, Unten);
    }
}
