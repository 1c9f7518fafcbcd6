using ERechnung.Core.Model;

namespace ERechnung.Core.Layout;

/// <summary>
/// Ein Element der Vorlage – eindeutig durch die <see cref="Id"/> (Name mehrfach verwendbar, etwa für
/// einzeln angelegte Firmenfeld-Blöcke). Die Art bestimmt <see cref="Typ"/>; Aussehen und Position
/// ergeben sich aus den übrigen Angaben.
/// </summary>
public sealed class Layoutelement
    {
    /// <summary>Unter welcher Bedingung das Element gedruckt wird (siehe <see cref="Gilt"/>).</summary>
    public Bedingung Bedingung { get; set; }
    /// <summary>Bei <c>true</c> darf das Element nur gedruckt werden, wenn die Kopfgrafik auf dieser Seite aktiv ist (für Elemente, die mit der Grafik wegfallen).</summary>
    public bool NurMitBriefkopf { get; set; }

    /// <summary>Die eindeutige Kennung des Elements innerhalb einer Vorlage.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Angezeigter Name im Editor; mehrere Elemente desselben Typs dürfen dieselben Namen tragen.</summary>
    public string Name { get; set; }

    /// <summary>Art des Elements.</summary>
    public Elementtyp Typ { get; set; }

    /// <summary>Auf welchen Seiten das Element zu sehen ist (überhaupt, nur auf der ersten oder nur ab Seite 2).</summary>
    public Seitenwahl Seiten { get; set; }

    /// <summary>Position der Ecke links oben in Millimetern vom Rand der Druckseite (rechts und nach unten größer).</summary>
    public double X { get; set; }

    /// <summary>Ecke oben in Millimetern.</summary>
    public double Y { get; set; }

    /// <summary>Breite in mm.</summary>
    public double Breite { get; set; } = 60;

    /// <summary>Höhe in mm.</summary>
    public double Hoehe { get; set; } = 8;

    /// <summary>Vorlagentext mit <c>{Feldname}</c>-Platzhaltern.</summary>
    public string Text { get; set; }

    /// <summary>Schriftname für die Zeichnung.</summary>
    public string Schrift { get; set; }

    /// <summary>Schriftgröße in Punkt.</summary>
    public double Groesse { get; set; } = 9;

    /// <summary>Fett/Kursiv für den gesamten Text.</summary>
    public bool Fett { get; set; }
    public bool Kursiv { get; set; }

    /// <summary>Schriftfarbe als <c>#RRGGBB</c>.</summary>
    public string Farbe { get; set; } = "#000000";

    /// <summary>Füllfarbe als <c>#RRGGBB</c>; <c>null</c> lässt die Fläche frei.</summary>
    public string Fuellung { get; set; }

    /// <summary>Linienstärke in mm.</summary>
    public double Linienstaerke { get; set; } = 0.5;

    /// <summary>Textausrichtung innerhalb der Breite.</summary>
    public Ausrichtung Ausrichtung { get; set; }

    /// <summary>Abbildung eines Bildes (PNG oder JPEG).</summary>
    public byte[] Bild { get; set; }

    /// <summary>Anordnung der Blockinhalte (siehe <see cref="Firmenanordnung"/>); gilt für den Bereich mit den Firmenfeldern.</summary>
    public Firmenanordnung Anordnung { get; set; }

    // Kopie mit neuer Id und eigener Liste der Firmenfelder.
    public Layoutelement Kopie()
        {
        var k = (Layoutelement)MemberwiseClone();
        k.Id = Guid.NewGuid();
        k.Firmenfelder = [.. Firmenfelder];
        return k;
        }

    /// <summary>Ein neues Element mit Firmenfeldern, auf allen Seiten und nur mit Briefkopf gedruckt.</summary>
    public static Layoutelement NeuesFirmenfeld(string name, double x, double y, double breite, double hoehe,
        Firmenanordnung anordnung, params Firmenfeld[] felder) => new()
        {
            Typ = Elementtyp.Firmenangaben, Name = name, X = x, Y = y, Breite = breite, Hoehe = hoehe,
            Anordnung = anordnung, Firmenfelder = [.. felder],
            Groesse = anordnung == Firmenanordnung.Spalten ? 7.5 : 7,
            Seiten = Seitenwahl.AlleSeiten,
            NurMitBriefkopf = true
        };

    /// <summary>Ob das Element auf einer Seite gedruckt wird (<c>ersteSeite</c> gibt an, ob es Seite 1 ist).</summary>
    public bool AufSeite(bool ersteSeite) => Seiten == Seitenwahl.AlleSeiten || (Seiten == Seitenwahl.ErsteSeite) == ersteSeite;

    /// <summary>
    /// Ob das Element zum Beleg passt und gedruckt wird, je nach <see cref="Bedingung"/>.
    /// </summary>
    public bool Gilt(ERechnung.Core.Model.Beleg beleg, ERechnung.Core.Model.Firma firma) => Bedingung switch
        {
        Bedingung.NurRechnungen => beleg.IstRechnungsbeleg,
        Bedingung.NurAngebote => beleg.Art == ERechnung.Core.Model.Belegart.Angebot,
        Bedingung.NurMahnungen => beleg.Art == ERechnung.Core.Model.Belegart.Mahnung,
        Bedingung.NurLieferscheine => beleg.Art == ERechnung.Core.Model.Belegart.Lieferschein,
        Bedingung.BeiSkonto => beleg.SkontoProzent is > 0m,
        Bedingung.BeiReverseCharge => beleg.Positionen.Any(p => p.SteuerKategorie == Core.Model.Steuerkategorie.AE),
        Bedingung.BeiKleinunternehmer => firma.Kleinunternehmer,
        Bedingung.BeiOeffentlichemAuftraggeber => !string.IsNullOrWhiteSpace(beleg.EmpfaengerLeitwegId),
        _ => true
        };

    // Der Inhalt des Felds Firmenangaben – die Felder werden in dieser Reihenfolge angegeben.
    public List<Firmenfeld> Firmenfelder { get; set; } = new();
    }
