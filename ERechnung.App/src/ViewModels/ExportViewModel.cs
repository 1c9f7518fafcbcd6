/*
 * Drives the export page that sends invoice documents to the tax office as DATEV or Simba files.
 * The constructor builds fixed lists of export kinds and period presets, and LadenAsync fills the
 * settings fields from storage, picks defaults and loads the protocol and preview. Changing the
 * kind, dates or the already-exported flag reloads the preview through Neu, and a running counter
 * discards answers that are no longer current. Exporting builds an Exportauftrag from the same
 * fields as the preview, saves the result to the configured folder, then reloads protocol and
 * preview.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ERechnung.App.Infrastruktur;
using ERechnung.Anwendung;
using ERechnung.Core.Export;
using ERechnung.Core.Model;
using ERechnung.Core.Sicherheit;

namespace ERechnung.App.ViewModels;

/// <summary>Export ins Steuerbüro (DATEV-Belegtransfer-XML online, DATEV-EXTF-Stapel oder Simba).</summary>
public partial class ExportViewModel : ObservableObject, ISeite
{
    private readonly HauptViewModel _haupt;
    public ExportViewModel(HauptViewModel haupt)
    {
        _haupt = haupt;
        // Computed once here from the user's role, so a role change is not seen until a new
        // instance is built.
        DarfExportieren = Rechte.Darf(_haupt.Daten.Benutzer.Rolle, Recht.Buchhaltung);
        // Two entries share Exportziel.Simba and differ only in the flag, which Auftrag passes on
        // as SimbaAlsExtf.
        Arten = new[]
        {
            new Exportart("DATEV Belegtransfer (XML-Schnittstelle online, ZIP)", Exportziel.DatevXmlOnline, false,
                "ZIP mit Rechnungs-PDFs und Belegsatzdaten für DATEV Belegtransfer / Unternehmen online. Empfohlen."),
            new Exportart("DATEV Buchungsstapel (EXTF-CSV) + Debitoren", Exportziel.DatevExtf, false,
                "Buchungsstapel und Debitoren-Stammdaten im DATEV-Format für den Import in DATEV Rechnungswesen (ohne Belegbilder)."),
            new Exportart("Simba (ZIP, DATEV XML online)", Exportziel.Simba, false,
                "Import in Simba: Zentrale Dienste → Datenverwaltung → Buchungsdatenimport, Register „1 Schnittstellendaten“, Art „DATEV Unternehmen online XML, Dokumententyp invoice“, Quelldatei = die ZIP-Datei (nicht entpacken)."),
            new Exportart("Simba (EXTF-Buchungsstapel)", Exportziel.Simba, true,
                "Nur Buchungen im DATEV-CSV-Format über den DATEV-Import von Simba."),
        };
        // Quarter start is (month − 1) / 3 * 3 + 1; for May, (5 − 1) / 3 * 3 + 1 = 4, so the
        // current quarter runs April 1 to June 30 and the previous one January 1 to March 31.
        // "Vormonat" in January steps back to December 1 of the prior year through AddMonths.
        // "frei" has no calculation, so the hand-entered Von and Bis stay unchanged.
        Zeitraeume = new[]
        {
            new Zeitraumwahl("Vormonat", h => { var m = new DateOnly(h.Year, h.Month, 1).AddMonths(-1); return (m, m.AddMonths(1).AddDays(-1)); }),
            new Zeitraumwahl("Aktueller Monat", h => { var m = new DateOnly(h.Year, h.Month, 1); return (m, m.AddMonths(1).AddDays(-1)); }),
            new Zeitraumwahl("Vorquartal", h => { var q = new DateOnly(h.Year, (h.Month - 1) / 3 * 3 + 1, 1).AddMonths(-3); return (q, q.AddMonths(3).AddDays(-1)); }),
            new Zeitraumwahl("Aktuelles Quartal", h => { var q = new DateOnly(h.Year, (h.Month - 1) / 3 * 3 + 1, 1); return (q, q.AddMonths(3).AddDays(-1)); }),
            new Zeitraumwahl("Vorjahr", h => (new DateOnly(h.Year - 1, 1, 1), new DateOnly(h.Year - 1, 12, 31))),
            new Zeitraumwahl("Aktuelles Jahr", h => (new DateOnly(h.Year, 1, 1), new DateOnly(h.Year, 12, 31))),
            new Zeitraumwahl("frei", null),
        };
    }

    /// <summary>
    /// Reads through the main view model on each access rather than holding its own reference.
    /// </summary>
    private IDatenzugriff Daten => _haupt.Daten;

    public bool DarfExportieren { get; }
    public IReadOnlyList<Exportart> Arten { get; }
    public IReadOnlyList<Zeitraumwahl> Zeitraeume { get; }
    public ObservableCollection<Exportzeile> Zeilen { get; } = new();
    public ObservableCollection<Exportsumme> Summen { get; } = new();
    public ObservableCollection<Exportprotokoll> Protokolle { get; } = new();
    public IReadOnlyList<Zeilenbildung> Zeilenbildungen { get; } = Enum.GetValues<Zeilenbildung>();
    public IReadOnlyList<Buchungstextquelle> Buchungstexte { get; } = Enum.GetValues<Buchungstextquelle>();

    [ObservableProperty] private Exportart? _art;
    [ObservableProperty] private Zeitraumwahl? _zeitraum;
    [ObservableProperty] private DateTime _von;
    [ObservableProperty] private DateTime _bis;
    [ObservableProperty] private bool _bereitsExportierte;
    [ObservableProperty] private bool _fehlerhafteAuslassen;
    [ObservableProperty] private string _hinweise = "";
    [ObservableProperty] private string _zusammenfassung = "";
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private string? _letzterOrdner;

    // Einstellungen
    [ObservableProperty] private string? _exportordner;
    [ObservableProperty] private string? _simbaExportordner;
    [ObservableProperty] private string _ordnerbezeichnung = "Ausgangsrechnungen";
    [ObservableProperty] private bool _ablagestruktur = true;
    [ObservableProperty] private Zeilenbildung _zeilenbildung;
    [ObservableProperty] private Buchungstextquelle _buchungstext;
    [ObservableProperty] private bool _kontierungMitliefern = true;
    [ObservableProperty] private bool _zahlungsauftragFalse;
    [ObservableProperty] private bool _belegbilderMitliefern = true;
    [ObservableProperty] private string _stapelbezeichnung = "Ausgangsrechnungen";
    [ObservableProperty] private bool _stapelFestschreiben;
    [ObservableProperty] private string? _diktatkuerzel;

    private bool _laedt;
    /// <summary>
    /// Raised by every preview call; an answer whose number no longer matches is dropped, so only
    /// the latest request fills the lists.
    /// </summary>
    private int _vorschauNr;

    partial void OnArtChanged(Exportart? value) => Neu();

    partial void OnZeitraumChanged(Zeitraumwahl? value)
    {
        if (value?.Berechne is null) return;
        // Setting Von and then Bis fires two previews; the first is dropped by the counter check
        // in VorschauAsync.
        var (von, bis) = value.Berechne(DateOnly.FromDateTime(DateTime.Today));
        (Von, Bis) = (von.ToDateTime(TimeOnly.MinValue), bis.ToDateTime(TimeOnly.MinValue));
    }

    partial void OnVonChanged(DateTime value) => Neu();
    partial void OnBisChanged(DateTime value) => Neu();
    partial void OnBereitsExportierteChanged(bool value) => Neu();

    public async Task LadenAsync()
    {
        // Suppresses Neu while the settings and defaults below are assigned, since setting
        // Zeitraum also sets Von and Bis; one explicit preview runs afterwards instead.
        _laedt = true;
        try
        {
            var e = await Daten.ExporteinstellungenAsync();
            (Exportordner, SimbaExportordner, Ordnerbezeichnung, Ablagestruktur, Zeilenbildung, Buchungstext, KontierungMitliefern, ZahlungsauftragFalse, BelegbilderMitliefern, Stapelbezeichnung, StapelFestschreiben, Diktatkuerzel)
                = (e.Exportordner, e.SimbaExportordner, e.Ordnerbezeichnung, e.Ablagestruktur, e.Zeilenbildung, e.Buchungstext, e.KontierungMitliefern, e.ZahlungsauftragFalse, e.BelegbilderMitliefern, e.Stapelbezeichnung, e.StapelFestschreiben, e.Diktatkuerzel);
            // Defaults are set only when empty, so a reload keeps the user's earlier choice.
            Art ??= Arten[0];
            Zeitraum ??= Zeitraeume[0];
        }
        finally { _laedt = false; }
        await ProtokollLadenAsync();
        await VorschauAsync();
    }

    /// <summary>
    /// Fire-and-forget; errors are left to Meldung.SicherAsync because nothing awaits the task.
    /// </summary>
    private void Neu() { if (!_laedt) _ = Meldung.SicherAsync(VorschauAsync); }

    /// <summary>
    /// Falls back to the DATEV XML target when no kind is chosen, so a preview still works before
    /// LadenAsync has set Art.
    /// </summary>
    private Exportauftrag Auftrag() => new(
        Art?.Ziel ?? Exportziel.DatevXmlOnline, DateOnly.FromDateTime(Von), DateOnly.FromDateTime(Bis))
    {
        BereitsExportierteEinbeziehen = BereitsExportierte,
        FehlerhafteAuslassen = FehlerhafteAuslassen,
        SimbaAlsExtf = Art?.SimbaAlsExtf == true,
    };

    [RelayCommand]
    private async Task VorschauAsync()
    {
        // Incremented before the date check, so an invalid range also outdates any preview still
        // in flight, while the previous rows stay shown.
        var nr = ++_vorschauNr;
        if (Bis < Von) { Hinweise = "Das Ende des Zeitraums liegt vor dem Beginn."; return; }
        var v = await Daten.ExportVorschauAsync(Auftrag());
        if (nr != _vorschauNr) return;
        Zeilen.Clear();
        foreach (var z in v.Zeilen) Zeilen.Add(z);
        Summen.Clear();
        foreach (var s in v.Summen) Summen.Add(s);
        var im = v.Zeilen.Where(z => z.Enthalten).ToList();
        // Counts only rows already handed over and left out; rows already exported but included
        // again are counted in the transferred total.
        var bereits = v.Zeilen.Count(z => z.BereitsExportiert && !z.Enthalten);
        var fehler = v.Zeilen.Count(z => z.Fehler);
        Zusammenfassung = $"{im.Count} von {v.Zeilen.Count} Belegen werden übertragen · Summe {Anzeige.Euro(im.Sum(z => z.Betrag))}"
                          + (bereits > 0 ? $" · {bereits} bereits übergeben" : "")
                          + (fehler > 0 ? $" · {fehler} mit Fehlern" : "");
        Hinweise = string.Join("\n", v.Allgemein);
    }

    [RelayCommand]
    private async Task ExportierenAsync()
    {
        if (Art is null) return;
        // Asks for confirmation only when a previously exported row is included again, since that
        // could book it twice.
        if (Zeilen.Any(z => z.BereitsExportiert && z.Enthalten)
            && !Meldung.Frage("Einige Belege wurden bereits an dieses Ziel übergeben. Ein erneuter Export kann zu Doppelbuchungen führen. Trotzdem exportieren?"))
            return;
        await Meldung.SicherAsync(async () =>
        {
            var erg = await Daten.ExportierenAsync(Auftrag());
            // The target folder comes from stored settings, not from the fields on this page, so
            // unsaved folder edits do not apply until EinstellungenSpeichernAsync runs.
            var einst = await Daten.ExporteinstellungenAsync();
            var dateien = erg.Speichern(Exportergebnis.Standardordner(einst, Art.Ziel));
            // Remembered so OrdnerOeffnen opens the folder of the last export first.
            LetzterOrdner = Path.GetDirectoryName(dateien[0]);
            Status = $"{erg.Anzahl} Belege ({Anzeige.Euro(erg.Summe)}) exportiert"
                     + (erg.Ausgelassen > 0 ? $", {erg.Ausgelassen} fehlerhafte ausgelassen" : "")
                     + ".";
            Meldung.Info(Status + "\n\n" + string.Join("\n", dateien)
                + (Art.Ziel == Exportziel.Simba && !Art.SimbaAlsExtf ? "\n\nIn Simba die ZIP-Datei unverändert (nicht entpackt) einlesen." : ""));
            await ProtokollLadenAsync();
            await VorschauAsync();
        });
    }

    [RelayCommand]
    private void OrdnerOeffnen()
    {
        // Order: last export folder, then the Simba folder when Simba is chosen, then the general
        // folder, then a fixed subfolder under Documents.
        var ordner = LetzterOrdner
                     ?? (Art?.Ziel == Exportziel.Simba ? SimbaExportordner : null)
                     ?? Exportordner
                     ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "OBVOLIN-Kontor-Export");
        if (Directory.Exists(ordner))
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{ordner}\"") { UseShellExecute = true });
        else
            Meldung.Info("Der Ordner existiert noch nicht:\n" + ordner);
    }

    private async Task ProtokollLadenAsync()
    {
        Protokolle.Clear();
        foreach (var p in await Daten.ExportprotokolleAsync()) Protokolle.Add(p);
    }

    [RelayCommand]
    private void OrdnerWaehlen(string? welcher)
    {
        // Only the argument "Simba" sets the Simba folder; any other value, null included, sets
        // the general export folder.
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Exportordner wählen" };
        if (dialog.ShowDialog() != true) return;
        if (welcher == "Simba") SimbaExportordner = dialog.FolderName;
        else Exportordner = dialog.FolderName;
    }

    [RelayCommand]
    private async Task EinstellungenSpeichernAsync()
    {
        // Optional text fields are stored as null when blank, and the two names are trimmed.
        var e = new Exporteinstellungen
        {
            Exportordner = Leer(Exportordner),
            SimbaExportordner = Leer(SimbaExportordner),
            Ordnerbezeichnung = Ordnerbezeichnung.Trim(),
            Ablagestruktur = Ablagestruktur,
            Zeilenbildung = Zeilenbildung,
            Buchungstext = Buchungstext,
            KontierungMitliefern = KontierungMitliefern,
            ZahlungsauftragFalse = ZahlungsauftragFalse,
            BelegbilderMitliefern = BelegbilderMitliefern,
            Stapelbezeichnung = Stapelbezeichnung.Trim(),
            StapelFestschreiben = StapelFestschreiben,
            Diktatkuerzel = Leer(Diktatkuerzel),
        };
        // The status line and preview are updated only when saving succeeded.
        if (await Meldung.SicherAsync(() => Daten.ExporteinstellungenSpeichernAsync(e)))
        {
            Status = $"Einstellungen gespeichert ({DateTime.Now:HH:mm:ss}).";
            // Preview is reloaded so it reflects the settings just stored.
            await VorschauAsync();
        }
    }

    /// <summary>
    /// Returns null for null, empty or whitespace input, otherwise the trimmed text.
    /// </summary>
    private static string? Leer(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
