/*
 * Runs a three-step wizard that imports customer or article master data from a CSV file. The raw
 * file bytes are parsed with a chosen or detected delimiter, then shown as a preview and as a
 * field-to-column mapping that starts out automatically assigned. In step 3 the rows are checked
 * against records already in the database, and the accepted rows are imported. The handlers share
 * the parsed file, the check result, the current step and an "already imported" flag. Once that
 * flag is set, the window no longer allows new files, going back, changing options or checking
 * again.
 */
using System.IO;
using System.Windows;
using ERechnung.Anwendung;
using ERechnung.App.Infrastruktur;
using ERechnung.App.ViewModels;
using ERechnung.Core.Import;
using ERechnung.Core.Model;
using Microsoft.Win32;
using Wpf.Ui.Controls;

namespace ERechnung.App.Fenster;

/// <summary>Stammdaten aus CSV importieren: Datei wählen, Spalten zuordnen, prüfen, importieren.</summary>
public partial class ImportFenster : FluentWindow
{
    private readonly IDatenzugriff _daten;
    private readonly Importziel _ziel;
    /// <summary>
    /// Raw file bytes are kept so a delimiter change can reparse them without reading the file
    /// again.
    /// </summary>
    private byte[]? _inhalt;
    /// <summary>
    /// Holds the last successfully loaded path, which stops the same path being reread. It also
    /// feeds the import source name and the report file name.
    /// </summary>
    private string _dateiname = "";
    private CsvDatei? _datei;
    /// <summary>
    /// Only one of these two is filled, depending on the import target, so later code picks
    /// whichever one is not null.
    /// </summary>
    private Importpruefung<Kunde>? _kunden;
    private Importpruefung<Artikel>? _artikel;
    private List<Ergebniszeile> _zeilen = new();
    /// <summary>
    /// Becomes true only after a successful import.
    /// </summary>
    private bool _ausgefuehrt;
    /// <summary>
    /// Current wizard step, always 1, 2 or 3.
    /// </summary>
    private int _schritt = 1;

    /// <summary>Wurde mindestens einmal importiert?</summary>
    public bool Importiert { get; private set; }

    /// <summary>Spaltenzuordnung für die Bindung in Schritt 2 (Name, Kopfzeilen-Nr.).</summary>
    public List<Feldzuordnung> Zuordnungen { get; private set; } = new();

    /// <summary>Auswahlliste der CSV-Spalten.</summary>
    public List<Auswahlwert> Spaltenwahl { get; private set; } = new();

    public ImportFenster(IDatenzugriff daten, Importziel ziel)
    {
        InitializeComponent();
        (_daten, _ziel) = (daten, ziel);
        Title = Titelleiste.Title = ziel == Importziel.Kunden ? "Kunden aus CSV importieren" : "Artikel aus CSV importieren";
        Trennzeichen.ItemsSource = new List<Auswahlwert>
        {
            new(null, "automatisch erkennen"), new(';', "Semikolon ;"), new(',', "Komma ,"), new('\t', "Tabulator"), new('|', "senkrechter Strich |"),
        };
        // Index 0 is the "detect automatically" entry, whose value is null.
        Trennzeichen.SelectedIndex = 0;
        // With no file parsed yet, this shows step 1 and leaves Weiter disabled.
        Anzeigen();
    }

    private void DateiWaehlen(object? sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "CSV-/Textdateien (*.csv;*.txt)|*.csv;*.txt|Alle Dateien (*.*)|*.*" };
        if (dialog.ShowDialog(this) != true) return;
        // Only the path text is set here, and reading the file is left to PfadGeaendert.
        Dateipfad.Text = dialog.FileName;
    }

    private void PfadGeaendert(object? sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Removes surrounding spaces and quotes, so a pasted path like "C:\daten.csv" with its
        // quotes still matches a file.
        var pfad = Dateipfad.Text.Trim().Trim('"');
        // Paths that don't exist yet, such as a path being typed, return quietly without a
        // message.
        if (_ausgefuehrt || pfad == _dateiname || !System.IO.File.Exists(pfad)) return;
        try { _inhalt = System.IO.File.ReadAllBytes(pfad); }
        catch (IOException ex)
        {
            // The previous path is kept, so entering the same path again retries the read.
            Meldung.Info("Die Datei kann nicht gelesen werden (ist sie noch in Excel geöffnet?).\n\n" + ex.Message);
            return;
        }
        _dateiname = pfad;
        Einlesen();
    }

    private void TrennzeichenGewechselt(object? sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Reparsing is only possible once a file has been read.
        if (_inhalt is not null) Einlesen();
    }

    /// <summary>Liest die Datei neu ein und baut Vorschau sowie Spaltenzuordnung auf.</summary>
    private void Einlesen()
    {
        if (_inhalt is null) return;
        // The automatic entry yields null, which leaves delimiter detection to Csv.Lesen.
        char? trennzeichen = (Trennzeichen.SelectedItem as Auswahlwert)?.Wert as char?;
        _datei = Csv.Lesen(_inhalt, trennzeichen);
        // Any delimiter without a name, for example '|', is shown in quotes.
        var bezeichner = _datei.Trennzeichen switch { ';' => "Semikolon", ',' => "Komma", '\t' => "Tabulator", _ => $"„{_datei.Trennzeichen}“" };
        Dateiinfo.Text = $"{_datei.Zeilen.Count} Datenzeilen, {_datei.Spalten.Count} Spalten · Kodierung {_datei.Kodierung} · Trennzeichen {bezeichner}";

        Vorschau.Columns.Clear();
        for (var i = 0; i < _datei.Spalten.Count; i++)
            Vorschau.Columns.Add(new System.Windows.Controls.DataGridTextColumn
                { Header = _datei.Spalten[i].Replace("_", "__"), Binding = new System.Windows.Data.Binding($"[{i}]"), MaxWidth = 260 });
        // The preview is limited to the first 50 data rows.
        Vorschau.ItemsSource = _datei.Zeilen.Take(50).Select(z => z.Werte).ToList();

        var wahl = new List<Auswahlwert> { new(null, "(nicht importieren)") };
        // Each entry stores a zero-based index behind a one-based label, so column index 0 appears
        // as "1: …".
        wahl.AddRange(_datei.Spalten.Select((s, i) => new Auswahlwert(i, $"{i + 1}: {s}")));
        Spaltenwahl = wahl;

        var auto = Stammdatenimport.AutomatischZuordnen(_ziel, _datei.Spalten);
        var erste = _datei.Zeilen.FirstOrDefault();
        Zuordnungen = Stammdatenimport.Felder(_ziel).Select(f =>
        {
            // The preview value comes from the first data row in the chosen column. It falls back
            // to an empty string when no column is chosen, the file has no rows, or that row is
            // shorter than the index.
            var zuordnung = new Feldzuordnung(f, s => s is { } index && erste is not null && index < erste.Werte.Count ? erste.Werte[index] : "");
            // Fields that were not matched automatically stay unassigned.
            if (auto.TryGetValue(f.Name, out var spalte)) zuordnung.Spalte = spalte;
            return zuordnung;
        }).ToList();
        // Clearing the source first makes the list rebuild from the new mappings.
        Zuordnung.ItemsSource = null;
        Zuordnung.ItemsSource = Zuordnungen;
        Anzeigen();
    }

    private void MusterSpeichern(object? sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
            { FileName = _ziel == Importziel.Kunden ? "Muster-Kunden.csv" : "Muster-Artikel.csv", Filter = "CSV-Datei (*.csv)|*.csv" };
        if (dialog.ShowDialog(this) != true) return;
        System.IO.File.WriteAllBytes(dialog.FileName, Csv.AlsBytes(Stammdatenimport.Musterdatei(_ziel)));
        Meldung.Info("Musterdatei gespeichert:\n" + dialog.FileName);
    }

    /// <summary>
    /// Unassigned fields are left out, so the result maps field names only to the column indexes
    /// actually chosen.
    /// </summary>
    private Dictionary<string, int> ZuordnungAlsDictionary() => Zuordnungen
        .Where(z => z.Spalte is not null).ToDictionary(z => z.Feld.Name, z => z.Spalte!.Value);

    private Importoptionen Optionen() => new(
        DublettenAktualisieren.IsChecked == true ? Dublettenregel.Aktualisieren : Dublettenregel.Ueberspringen,
        LeereWerte.IsChecked == true);

    /// <summary>Zuordnung und Optionen zusammenfassen und gegen die Datenbank prüfen (Schritt 3).</summary>
    private async Task PruefenAsync()
    {
        if (_datei is null) return;
        var zuordnung = ZuordnungAlsDictionary();
        IReadOnlyList<string> allgemein;
        if (_ziel == Importziel.Kunden)
        {
            var vorhanden = await _daten.ListeAsync<Kunde>();
            // The existing customers are passed in so the check can detect duplicates.
            _kunden = Stammdatenimport.KundenPruefen(_datei, zuordnung, vorhanden, Optionen());
            _zeilen = Zeilen(_kunden);
            allgemein = _kunden.Allgemein;
            Zusammenfassung.Text = Text(_kunden);
        }
        else
        {
            var vorhanden = await _daten.ListeAsync<Artikel>();
            // Articles are also checked against the stored tax rates.
            var steuersaetze = await _daten.ListeAsync<Steuersatz>();
            _artikel = Stammdatenimport.ArtikelPruefen(_datei, zuordnung, vorhanden, steuersaetze, Optionen());
            _zeilen = Zeilen(_artikel);
            allgemein = _artikel.Allgemein;
            Zusammenfassung.Text = Text(_artikel);
        }
        Allgemein.Text = string.Join("\n", allgemein);
        Allgemein.Visibility = allgemein.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Import is enabled only when there are no file-wide messages, at least one record can be
        // taken over, and nothing has been imported yet.
        ImportKnopf.IsEnabled = allgemein.Count == 0 && (_kunden?.Uebernahme.Count ?? _artikel?.Uebernahme.Count ?? 0) > 0 && !_ausgefuehrt;
        // Applies the current filter to the freshly built result rows.
        FilterGeaendert(this, new());
    }

    private static string Text<T>(Importpruefung<T> p) where T : Entitaet =>
        $"{p.Zeilen.Count} Zeilen: {p.Neu} neu, {p.Aktualisiert} aktualisieren, {p.Uebersprungen} übersprungen, {p.Fehlerhaft} fehlerhaft" +
        (p.Fehlerhaft > 0 ? " – fehlerhafte Zeilen werden nicht importiert." : "");

    private static List<Ergebniszeile> Zeilen<T>(Importpruefung<T> p) where T : Entitaet =>
        p.Zeilen.Select(z => new Ergebniszeile(z.Zeile, Stammdatenimport.Aktionstext(z.Aktion), z.Beschreibung,
            string.Join("\n", z.Fehler.Concat(z.Hinweise)), z.Fehler.Count > 0, z.Fehler.Count + z.Hinweise.Count > 0)).ToList();

    private void FilterGeaendert(object? sender, RoutedEventArgs e)
    {
        Ergebnis.ItemsSource = NurAuffaellige.IsChecked == true ? _zeilen.Where(z => z.Auffaellig).ToList() : _zeilen;
    }

    private async void OptionGeaendert(object? sender, RoutedEventArgs e)
    {
        // Rechecks only on step 3 before import. The IsLoaded guard skips events that checkboxes
        // raise while the window is still being built.
        if (IsLoaded && _schritt == 3 && !_ausgefuehrt) await Meldung.SicherAsync(PruefenAsync);
    }

    private async void Importieren(object? sender, RoutedEventArgs e)
    {
        var uebernahme = _kunden?.Uebernahme.Count ?? _artikel?.Uebernahme.Count ?? 0;
        var fehlerhaft = _kunden?.Fehlerhaft ?? _artikel?.Fehlerhaft ?? 0;
        // The user is asked to confirm only when some rows are faulty, for example "3 faulty … the
        // other 12 records".
        if (fehlerhaft > 0 && !Meldung.Frage($"{fehlerhaft} fehlerhafte Zeilen werden nicht importiert. Die übrigen {uebernahme} Datensätze trotzdem importieren?")) return;

        // Only the file name, without its folder, is recorded as the import source.
        var quelle = Path.GetFileName(_dateiname);
        // The button is disabled during the import so it can't be started twice.
        ImportKnopf.IsEnabled = false;
        if (!await Meldung.SicherAsync(async () =>
        {
            var ergebnis = _ziel == Importziel.Kunden
                ? await _daten.ImportierenAsync(_kunden!.Uebernahme, quelle)
                : await _daten.ImportierenAsync(_artikel!.Uebernahme, quelle);
            // These flags are set only after the import call has returned.
            Importiert = true;
            _ausgefuehrt = true;
            Zusammenfassung.Text = $"Import abgeschlossen: {ergebnis.Neu} neu angelegt, {ergebnis.Aktualisiert} aktualisiert.";
        })) { ImportKnopf.IsEnabled = true; return; }
        // Redrawing hides the import button and locks going back and the options.
        Anzeigen();
    }

    private void BerichtSpeichern(object? sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            FileName = $"Importbericht-{Path.GetFileNameWithoutExtension(_dateiname)}-{DateTime.Now:yyyyMMdd-HHmm}.txt",
            Filter = "Textdatei (*.txt)|*.txt",
        };
        if (dialog.ShowDialog(this) != true) return;
        // The report is built from whichever check result exists and records whether the import
        // was already carried out.
        var bericht = _kunden is not null
            ? Stammdatenimport.Bericht(_kunden, _dateiname, _ziel, DateTime.Now, _ausgefuehrt)
            : Stammdatenimport.Bericht(_artikel!, _dateiname, _ziel, DateTime.Now, _ausgefuehrt);
        System.IO.File.WriteAllText(dialog.FileName, bericht, System.Text.Encoding.UTF8);
    }

    private async void Weiter(object? sender, RoutedEventArgs e)
    {
        // Leaving step 1 requires a parsed file.
        if (_schritt == 1 && _datei is null) return;
        if (_schritt == 2)
        {
            // Looks for the first CSV column that is assigned to more than one field, for example
            // one column mapped to two different fields.
            var doppelt = Zuordnungen.Where(z => z.Spalte is not null).GroupBy(z => z.Spalte).FirstOrDefault(g => g.Count() > 1);
            if (doppelt is not null && !Meldung.Frage(
                $"Die Spalte „{_datei!.Spalten[doppelt.Key!.Value]}“ ist mehreren Feldern zugeordnet ({string.Join(", ", doppelt.Select(d => d.Feld.Name))}). Trotzdem fortfahren?"))
                return;
            _schritt = 3;
            // Step 3 is shown before the check runs, so the page is visible while the data loads.
            Anzeigen();
            await Meldung.SicherAsync(PruefenAsync);
            return;
        }
        // Only step 1 reaches this line, and it moves to step 2.
        _schritt++;
        Anzeigen();
    }

    private void Zurueck(object? sender, RoutedEventArgs e)
    {
        // After an import, the step stays where it is.
        if (_schritt > 1 && !_ausgefuehrt) _schritt--;
        Anzeigen();
    }

    /// <summary>
    /// The dialog result reports whether at least one import happened.
    /// </summary>
    private void Schliessen(object? sender, RoutedEventArgs e) => DialogResult = Importiert;

    /// <summary>Sichtbarkeit der Seiten, Schrittanzeige und Schaltflächen an den aktuellen Schritt anpassen.</summary>
    private void Anzeigen()
    {
        Seite1.Visibility = _schritt == 1 ? Visibility.Visible : Visibility.Collapsed;
        Seite2.Visibility = _schritt == 2 ? Visibility.Visible : Visibility.Collapsed;
        Seite3.Visibility = _schritt == 3 ? Visibility.Visible : Visibility.Collapsed;
        foreach (var (block, nummer) in new[] { (Schritt1, 1), (Schritt2, 2), (Schritt3, 3) })
        {
            block.FontWeight = nummer == _schritt ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal;
            block.Opacity = nummer == _schritt ? 1 : 0.6;
        }
        ZurueckKnopf.IsEnabled = _schritt > 1 && !_ausgefuehrt;
        WeiterKnopf.Visibility = _schritt < 3 ? Visibility.Visible : Visibility.Collapsed;
        // A null file or a file with no data rows both give false here.
        WeiterKnopf.IsEnabled = _datei?.Zeilen.Count > 0;
        ImportKnopf.Visibility = _schritt == 3 && !_ausgefuehrt ? Visibility.Visible : Visibility.Collapsed;
        BerichtKnopf.Visibility = _schritt == 3 ? Visibility.Visible : Visibility.Collapsed;
        // Once the import has run, the duplicate and empty-value options can no longer be changed.
        DublettenUeberspringen.IsEnabled = DublettenAktualisieren.IsEnabled = LeereWerte.IsEnabled = !_ausgefuehrt;
    }
}
