/*
 * A dialog for copying line items from other receipts into the current one. LadenAsync fetches the
 * receipts, either for one customer or for all, leaving out the current receipt and cancelled
 * ones, and Filtern narrows that list by the search text. Choosing a receipt loads its
 * transferable lines once and caches them by receipt id, so ticks survive switching between
 * receipts. Haken records the order in which receipts first get a tick, and Gewaehlte uses that
 * order to build Auswahl, grouped by receipt.
 */
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using ERechnung.Anwendung;
using ERechnung.App.Infrastruktur;
using ERechnung.Core.Belege;
using ERechnung.Core.Model;
using Wpf.Ui.Controls;

namespace ERechnung.App.Fenster;

/// <summary>Eine anhakbare Zeile beim Übernehmen von Belegpositionen.</summary>
public partial class UebernahmeZeile : ObservableObject
{
    /// <summary>
    /// The toolkit generates a Gewaehlt property that raises change notifications, so bound check
    /// boxes update when code sets it.
    /// </summary>
    [ObservableProperty] private bool _gewaehlt;

    public UebernahmeZeile(Belegposition p, int belegId)
    {
        Position = p;
        BelegId = belegId;
    }

    public Belegposition Position { get; }
    public int BelegId { get; }
    public string Text => Position.Art switch
    {
        Positionsart.Zwischenueberschrift => $"Überschrift: {Position.Bezeichnung}",
        Positionsart.Zwischensumme => "Zwischensumme",
        Positionsart.Text => $"Text: {Position.Bezeichnung}",
        _ => Position.Bezeichnung + (string.IsNullOrWhiteSpace(Position.Langtext) ? "" : "\n" + Position.Langtext),
    };
    /// <summary>
    /// Only service lines show a quantity and unit, e.g. 2.5 with its unit name; the format trims
    /// trailing zeros to at most three decimals.
    /// </summary>
    public string Menge => Position.Art == Positionsart.Leistung
        ? $"{Position.Menge:0.###} {Einheiten.Bezeichnung(Position.Einheit)}"
        : "";
    public string Preis => Position.Art == Positionsart.Leistung ? Anzeige.Euro(Position.EinzelpreisNetto) : "";
}

public partial class PositionenUebernehmenFenster : FluentWindow
{
    private readonly IDatenzugriff _daten;
    private readonly int? _kundeId;
    private readonly int _eigeneId;
    private readonly Dictionary<int, List<UebernahmeZeile>> _zeilen = [];
    private readonly List<int> _reihenfolge = [];
    private List<Belegzeile> _belege = [];

    /// <summary>Die übernommenen Positionen, belegweise in der Reihenfolge, in der ihre Belege zuerst angehakt wurden.</summary>
    public IReadOnlyList<Belegposition> Auswahl { get; private set; } = [];

    public PositionenUebernehmenFenster(IDatenzugriff daten, int? kundeId, string? kunde, int eigeneId)
    {
        InitializeComponent();
        _daten = daten;
        _kundeId = kundeId;
        _eigeneId = eigeneId;
        AlleKunden.Content = "Belege aller Kunden anzeigen";
        AlleKunden.ToolTip = kunde is null ? null : $"Sonst nur Belege von {kunde}";
        // Without a customer there is nothing to restrict to, so all receipts are shown and the
        // option cannot be changed.
        AlleKunden.IsChecked = kundeId is null;
        AlleKunden.IsEnabled = kundeId is not null;
        Loaded += async (_, _) => await LadenAsync();
    }

    private async Task LadenAsync()
    {
        await Meldung.SicherAsync(async () =>
        {
            // Takes at most 500 receipts, then sorts them newest first, using the id as a
            // tie-break when dates are equal.
            _belege = (await _daten.BelegeAsync(new Belegfilter
            {
                KundeId = AlleKunden.IsChecked == true ? null : _kundeId,
                Max = 500,
            })).Where(b => b.Id != _eigeneId && b.Status is not Belegstatus.Storniert)
                .OrderByDescending(b => b.Datum).ThenByDescending(b => b.Id).ToList();
            Filtern();
        });
    }

    private void Filtern()
    {
        var text = Suche.Text.Trim();
        Belege.ItemsSource = text.Length == 0
            ? _belege
            : _belege.Where(b => $"{b.Nummer} {b.Kunde} {b.Kundennummer} {b.Betreff}".Contains(text, StringComparison.OrdinalIgnoreCase)).ToList();
        // Selects the first match when nothing is selected, which triggers BelegGewaehlt for it.
        if (Belege.Items.Count > 0 && Belege.SelectedItem is null) Belege.SelectedIndex = 0;
    }

    private async void FilterGeaendert(object sender, RoutedEventArgs e) => await LadenAsync();
    private void SucheGeaendert(object sender, TextChangedEventArgs e) => Filtern();

    private async void BelegGewaehlt(object sender, SelectionChangedEventArgs e)
    {
        if (Belege.SelectedItem is not Belegzeile b)
        {
            Positionen.ItemsSource = null;
            return;
        }
        // Only receipts not yet cached are loaded, so earlier ticks survive switching back and
        // forth.
        if (!_zeilen.TryGetValue(b.Id, out var zeilen))
        {
            Beleg? beleg = null;
            // If loading fails or returns nothing, the method stops without caching, so choosing
            // the receipt again retries; the previously shown rows stay visible.
            if (!await Meldung.SicherAsync(async () => beleg = await _daten.BelegLadenAsync(b.Id)) || beleg is null) return;
            zeilen = beleg.Positionen.Where(Belegvorlage.IstUebernehmbar).OrderBy(p => p.Reihenfolge)
                .Select(p => new UebernahmeZeile(p, b.Id)).ToList();
            _zeilen[b.Id] = zeilen;
        }
        // The load is awaited, so the selection may have moved to another receipt meanwhile; the
        // rows are shown only if this receipt is still selected.
        if (Belege.SelectedItem == b) Positionen.ItemsSource = zeilen;
    }

    /// <summary>Die gerade angezeigten Zeilen.</summary>
    private IEnumerable<UebernahmeZeile> Sichtbare =>
        (Positionen.ItemsSource as IEnumerable<UebernahmeZeile>) ?? [];

    private void AlleWaehlen(object sender, RoutedEventArgs e)
    {
        // Acts only on the rows of the receipt currently shown, not on other cached receipts.
        foreach (var p in Sichtbare) Haken(p, true);
        Zaehlen();
    }

    private void KeineWaehlen(object sender, RoutedEventArgs e)
    {
        foreach (var p in Sichtbare) Haken(p, false);
        Zaehlen();
    }

    private void HakenGeklickt(object sender, RoutedEventArgs e)
    {
        // Passes the row's own current value, so the tick is left unchanged and the call only
        // records the receipt's order when the row is ticked.
        if (sender is CheckBox { DataContext: UebernahmeZeile z }) Haken(z, z.Gewaehlt);
        Zaehlen();
    }

    /// <summary>Setzt den Haken und merkt sich die Reihenfolge der Belege.</summary>
    private void Haken(UebernahmeZeile z, bool an)
    {
        z.Gewaehlt = an;
        // Receipts are never removed from the order list when unticked; Gewaehlte skips their
        // unticked rows, so they add nothing.
        if (an && !_reihenfolge.Contains(z.BelegId)) _reihenfolge.Add(z.BelegId);
    }

    /// <summary>
    /// Every id in _reihenfolge has a cache entry, because only cached rows can be ticked; within a
    /// receipt, positions keep their Reihenfolge order.
    /// </summary>
    private List<Belegposition> Gewaehlte() =>
        _reihenfolge.SelectMany(id => _zeilen[id].Where(z => z.Gewaehlt).Select(z => z.Position)).ToList();

    private void Zaehlen()
    {
        var anzahl = Gewaehlte().Count;
        Zaehler.Text = anzahl == 0 ? "Keine Position gewählt" : $"{anzahl} Position(en) gewählt";
    }

    private void UebernehmenKlick(object sender, RoutedEventArgs e)
    {
        Auswahl = Gewaehlte();
        // With nothing ticked the dialog stays open and shows a hint instead of closing.
        if (Auswahl.Count == 0)
        {
            Meldung.Info("Bitte mindestens eine Position anhaken.");
            return;
        }
        DialogResult = true;
    }
}
