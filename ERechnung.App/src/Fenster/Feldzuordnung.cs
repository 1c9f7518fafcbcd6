/*
 * Pairs one import field with the column chosen for it. Required fields are shown with a trailing
 * asterisk, and the sample value for the chosen column comes from a delegate that the caller
 * supplies.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using ERechnung.Core.Import;

namespace ERechnung.App.Fenster;

/// <summary>Ein Importfeld mit der gewählten Spalte.</summary>
public partial class Feldzuordnung : ObservableObject
{
    private readonly Func<int?, string> beispielVon;

    public Feldzuordnung(Importfeld feld, Func<int?, string> beispiel)
    {
        beispielVon = beispiel;
        Feld = feld;
    }

    public Importfeld Feld { get; }
    public string Anzeige => Feld.Pflicht ? $"{Feld.Name} *" : Feld.Name;
    public string Beschreibung => Feld.Beschreibung;

    /// <summary>Beispielwert aus der gewählten Spalte.</summary>
    public string Beispiel => beispielVon(Spalte);

    /// <summary>
    /// Changing the column also raises a change notice for Beispiel, so the shown sample follows
    /// the selection. A null column is passed on to the delegate unchanged.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Beispiel))]
    private int? _spalte;
}
