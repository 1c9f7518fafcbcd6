/*
 * Backs the project list page. LadenAsync fills the customer and project lists, and picking a row
 * loads the full Projekt through OnAuswahlChanged. Neu prepares an unsaved project, which
 * SpeichernAsync stores before reloading the lists and reselecting it. The three invoice commands
 * share BelegAsync, which needs a saved project, runs a dialog and hands its result to a new
 * editor page. Both rights flags come from the user's role once, at construction.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ERechnung.Core.Model;
using System.Collections.ObjectModel;
using System.Windows;
namespace ERechnung.App.ViewModels;

public partial class ProjekteViewModel : ObservableObject, ISeite
{
    private readonly HauptViewModel _haupt;
    public ProjekteViewModel(HauptViewModel haupt) { _haupt = haupt; DarfAendern = ERechnung.Core.Sicherheit.Rechte.Darf(_haupt.Daten.Benutzer.Rolle, ERechnung.Core.Sicherheit.Recht.Stammdaten); DarfBelege=ERechnung.Core.Sicherheit.Rechte.Darf(_haupt.Daten.Benutzer.Rolle, ERechnung.Core.Sicherheit.Recht.BelegeBearbeiten);_status = ""; }
    private Anwendung.IDatenzugriff Daten => _haupt.Daten;

    public ObservableCollection<Anwendung.Projektzeile> Liste { get; } = new();
    public ObservableCollection<Kunde> Kunden { get; } = new();

    [ObservableProperty] private Anwendung.Projektzeile? _auswahl;
    [ObservableProperty] private Projekt? _projekt;
    [ObservableProperty] private string _status;
    public bool DarfAendern { get; }
    public bool DarfBelege { get; }

    partial void OnAuswahlChanged(Anwendung.Projektzeile? value)
    {
        // A null selection leaves Projekt alone, so Neu can clear the row without losing the
        // unsaved project it assigns next.
        if (value == null) return;
        _ = Infrastruktur.Meldung.SicherAsync(async () => { Projekt = await Daten.LadeAsync<Projekt>(value.Id); });
    }

    public async Task LadenAsync()
    {
        // Falls back to Projekt's id so that a just-saved project with no selected row is picked
        // again; with no match, the first row is taken.
        var id = Auswahl?.Id ?? Projekt?.Id;
        Kunden.Clear(); foreach (var k in (await Daten.ListeAsync<Kunde>()).OrderBy(k => k.Anzeigename)) Kunden.Add(k);
        Liste.Clear(); foreach (var p in await Daten.ProjekteAsync()) Liste.Add(p);
        Auswahl = Liste.FirstOrDefault(p => p.Id == id) ?? Liste.FirstOrDefault();
        if (Auswahl == null) Projekt = null;
    }

    [RelayCommand] private void Neu()
    {
        int jahr = DateTime.Today.Year;
        // Only numbers of the current year count. P-{jahr}-007 and P-{jahr}-012 give 13, formatted
        // P-{jahr}-013, and no match gives 001.
        int lfd = Liste.Select(p => System.Text.RegularExpressions.Regex.Match(p.Nummer, $@"^P-{jahr}-(\d+)$"))
                       .Where(m => m.Success).Select(m => int.Parse(m.Groups[1].Value)).DefaultIfEmpty(0).Max() + 1;
        Auswahl = null;
        Projekt = new Projekt { Nummer = $"P-{jahr}-{lfd:000}", KundeId = Kunden.FirstOrDefault()?.Id ?? 0 };
        Status = "Neuer Auftrag – bitte ausfüllen und speichern.";
    }

    [RelayCommand] private async Task SpeichernAsync()
    {
        if (Projekt == null) return;
        var p = Projekt;
        // Assigning Auswahl loads the project again through OnAuswahlChanged. The status changes
        // only when SicherAsync reports success.
        if (await Infrastruktur.Meldung.SicherAsync(async () => { p = await Daten.SpeichernAsync(p); Projekt = p; await LadenAsync();
            Auswahl = Liste.FirstOrDefault(x => x.Id == p.Id); }))
            Status = $"Gespeichert ({DateTime.Now:HH:mm:ss}).";
    }

    private async Task BelegAsync(Belegart art)
    {
        // An Id of 0 or below means the project is not yet stored, so no invoice may refer to it.
        if (Projekt == null || Projekt.Id <= 0) { Infrastruktur.Meldung.Info("Bitte zuerst den Auftrag speichern."); return; }
        var fenster = new Fenster.ProjektBelegFenster(Daten, art, Projekt.KundeId, Projekt.Id) { Owner = System.Windows.Application.Current.MainWindow };
        if (fenster.ShowDialog() == true && fenster.Ergebnis != null)
            await _haupt.OeffnenAsync(new BelegEditorViewModel(_haupt, fenster.Ergebnis));
    }
    [RelayCommand] private Task AbschlagAsync() => BelegAsync(Belegart.Abschlagsrechnung);
    [RelayCommand] private Task SchlussAsync() => BelegAsync(Belegart.Schlussrechnung);
    [RelayCommand] private Task TeilschlussAsync() => BelegAsync(Belegart.Teilschlussrechnung);
}
