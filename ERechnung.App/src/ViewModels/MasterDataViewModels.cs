/*
 * Provides a generic base view model for simple master-data tables, plus two concrete tables:
 * number ranges and bank accounts. The base loads all entities of one type through the data access
 * interface into an observable list and shows them through a filtered collection view. It offers
 * commands for new, save, discard and delete, and optional CSV import and export. Subclasses
 * supply a title and a description text, which drives both the search and the delete prompt, and
 * can hook into loading, selection changes and the step before saving. Loading first fetches any
 * extra data, then reloads the list and restores the previous selection by Id.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ERechnung.Anwendung;
using ERechnung.Core.Import;
using ERechnung.Core.Model;
using ERechnung.Core.Nummern;
using ERechnung.Core.Sicherheit;
using ERechnung.App.Fenster;
using ERechnung.App.Infrastruktur;
using Microsoft.Win32;

namespace ERechnung.App.ViewModels;

/// <summary>Basis für die einfachen Stammdaten-Tabellen (Nummernkreis, Bankkonto).</summary>
public abstract partial class StammdatenViewModel<T> : ObservableObject, ISeite
    where T : Entitaet, new()
{
    protected ERechnung.Anwendung.IDatenzugriff Daten { get; }
    public ObservableCollection<T> Liste { get; } = [];
    public ICollectionView Ansicht { get; }

    [ObservableProperty] private T? _auswahl;
    [ObservableProperty] private string _suche = "";
    [ObservableProperty] private string _status = "";

    public bool DarfAendern { get; }

    public abstract string Titel { get; }

    protected abstract string Beschreibung(T eintrag);

    protected StammdatenViewModel(ERechnung.Anwendung.IDatenzugriff daten)
    {
        Daten = daten;
        // Write permission is computed once, at construction, from the user's role and the entity
        // type; it does not change for this instance afterwards.
        DarfAendern = Rechte.Darf(daten.Benutzer.Rolle, Rechte.ZumSchreiben(typeof(T)));
        Ansicht = CollectionViewSource.GetDefaultView(Liste);
        // An empty or whitespace-only search shows every row; otherwise the trimmed text goes to
        // Passt, and items that are not T are hidden.
        Ansicht.Filter = o => string.IsNullOrWhiteSpace(Suche)
                              || (o is T t && Passt(t, Suche.Trim()));
    }

    /// <summary>Such‑Filter; überschreibbar, Standard: Alles, was <see cref="Beschreibung"/> ergibt.</summary>
    protected virtual bool Passt(T eintrag, string suche)
        => Beschreibung(eintrag).Contains(suche, StringComparison.OrdinalIgnoreCase);

    /// <summary>ISeite-Vertrag: lädt die Liste, stellt die Auswahl wieder her.</summary>
    public async Task LadenAsync()
    {
        await ZusatzdatenLadenAsync();
        // The Id is read before the list is replaced, so the same record can be selected again
        // after reloading.
        await ListeLadenAsync(Auswahl?.Id);
    }

    protected async Task ListeLadenAsync(int? auswahlId)
    {
        var alle = await Daten.ListeAsync<T>();
        Liste.Clear();
        foreach (var t in alle) Liste.Add(t);
        // If the Id is null or no longer present, the first entry is selected; on an empty list
        // the selection becomes null.
        Auswahl = Liste.FirstOrDefault(e => e.Id == auswahlId) ?? Liste.FirstOrDefault();
    }

    /// <summary>Meldet die aktuelle Auswahl erneut, damit die Ansicht sie neu darstellt.</summary>
    protected void AuswahlNeuAnzeigen()
    {
        // Assigning the same reference would raise no change, so the field is cleared and restored
        // with two notifications. Writing the field directly bypasses the generated hooks, so
        // AuswahlGeaendert does not run here.
        var aktuell = _auswahl;
        _auswahl = default;
        OnPropertyChanged(nameof(Auswahl));
        _auswahl = aktuell;
        OnPropertyChanged(nameof(Auswahl));
    }

    /// <summary>Zusatzdaten vor dem Laden der Liste.</summary>
    protected virtual Task ZusatzdatenLadenAsync() => Task.CompletedTask;

    protected virtual T NeuerEintrag() => new();

    /// <summary>Vor dem Speichern ergänzen/normalisieren (z. B. IBAN).</summary>
    protected virtual void VorDemSpeichern(T eintrag) { }

    protected virtual void AuswahlGeaendert(T? value) { }
    partial void OnAuswahlChanged(T? value) => AuswahlGeaendert(value);
    /// <summary>
    /// Each change of the search text re-evaluates the filter on every item.
    /// </summary>
    partial void OnSucheChanged(string value) => Ansicht.Refresh();

    /// <summary>
    /// Wenn gesetzt: die Tabelle ist per CSV importier‑ und exportierbar.
    /// Die Einträge liefert <see cref="Ansicht"/> – was in der Ansicht steht, wird ausgegeben.
    /// </summary>
    protected virtual Importziel? CsvZiel => null;

    /// <summary>
    /// The CSV buttons stay collapsed unless a subclass supplies an import target.
    /// </summary>
    public Visibility CsvSichtbar => CsvZiel is null ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>Erzeugt den CSV-Text für die übergebenen Einträge.</summary>
    protected virtual Task<string> CsvExportAsync(IReadOnlyList<T> eintraege) => Task.FromResult("");

    [RelayCommand]
    private async Task CsvImportierenAsync()
    {
        if (CsvZiel is not { } ziel) return;
        var fenster = new ImportFenster(Daten, ziel) { Owner = Application.Current.MainWindow };
        fenster.ShowDialog();
        // The list is reloaded only when the import window reports that data was actually
        // imported.
        if (fenster.Importiert)
        {
            await LadenAsync();
            Status = "Import abgeschlossen.";
        }
    }

    [RelayCommand]
    private async Task CsvExportierenAsync()
    {
        if (CsvZiel is not { } ziel) return;
        // The suggested name is "Kunden" for the customer target and "Artikel" for any other
        // target, followed by today's date as yyyy-MM-dd.
        var dialog = new SaveFileDialog
        {
            FileName = $"{(ziel == Importziel.Kunden ? "Kunden" : "Artikel")}-{DateTime.Now:yyyy-MM-dd}.csv",
            Filter = "CSV-Datei (*.csv)|*.csv",
        };
        if (dialog.ShowDialog() != true) return;
        await Meldung.SicherAsync(async () =>
        {
            // Only rows that pass the current filter are exported, and unsaved new entries with Id
            // 0 are skipped.
            var eintraege = Ansicht.Cast<T>().Where(e => e.Id != 0).ToList();
            var csv = await CsvExportAsync(eintraege);
            await File.WriteAllBytesAsync(dialog.FileName, Csv.AlsBytes(csv));
            Status = $"{eintraege.Count} Datensätze exportiert.";
        });
    }

    [RelayCommand]
    private void Neu()
    {
        // The new object is not added to Liste; it exists only as the selection until it is saved.
        Auswahl = NeuerEintrag();
        Status = "Neuer Eintrag – bitte ausfüllen und speichern.";
    }

    [RelayCommand]
    private async Task SpeichernAsync()
    {
        if (Auswahl is null) return;
        var eintrag = Auswahl;
        // VorDemSpeichern runs inside the guarded call, so its errors are handled like storage
        // errors. The status is set only when SicherAsync reports success, and the reload selects
        // the saved record by its returned Id.
        if (await Meldung.SicherAsync(async () =>
        {
            VorDemSpeichern(eintrag);
            var gesichert = await Daten.SpeichernAsync(eintrag);
            await ListeLadenAsync(gesichert.Id);
        }))
            Status = $"Gespeichert ({DateTime.Now:HH:mm:ss}).";
    }

    [RelayCommand]
    private async Task VerwerfenAsync()
    {
        // Refetching the list discards unsaved edits on the selected object; an unsaved new entry
        // with Id 0 matches nothing, so the first row gets selected.
        await Meldung.SicherAsync(() => ListeLadenAsync(Auswahl?.Id));
        Status = "Änderungen verworfen.";
    }

    [RelayCommand]
    private async Task LoeschenAsync()
    {
        if (Auswahl is null) return;
        if (Auswahl.Id == 0) { Auswahl = Liste.FirstOrDefault(); return; }    // Neuer, noch nicht gespeicherter Eintrag
        if (!Meldung.Frage($"„{Beschreibung(Auswahl)}“ wirklich löschen?")) return;

        // The Id is captured because reloading replaces Auswahl inside the guarded call.
        var id = Auswahl.Id;
        if (await Meldung.SicherAsync(async () =>
        {
            await Daten.LoeschenAsync<T>(id);
            // Passing null selects the first remaining entry after the deletion.
            await ListeLadenAsync(null);
        }))
            Status = "Gelöscht.";
    }
}

/// <summary>Nummernkreise inkl. Vorschau mit den nächsten Nummern.</summary>
public partial class NummernkreiseViewModel : StammdatenViewModel<Nummernkreis>
{
    public NummernkreiseViewModel(IDatenzugriff daten) : base(daten) { }

    public override string Titel => "Nummernkreise";
    protected override string Beschreibung(Nummernkreis n) => $"{Anzeige.Text(n.Belegart)} {n.Muster}";

    /// <summary>
    /// These are the enum values offered for selection; the reset modes are paired with their
    /// display text.
    /// </summary>
    public IReadOnlyList<Belegart> Belegarten { get; } = Enum.GetValues<Belegart>();
    public IReadOnlyList<Auswahlwert> Ruecksetzungen { get; } = Enum.GetValues<Nummernruecksetzung>()
        .Select(r => new Auswahlwert(r, Anzeige.Text(r))).ToList();

    [ObservableProperty] private string _vorschau = "";

    /// <summary>
    /// The preview is recomputed on every selection change, including a newly created entry.
    /// </summary>
    protected override void AuswahlGeaendert(Nummernkreis? n) => VorschauBerechnen();

    [RelayCommand]
    private void VorschauBerechnen()
    {
        if (Auswahl is not { } n) { Vorschau = ""; return; }
        var fehler = Nummernformat.PruefeMuster(n.Muster, n.Ruecksetzung);
        // Validation errors replace the preview, one per line.
        if (fehler.Count > 0) { Vorschau = string.Join("\n", fehler); return; }

        var heute = DateOnly.FromDateTime(DateTime.Today);
        // This is the first day of next month: mid-March gives the first of April, and
        // mid-December gives the first of January of the next year.
        var wechsel = new DateOnly(heute.Year, heute.Month, 1).AddMonths(1);
        // This is the last day of the previous year, used to show how a back-dated invoice is
        // numbered.
        var jahresende = new DateOnly(heute.Year - 1, 12, 31);
        // The counter restarts at the next change for monthly reset, or for yearly reset when that
        // change crosses into a new year; otherwise it continues from NaechsteNummer.
        var naechste = n.Ruecksetzung == Nummernruecksetzung.Monatlich
                    || (n.Ruecksetzung == Nummernruecksetzung.Jaehrlich && wechsel.Year != heute.Year)
                       ? 1L : n.NaechsteNummer;
        // The first line always formats NaechsteNummer with today's date. For "Nie" the year-end
        // line states the counter continues; otherwise it shows the pattern with placeholders for
        // the year-end date.
        Vorschau =
            $"Nächste Nummer heute: {Nummernformat.Formatiere(n.Muster, n.NaechsteNummer, heute)}\n" +
            (naechste == 1
                ? $"Ab {wechsel:MM/yyyy} beginnt der Zähler neu: {Nummernformat.Formatiere(n.Muster, 1, wechsel)}\n"
                : $"Ab {wechsel:MM/yyyy} läuft der Zähler weiter (kein Neubeginn)\n") +
            (n.Ruecksetzung == Nummernruecksetzung.Nie
                ? $"Rechnung per 31.12. Vorjahr: läuft im selben Zähler weiter"
                : $"Rechnung per {jahresende:dd.MM.yyyy}: nächste freie Nummer des Vorjahres, " +
                  $"{Nummernformat.MitPlatzhalter(n.Muster, jahresende)}");
    }
}

/// <summary>Bankkonten (Stammdaten, müssen angelegt werden).</summary>
public class BankkontenViewModel : StammdatenViewModel<Bankkonto>
{
    public BankkontenViewModel(IDatenzugriff daten) : base(daten) { }

    public override string Titel => "Bankkonten";
    protected override string Beschreibung(Bankkonto b) => $"{b.Bezeichnung} {b.Bankname} {b.Iban}";

    /// <summary>
    /// The first account created in an empty list becomes the default.
    /// </summary>
    protected override Bankkonto NeuerEintrag() => new()
        { Bezeichnung = "Neues Konto", Standard = Liste.Count == 0 };

    /// <summary>
    /// A null IBAN becomes empty; spaces are removed and letters upper-cased, so " de12 3456 "
    /// becomes "DE123456".
    /// </summary>
    protected override void VorDemSpeichern(Bankkonto b) =>
        b.Iban = (b.Iban ?? "").Replace(" ", "").ToUpperInvariant();
}
