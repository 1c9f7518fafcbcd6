/*
 * Backs the dunning page. It loads the saved dunning settings (levels, base interest rates,
 * interest and flat-fee switches, payment term) into editable collections, then lists the overdue
 * invoices for the chosen cutoff date. From the selected invoices it creates draft dunning
 * letters, one per customer. Picking a level presets the fee, interest and flat-fee switches.
 * Edits to levels and rates take effect only after EinstellungenSpeichernAsync, which saves them
 * and reloads the proposals.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ERechnung.Anwendung;
using ERechnung.App.Infrastruktur;
using ERechnung.Core.Mahnwesen;
using ERechnung.Core.Sicherheit;

namespace ERechnung.App.ViewModels;

/// <summary>Der Fall Mahnwesen: mehrstufige Mahnungen samt Verzugszinsen und Verzugspauschale.</summary>
public partial class MahnwesenViewModel : ObservableObject, ISeite
{
    private HauptViewModel _haupt;

    public MahnwesenViewModel(HauptViewModel haupt)
    {
        _haupt = haupt;
        // Rights are read once from the current role here; the get-only flags do not follow later
        // role changes.
        DarfMahnen = Rechte.Darf(_haupt.Daten.Benutzer.Rolle, Recht.BelegeBearbeiten); // Betrag + Buchung
        DarfEinstellen = Rechte.Darf(_haupt.Daten.Benutzer.Rolle, Recht.Verwaltung);
        // Backing fields are set directly so the generated change hooks do not run; assigning
        // Stichtag through its property would start a proposal reload during construction.
        _stichtag = DateTime.Today; _gebuehr = true; _zahlungsfrist = 10; _warnung = ""; _status = ""; // Vorgabe vor der ersten Zuweisung
    }

    /// <summary>
    /// Resolved through _haupt on each access, so it always uses the main view model's current data
    /// access.
    /// </summary>
    private IDatenzugriff Daten => _haupt.Daten;

    public bool DarfMahnen { get; }
    public bool DarfEinstellen { get; }
    public ObservableCollection<MahnvorschlagZeile> Vorschlaege { get; } = [];
    public ObservableCollection<MahnstufeZeile> Stufen { get; } = [];   // der bearbeitete Satz: Details + Einstellungen
    public ObservableCollection<BasiszinsZeile> Basiszinsen { get; } = [];

    public async Task LadenAsync()
    {
        var e = await Daten.MahneinstellungenAsync();      // der gespeicherte Satz: Stufen + Zinsen + Pauschale + Frist
        Stufen.Clear();
        foreach (var s in e.Stufen) Stufen.Add(MahnstufeZeile.Aus(s));
        BearbeiteteStufe = Stufen.FirstOrDefault();
        Basiszinsen.Clear();
        foreach (var b in e.Basiszinsen.OrderByDescending(b => b.GueltigAb)) Basiszinsen.Add(new BasiszinsZeile { GueltigAb = b.GueltigAb, Prozent = b.Prozent });
        // The proposal reload below may assign Stufe, and its hook then overwrites Zinsen and
        // Pauschale with that level's presets.
        Zinsen = e.ZinsenBerechnen; Pauschale = e.PauschaleBerechnen; Zahlungsfrist = e.Zahlungsfrist;     // erst die Zeilen, dann (neu) berechnen
        await VorschlaegeLadenAsync();
    }

    [RelayCommand] private void StufeAufStandard()   // die bearbeitete Stufe auf die BGB-Vorgabe zurücksetzen
    {
        var s = BearbeiteteStufe; if (s is null) return;
        if (Meldung.Frage($"Gebühr, Zinsen, Pauschale, Frist und Texte von „{s.Bezeichnung}“ auf die Vorgabe zurücksetzen?"))
            s.AufStandard();
    }

    [RelayCommand] private void StufeHinzufuegen()    // die nächsthöhere Stufe ab der BGB-Vorgabe, nach der letzten einfügen
    {
        var letzte = Stufen.LastOrDefault();
        // The new level copies the last standard level and then overrides the number, name and day
        // offset. Example: last level 2 at 28 days gives level 3, "3. Mahnung", 42 days; an empty
        // list gives level 0 at 14 days.
        var n = Verzug.StandardStufen[^1] with { Stufe = (letzte?.Stufe ?? -1) + 1, Bezeichnung = $"{(letzte?.Stufe ?? -1) + 1}. Mahnung", TageNachFaelligkeit = (letzte?.Tage ?? 0) + 14 };
        var z = MahnstufeZeile.Aus(n);
        Stufen.Add(z); BearbeiteteStufe = z;              // erst mit ‚Einstellungen speichern‘ wirksam
    }

    [RelayCommand] private void StufeEntfernen()      // die bearbeitete Stufe — Tage und Stufe zählen weiter, wie sie sind
    {
        var s = BearbeiteteStufe;
        // At least one level always remains.
        if (s is null || Stufen.Count <= 1) return;
        if (!Meldung.Frage($"„{s.Bezeichnung}“ entfernen? (Wird erst mit „Einstellungen speichern“ wirksam.)")) return;
        Stufen.Remove(s);
        BearbeiteteStufe = Stufen.LastOrDefault();
    }

    [ObservableProperty] private DateTime _stichtag;
    [ObservableProperty] private MahnstufeZeile? _stufe;            // die anzuwendende Mahnstufe
    [ObservableProperty] private MahnstufeZeile? _bearbeiteteStufe;  // die Stufe, deren Texte und Begründung gezeigt werden
    [ObservableProperty] private bool _gebuehr, _zinsen, _pauschale;
    [ObservableProperty] private int _zahlungsfrist;
    [ObservableProperty] private string _warnung, _status;

    /// <summary>
    /// Changing the cutoff date starts a reload without awaiting it.
    /// </summary>
    partial void OnStichtagChanged(DateTime value) => _ = VorschlaegeLadenAsync();
    /// <summary>
    /// The fee and flat-fee switches turn on when the level's amount is above zero.
    /// </summary>
    partial void OnStufeChanged(MahnstufeZeile? value)               // Gebühr, Zinsen und Pauschale der Stufe voreinstellen
    { if (value is null) return; Gebuehr = value.Gebuehr > 0; Zinsen = value.Zinsen; Pauschale = value.Pauschale > 0; }

    [RelayCommand] private async Task VorschlaegeLadenAsync()
    {
        var tag = DateOnly.FromDateTime(Stichtag);
        var geladen = await Daten.MahnvorschlaegeAsync(tag);
        Vorschlaege.Clear();
        foreach (var v in geladen) Vorschlaege.Add(new MahnvorschlagZeile(v));
        var e = await Daten.MahneinstellungenAsync();                                          // Daten, die aktuell gespeichert sind
        Warnung = Verzug.FehlenderBasiszins(tag, e.Basiszinsen) ?? "";
        // This is the lowest next level among the selected rows. Example: selected rows needing
        // levels 2 and 1 give 1; with no selection it is 0.
        var naechste = Vorschlaege.Where(v => v.Gewaehlt).Select(v => v.V.NaechsteStufe.Stufe).DefaultIfEmpty(0).Min();
        // If no edited level has that number, the first level is used.
        Stufe = Stufen.FirstOrDefault(s => s.Stufe == naechste) ?? Stufen.FirstOrDefault(); // die nächste nötige Stufe, sonst die erste
        Status = $"{Vorschlaege.Count} überfällige Rechnung(en), davon {Vorschlaege.Count(v => v.Gewaehlt)} zur nächsten Mahnstufe fällig.";
    }

    [RelayCommand] private async Task MahnungenErstellenAsync()
    {
        // Rows without a customer id are grouped by customer name, so equal names share one
        // letter.
        var gewaehlt = Vorschlaege.Where(v => v.Gewaehlt).GroupBy(v => v.V.KundeId?.ToString() ?? v.V.Kunde).ToList();  // je Kunde: nach Kundennummer, sonst nach Name
        if (gewaehlt.Count == 0 || Stufe is null) { Meldung.Info("Bitte Rechnungen und eine Mahnstufe wählen."); return; }
        // The question is asked only when a base-rate warning exists and interest is switched on.
        if (!string.IsNullOrEmpty(Warnung) && Zinsen && !Meldung.Frage(Warnung + "\n\nTrotzdem mit dem zuletzt hinterlegten Basiszinssatz rechnen?"))
            return;
        // The list is filled inside the guarded block and read afterwards to decide what to show.
        var erstellt = new List<ERechnung.Core.Model.Beleg>();
        await Meldung.SicherAsync(async () =>
        {
            foreach (var gruppe in gewaehlt)   // je Kunde eine Sammelmahnung: die Mahngebühr fällt einmal je Vorgang an
                erstellt.Add(await Daten.MahnungErstellenAsync(new(gruppe.Select(v => v.V.RechnungId).ToList(),
                    Stufe.Stufe, Gebuehr, Zinsen, Pauschale, DateOnly.FromDateTime(Stichtag))));
        });
        // One draft opens directly in the editor. Several drafts give a notice and a reload. No
        // draft does nothing further.
        if (erstellt.Count == 1)
            await _haupt.OeffnenAsync(new BelegEditorViewModel(_haupt, erstellt[0]));   // eine Mahnung: gleich prüfen, festschreiben und versenden
        else if (erstellt.Count > 1)
        {
            Meldung.Info($"{erstellt.Count} Mahnungen wurden als Entwurf angelegt (je Kunde eine). Bitte prüfen, festschreiben und versenden.");
            await VorschlaegeLadenAsync();
        }
    }

    /// <summary>
    /// New rates go to the top, matching the newest-first order used when loading.
    /// </summary>
    [RelayCommand] private void BasiszinsHinzufuegen()
        => Basiszinsen.Insert(0, new BasiszinsZeile());

    [RelayCommand] private void BasiszinsEntfernen(BasiszinsZeile? z)
    { if (z is not null) Basiszinsen.Remove(z); }

    [RelayCommand] private async Task EinstellungenSpeichernAsync()
    {
        // The current Zinsen and Pauschale switches are saved as the defaults, even if a level
        // preset changed them. The status message and reload happen only when saving succeeds.
        if (await Meldung.SicherAsync(() => Daten.MahneinstellungenSpeichernAsync(new(
            Stufen.Select(s => s.Alsrecord()).ToList(),
            Basiszinsen.Select(b => new Basiszins(b.GueltigAb, b.Prozent)).ToList(),
            Zahlungsfrist, Zinsen, Pauschale))))
        { Status = "Einstellungen gespeichert."; await VorschlaegeLadenAsync(); }
    }
}
