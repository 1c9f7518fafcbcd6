using ERechnung.Core.Model;

namespace ERechnung.Core.Layout;

/// <summary>Eine Zeile im Bereich mit den Rechnungsinfos (Belegnummer, Rechnungsdatum ...).</summary>
public sealed class Infozeile
    {
    public Infofeld Feld { get; set; }
    /// <summary>Bezeichnung wie im Elementnamen, etwa „Rechnungsdatum“.</summary>
    public string Bezeichnung { get; set; }
    public string Text { get; set; }
    public bool Sichtbar { get; set; } = true;

    public Infozeile() { }
    }

/// <summary>Spalte der Belegtabelle auf der Vorlage: Schlüssel, Titel und Breite in mm.</summary>
public sealed class Tabellenspalte
    {
    public string Schluessel { get; set; } = "";
    public string Titel { get; set; } = "";
    public double Breite { get; set; }
    public bool Sichtbar { get; set; } = true;
    }
