/*
 * Loads all open-item rows once into a private list and rebuilds the visible Liste from it
 * whenever the filter, search text or date range changes, keeping the selection and the totals
 * line in step. The commands act on the ticked rows, or on the selected row when none are ticked.
 * They can book full payments, open the payment dialog, draft dunning notices per customer, open
 * the document or export the visible rows as CSV. After each booking the rows are reloaded and the
 * main view model is told that documents changed.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ERechnung.App.Fenster;
using ERechnung.App.Infrastruktur;
using ERechnung.Anwendung;
using ERechnung.Core.Mahnwesen;
using ERechnung.Core.Model;
using ERechnung.Core.Sicherheit;
using Microsoft.Win32;

namespace ERechnung.App.ViewModels;

/// <summary>Offene Posten: Forderungen, Fälligkeiten, schnelle Zahlungsbuchung.</summary>
public partial class OffenePostenViewModel : ObservableObject, ISeite
{
    private readonly HauptViewModel _haupt;

    public OffenePostenViewModel(HauptViewModel haupt)
    {
        _haupt = haupt;
        // Both rights are evaluated once from the role at construction and never recomputed.
        DarfBuchen = Rechte.Darf(_haupt.Daten.Benutzer.Rolle, Recht.Buchhaltung);
        DarfMahnen = Rechte.Darf(_haupt.Daten.Benutzer.Rolle, Recht.BelegeBearbeiten);

        Filterarten = new[]
        {
            new Auswahlwert("offen", "Offen"),
            new Auswahlwert("ueberfaellig", "Überfällig"),
            new Auswahlwert("teil", "Teilbezahlt"),
            new Auswahlwert("bezahlt", "Bezahlt"),
            new Auswahlwert("alle", "Alle"),
        };
    }

    private IDatenzugriff Daten => _haupt.Daten;
    /// <summary>
    /// Unfiltered result of the last load; Filtern only reads it, so changing a filter never
    /// queries the data source.
    /// </summary>
    private List<OpZeile> _alle = [];

    /// <summary>Darf Zahlungen buchen.</summary>
    public bool DarfBuchen { get; }

    /// <summary>Darf Mahnungen anlegen (Entwurf).</summary>
    public bool DarfMahnen { get; }

    public ObservableCollection<OpEintrag> Liste { get; } = new();
    public IReadOnlyList<Auswahlwert> Filterarten { get; }

    /// <summary>
    /// Holds a filter key; any value that is not one of the known key strings falls back to showing
    /// open items.
    /// </summary>
    [ObservableProperty] private object? _filter = "offen";
    [ObservableProperty] private string _suche = "";
    [ObservableProperty] private DateTime? _von;
    [ObservableProperty] private DateTime? _bis;
    [ObservableProperty] private OpEintrag? _auswahl;
    [ObservableProperty] private string _summen = "";
    [ObservableProperty] private string _status = "";

    /// <summary>
    /// Each of these setters re-runs Filtern at once, so the list and totals follow every keystroke
    /// or date change.
    /// </summary>
    partial void OnFilterChanged(object? value) => Filtern();
    partial void OnSucheChanged(string value) => Filtern();
    partial void OnVonChanged(DateTime? value) => Filtern();
    partial void OnBisChanged(DateTime? value) => Filtern();

    [RelayCommand]
    public async Task LadenAsync()
    {
        _alle = await Daten.OffenePostenAsync();
        Filtern();
    }

    private void Filtern()
    {
        // The selected id is kept because clearing the list drops the selection; it is restored by
        // id afterwards, or becomes null if the row was filtered out.
        var gewaehlt = Auswahl?.Z.BelegId;
        var suche = Suche.Trim();
        var gefiltert = _alle
            .Where(z => Filter as string switch
            {
                "ueberfaellig" => z.IstUeberfaellig,
                "teil" => z.IstTeilbezahlt,
                "bezahlt" => !z.IstOffen,
                "alle" => true,
                _ => z.IstOffen,
            })
            .Where(z => suche.Length == 0
                   || $"{z.Nummer} {z.Kunde} {z.Kundennummer}".Contains(suche, StringComparison.OrdinalIgnoreCase))
            .Where(z => Von is not null && z.Datum >= DateOnly.FromDateTime(Von.Value) || Von is null)
            .Where(z => Bis is not null && z.Datum <= DateOnly.FromDateTime(Bis.Value) || Bis is null)
            .ToList();

        Liste.Clear();
        foreach (var z in gefiltert) Liste.Add(new OpEintrag(z));
        Auswahl = Liste.FirstOrDefault(e => e.Z.BelegId == gewaehlt);

        // All totals cover only the filtered rows; the overdue sum is the open amount of the
        // overdue subset.
        var sumOffen = gefiltert.Sum(z => z.Offen);
        var ueberfaellig = gefiltert.Where(z => z.IstUeberfaellig).Sum(z => z.Offen);
        Summen = $"{gefiltert.Count} Rechnungen · Betrag {Anzeige.Euro(gefiltert.Sum(z => z.Zahlbetrag))} · bezahlt {Anzeige.Euro(gefiltert.Sum(z => z.Bezahlt))} · " +
                 $"offen {Anzeige.Euro(sumOffen)} · davon überfällig {Anzeige.Euro(ueberfaellig)}";
    }

    /// <summary>Markierte Posten oder, falls keiner markiert ist, die ausgewählte Zeile.</summary>
    private IReadOnlyList<OpEintrag> Gewaehlte()
    {
        var angehakt = Liste.Where(e => e.Gewaehlt).ToList();
        // Ticks take precedence, so a selected row is ignored while any row is ticked.
        return angehakt.Count > 0 ? angehakt : (Auswahl is null ? new List<OpEintrag>() : [Auswahl]);
    }

    /// <summary>
    /// Builds the row shape the payment dialog expects, filling the time field with the current
    /// moment and passing the already paid amount.
    /// </summary>
    private static Belegzeile AlsBelegzeile(OpZeile z) => new(
        z.BelegId, z.Art, z.Status, z.Nummer, z.Datum, z.Kunde, z.Kundennummer,
        z.Netto, z.Zahlbetrag, z.Zahlbetrag, z.Faelligkeit, DateTime.Now, null, null, z.Bezahlt);

    /// <summary>Hakt angehakte (bzw. die ausgewählte) Rechnung als heute vollständig bezahlt ab.</summary>
    [RelayCommand]
    private async Task BezahltAbhakenAsync()
    {
        // Ticked rows that are no longer open are dropped silently here.
        var offene = Gewaehlte().Where(e => e.Z.IstOffen).ToList();
        if (offene.Count == 0) { Meldung.Info("Bitte offene Rechnungen anhaken oder eine auswählen."); return; }
        if (!Meldung.Frage($"{offene.Count} Rechnung(en) über zusammen {Anzeige.Euro(offene.Sum(e => e.Z.Offen))} heute als vollständig bezahlt buchen?")) return;

        // Counts only bookings that returned, so the status can compare it with the number
        // attempted, e.g. "2 von 5".
        var gebucht = 0;
        await Meldung.SicherAsync(async () =>
        {
            foreach (var e in offene)
            {
                // Books exactly the remaining open amount: an invoice of 100 with 40 already paid
                // gets a payment of 60.
                await Daten.ZahlungErfassenAsync(e.Z.BelegId, new Zahlung
                {
                    Datum = DateOnly.FromDateTime(DateTime.Today),
                    Betrag = e.Z.Offen,
                    Bemerkung = "als bezahlt abgehakt (Offene Posten)",
                });
                gebucht++;
            }
        });
        await NachBuchungAsync($"{gebucht} von {offene.Count} Rechnung(en) als bezahlt gebucht.");
    }

    [RelayCommand]
    private async Task ZahlungAsync()
    {
        if (Auswahl is null) { Meldung.Info("Bitte eine Rechnung auswählen."); return; }
        var fenster = new ZahlungFenster(Daten, AlsBelegzeile(Auswahl.Z)) { Owner = System.Windows.Application.Current.MainWindow };
        fenster.ShowDialog();
        // The list is reloaded only when the dialog reports that it booked something.
        if (fenster.Gebucht) await NachBuchungAsync("Gebucht.");
    }

    private async Task NachBuchungAsync(string meldung)
    {
        // Reload first so the list shows new amounts, then notify the main view model, then set
        // the status text.
        await LadenAsync();
        _haupt.BelegeGeaendert(this);
        Status = meldung;
    }

    /// <summary>Legt für die angehakten (bzw. die ausgewählte) fälligen Rechnungen je Kunde einen Mahnungs-Entwurf an.</summary>
    [RelayCommand]
    private async Task RestAnmahnenAsync()
    {
        var gewaehlt = Gewaehlte().Where(e => e.Z.IstOffen).ToList();
        if (gewaehlt.Count == 0) { Meldung.Info("Bitte offene Rechnungen anhaken oder eine auswählen."); return; }

        var heute = DateOnly.FromDateTime(DateTime.Today);
        // Keyed by invoice id; ToDictionary throws if the proposals contain the same id twice.
        var vorschlaege = (await Daten.MahnvorschlaegeAsync(heute)).ToDictionary(v => v.RechnungId);
        // Only chosen invoices that have a dunning proposal for today count as dunnable; the rest
        // are counted as not yet due.
        var mahnbar = gewaehlt.Where(e => vorschlaege.ContainsKey(e.Z.BelegId)).Select(e => vorschlaege[e.Z.BelegId]).ToList();
        var nichtFaellig = gewaehlt.Count - mahnbar.Count;
        if (mahnbar.Count == 0)
        {
            Meldung.Info("Die gewählten Beträge sind noch nicht fällig (oder nur einbehalten). Sie erscheinen nach Fälligkeit hier und im Mahnwesen.");
            return;
        }

        var e = await Daten.MahneinstellungenAsync();
        var erstellt = new List<Beleg>();
        await Meldung.SicherAsync(async () =>
        {
            // One draft per customer: grouped by customer id, or by customer name when there is no
            // id.
            foreach (var gruppe in mahnbar.GroupBy(v => v.KundeId?.ToString() ?? v.Kunde))
            {
                // Each invoice gives its proposed next stage, or else its current stage plus one
                // capped at the highest configured stage; the group uses the lowest. Example: next
                // stage 3 and current stage 1 without proposal give 3 and 2, so stage 2.
                var stufe = gruppe.Min(v => v.NaechsteStufe?.Stufe ?? Math.Min((v.AktuelleStufe ?? -1) + 1, e.Stufen.Max(s => s.Stufe)));
                var st = e.Stufen.First(x => x.Stufe == stufe);
                // Fee and flat charge become flags when the stage amount is positive; the interest
                // value is passed unchanged.
                erstellt.Add(await Daten.MahnungErstellenAsync(new Mahnauftrag(
                    gruppe.Select(v => v.RechnungId).ToList(), stufe, st.Gebuehr > 0, st.Zinsen, st.Pauschale > 0, heute)));
            }
        });
        if (nichtFaellig > 0) Meldung.Info($"{nichtFaellig} der gewählten Rechnung(en) sind noch nicht fällig und wurden nicht angemahnt.");

        // A single draft is opened directly; several are each opened and summarised in the status;
        // none opens nothing.
        if (erstellt.Count == 1)
            await _haupt.OeffnenAsync(new BelegEditorViewModel(_haupt, erstellt[0]));
        else if (erstellt.Count > 1)
        {
            foreach (var beleg in erstellt) await _haupt.OeffnenAsync(new BelegEditorViewModel(_haupt, beleg));
            Status = $"{erstellt.Count} Mahnungen als Entwurf angelegt (je Kunde eine).";
        }
        _haupt.BelegeGeaendert(this);
    }

    [RelayCommand]
    private async Task BelegOeffnenAsync()
    {
        if (Auswahl is null) return;
        // The selection is captured before awaiting, so a selection change during loading cannot
        // swap the document.
        var auswahl = Auswahl;
        await Meldung.SicherAsync(async () =>
            await _haupt.OeffnenAsync(new BelegEditorViewModel(_haupt, await Daten.BelegLadenAsync(auswahl.Z.BelegId))));
    }

    [RelayCommand]
    private async Task ExportierenAsync()
    {
        var dialog = new SaveFileDialog { FileName = $"Offene-Posten_{DateTime.Today:yyyy-MM-dd}.csv", Filter = "CSV-Datei (*.csv)|*.csv" };
        if (dialog.ShowDialog() != true) return;
        // German culture gives comma decimals and day.month.year dates, which fit the semicolon
        // separator.
        var kultur = CultureInfo.GetCultureInfo("de-DE");
        var sb = new StringBuilder("Belegart;Nummer;Datum;Kundennummer;Kunde;Betrag;Bezahlt;Einbehalten;Offen;Fällig;Tage überfällig;Mahnstufe;Status\r\n");
        // Exports only the currently filtered rows, in list order.
        foreach (var z in Liste.Select(e => e.Z))
            sb.Append(string.Join(';', Feld(Anzeige.Text(z.Art)), Feld(z.Nummer), z.Datum.ToString("dd.MM.yyyy", kultur),
                Feld(z.Kundennummer), Feld(z.Kunde), z.Zahlbetrag.ToString("0.00", kultur), z.Bezahlt.ToString("0.00", kultur),
                z.Einbehalten.ToString("0.00", kultur), z.Offen.ToString("0.00", kultur), z.Faelligkeit.ToString("dd.MM.yyyy", kultur),
                z.TageUeberfaellig, z.Mahnstufe?.ToString() ?? "", Feld(Anzeige.Text(z.Status)))).Append("\r\n");
        // UTF8Encoding(true) writes a byte order mark so spreadsheet programs detect UTF-8 and
        // show umlauts correctly.
        await Meldung.SicherAsync(() => File.WriteAllTextAsync(dialog.FileName, sb.ToString(), new UTF8Encoding(true)));
        Status = "Exportiert: " + dialog.FileName;
    }

    /// <summary>
    /// Quotes a value only if it contains a semicolon or quote, doubling inner quotes: Müller
    /// "GmbH" becomes "Müller ""GmbH"""; null becomes an empty field.
    /// </summary>
    internal static string Feld(string? s) => s is not null && (s.Contains(';') || s.Contains('"'))
        ? "\"" + s.Replace("\"", "\"\"") + "\"" : s ?? "";
}
