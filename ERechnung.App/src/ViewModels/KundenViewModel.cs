/*
 * Edits customers as master data and fills three choice lists, each with a null default entry
 * followed by active records. It can suggest a customer number when a new entry is created and can
 * split off the old address at a chosen date. The automatic-numbering flag lives in the start
 * configuration rather than in the view model. Changes to the selected customer are made directly
 * on the object and then shown again through AuswahlNeuAnzeigen.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ERechnung.Anwendung;
using ERechnung.App.Infrastruktur;
using ERechnung.Core.Import;
using ERechnung.Core.Model;

namespace ERechnung.App.ViewModels;

/// <summary>Kunden mit Zahlungsbedingung, Bankkonto und Formular.</summary>
public partial class KundenViewModel : StammdatenViewModel<Kunde>
{
    public ObservableCollection<Auswahlwert> Zahlungsbedingungen { get; } = new();
    public ObservableCollection<Auswahlwert> Formulare { get; } = new();
    public ObservableCollection<Auswahlwert> Bankkonten { get; } = new();

    /// <summary>Ab welchem Tag die neue Anschrift gelten soll.</summary>
    [ObservableProperty] private DateTime? _aenderungAb = DateTime.Today;

    public KundenViewModel(IDatenzugriff daten) : base(daten) { }

    public override string Titel => "Kunden";

    protected override string Beschreibung(Kunde k) => $"{k.Kundennummer} {k.Anzeigename} {k.Ort} {k.Debitorennummer}";

    protected override async Task ZusatzdatenLadenAsync()
    {
        Zahlungsbedingungen.Clear();
        Zahlungsbedingungen.Add(new Auswahlwert(null, "(Standard)"));
        foreach (var z in (await Daten.ListeAsync<Zahlungsbedingung>()).Where(z => z.Aktiv))
            Zahlungsbedingungen.Add(new Auswahlwert(z.Id, z.Bezeichnung));

        Bankkonten.Clear();
        Bankkonten.Add(new Auswahlwert(null, "(Standardkonto)"));
        foreach (var b in (await Daten.ListeAsync<Bankkonto>()).Where(b => b.Aktiv))
            Bankkonten.Add(new Auswahlwert(b.Id, b.Anzeige));

        Formulare.Clear();
        Formulare.Add(new Auswahlwert(null, "(Standardformular)"));
        // Only active forms are listed, sorted by name. A form tied to a document type shows that
        // type's display text in parentheses after its name.
        foreach (var f in (await Daten.ListeAsync<Formularlayout>()).Where(f => f.Aktiv).OrderBy(f => f.Name))
            Formulare.Add(new Auswahlwert(f.Id, f.Belegart is { } art ? $"{f.Name} ({Anzeige.Text(art)})" : f.Name));
    }

    /// <summary>Kundennummernkreis automatisch weiterzählen – beim Anlegen vorschlagen.</summary>
    public bool NummerAutomatisch
    {
        // Every read loads the configuration again, so the value always reflects the stored
        // setting.
        get => StartKonfig.Laden().KundennummerAutomatisch;
        set
        {
            var konfig = StartKonfig.Laden();
            konfig.KundennummerAutomatisch = value;
            konfig.Speichern();
            // The change is raised only after saving, so bound controls re-read the stored value.
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// With automatic numbering, the suggestion is derived from the customers currently in the
    /// list; otherwise the number starts empty.
    /// </summary>
    protected override Kunde NeuerEintrag() => new()
    {
        Kundennummer = NummerAutomatisch
            ? new Nummernvorschlag(Liste).Kundennummer()
            : "",
    };

    [RelayCommand]
    private async Task NaechsteNummerAsync()
    {
        if (Auswahl is null) return;
        await Meldung.SicherAsync(async () =>
        {
            // This overwrites any number the selected customer already had with the one the data
            // layer returns. The work runs inside Meldung.SicherAsync.
            Auswahl.Kundennummer = await Daten.NaechsteKundennummerAsync();
            AuswahlNeuAnzeigen();
        });
    }

    /// <summary>Anschriftänderung zum Stichtag: die bisherige Anschrift bleibt bis zum Vortag erhalten.</summary>
    [RelayCommand]
    private void AnschriftAendern()
    {
        if (Auswahl is not { } kunde || AenderungAb is not { } ab) return;
        // A customer with Id 0 has not been saved yet, so the change is refused with a message.
        if (kunde.Id == 0)
        {
            Meldung.Info("Bitte den Kunden zuerst speichern.");
            return;
        }
        try
        {
            // Only the date part is used. An InvalidOperationException from the model is shown as
            // a message, and the view is then not refreshed.
            kunde.AnschriftAendern(DateOnly.FromDateTime(ab));
        }
        catch (InvalidOperationException ex)
        {
            Meldung.Info(ex.Message);
            return;
        }
        AuswahlNeuAnzeigen();
        // The status names the day before the chosen date, because the old address stays valid up
        // to that day.
        Status = $"Bisherige Anschrift bis {ab.AddDays(-1):dd.MM.yyyy} gesichert – jetzt die neuen Angaben eintragen und speichern.";
    }

    protected override Importziel? CsvZiel => Importziel.Kunden;
    protected override Task<string> CsvExportAsync(IReadOnlyList<Kunde> eintraege)
        => Task.FromResult(Stammdatenimport.KundenExport(eintraege));
}
