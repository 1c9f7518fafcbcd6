/*
 * Edits articles as master data on top of the shared StammdatenViewModel base. It adds a choice
 * list of tax rates and a CSV export that is handed the tax rate records alongside the articles.
 */
using System.Collections.ObjectModel;
using ERechnung.Anwendung;
using ERechnung.App.Infrastruktur;
using ERechnung.Core.Import;
using ERechnung.Core.Model;

namespace ERechnung.App.ViewModels;

/// <summary>Artikel/Leistungen mit ihrem Steuersatz.</summary>
public class ArtikelViewModel : StammdatenViewModel<Artikel>
{
    public ObservableCollection<Auswahlwert> Steuersaetze { get; } = new();

    public ArtikelViewModel(IDatenzugriff daten) : base(daten) { }

    public override string Titel => "Artikel und gemerkte Positionen";

    public IReadOnlyList<KeyValuePair<string, string>> Einheiten => Anzeige.Einheiten;

    protected override string Beschreibung(Artikel a) => $"{a.Artikelnummer} {a.Bezeichnung} {a.Gruppe}";

    protected override async Task ZusatzdatenLadenAsync()
    {
        // The list is rebuilt from scratch. A first entry with a null id stands for the default
        // rate, and only active tax rates follow it.
        Steuersaetze.Clear();
        Steuersaetze.Add(new Auswahlwert(null, "(Standard)"));
        foreach (var s in (await Daten.ListeAsync<Steuersatz>()).Where(s => s.Aktiv))
            Steuersaetze.Add(new Auswahlwert(s.Id, s.Bezeichnung));
    }

    protected override Importziel? CsvZiel => Importziel.Artikel;
    /// <summary>
    /// The export loads every tax rate, inactive ones included, not just the active ones offered in
    /// the choice list.
    /// </summary>
    protected override async Task<string> CsvExportAsync(IReadOnlyList<Artikel> eintraege)
        => Stammdatenimport.ArtikelExport(eintraege, await Daten.ListeAsync<Steuersatz>());
}
