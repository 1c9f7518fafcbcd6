/*
 * Wraps an info line for editing, passing visibility and text straight through and showing a
 * default label derived from the field and a sample document when none is set.
 */
using WpfMeldung = System.Windows.MessageBox;
using ERechnung.Core.Layout;
using ERechnung.Core.Model;
using ERechnung.Export.Pdf;
using Wpf.Ui.Controls;

namespace ERechnung.App.Fenster;

public sealed class InfozeileAnzeige
{
    private readonly Beleg _beispiel;
    public InfozeileAnzeige(Infozeile zeile, Beleg beispiel) { _beispiel = beispiel; Zeile = zeile; }
    public Infozeile Zeile { get; }
    public string FeldText => Layoutinhalte.Text(Zeile.Feld);
    public bool Sichtbar { get => Zeile.Sichtbar; set => Zeile.Sichtbar = value; }
    public string? Text { get => Zeile.Text; set => Zeile.Text = value; }
    public string? Bezeichnung
    {
        get => Zeile.Bezeichnung ?? Layoutinhalte.Standardbezeichnung(Zeile.Feld, _beispiel);
        // Blank input or the default label itself is stored as null, so the line keeps following
        // the default.
        set => Zeile.Bezeichnung = string.IsNullOrWhiteSpace(value) || value == Layoutinhalte.Standardbezeichnung(Zeile.Feld, _beispiel) ? null : value.Trim();
    }
}
