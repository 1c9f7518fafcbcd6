/*
 * Lists documents (Belege) from the data access layer with filters for type, status, year and
 * search text, and keeps a one-line summary of the result. Its commands act on the selected row:
 * opening editors, finalizing, showing or saving PDFs, sending, recording payments, duplicating
 * and deleting drafts. Changing a filter starts a reload, and a load counter drops results that
 * finish after a newer load has begun. After an action changes data, the page reloads itself and
 * usually tells the main view model through BelegeGeaendert so other pages can update.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ERechnung.App.Fenster;
using ERechnung.App.Infrastruktur;
using ERechnung.Anwendung;
using ERechnung.Core.Model;
using ERechnung.Core.Sicherheit;

namespace ERechnung.App.ViewModels;

public partial class BelegeViewModel : ObservableObject, ISeite
{
    readonly HauptViewModel _haupt;
    /// <summary>
    /// Each load takes the next number. If filter A starts load 1 and filter B then starts load 2,
    /// and load 1 finishes last, its 1 no longer equals 2 and it leaves Liste alone.
    /// </summary>
    int _ladeNr;

    IDatenzugriff Daten => _haupt.Daten;
    public bool DarfBearbeiten { get; }

    public ObservableCollection<Belegzeile> Liste { get; } = [];
    /// <summary>
    /// The first entry carries null, which LadenAsync reads as no type filter; every enum value
    /// follows with its display text.
    /// </summary>
    public IReadOnlyList<Auswahlwert> Arten { get; } = new Auswahlwert[] { new(null, "Alle Belegarten") }
        .Concat(Enum.GetValues<Belegart>().Select(a => new Auswahlwert(a, Anzeige.Text(a)))).ToList();
    public IReadOnlyList<Auswahlwert> Stati { get; } = new Auswahlwert[] { new(null, "Alle Status") }
        .Concat(Enum.GetValues<Belegstatus>().Select(s => new Auswahlwert(s, Anzeige.Text(s)))).ToList();
    /// <summary>
    /// Holds the current year and the seven before it, so if Today.Year is Y the entries run from Y
    /// down to Y-7.
    /// </summary>
    public IReadOnlyList<Auswahlwert> Jahre { get; } = new Auswahlwert[] { new(null, "Alle Jahre") }
        .Concat(Enumerable.Range(0, 8).Select(i => DateTime.Today.Year - i).Select(j => new Auswahlwert(j, j.ToString()))).ToList();

    [ObservableProperty] private Belegzeile? _auswahl;
    [ObservableProperty] private object? _art;      // null = alle
    /// <summary>
    /// Holds whatever value the chosen entry carries; LadenAsync ignores anything that isn't a
    /// Belegstatus.
    /// </summary>
    [ObservableProperty] private object? _belegstatus;
    [ObservableProperty] private object? _jahr;
    [ObservableProperty] private string _suche = "";
    [ObservableProperty] private string _zusammenfassung = "";

    public BelegeViewModel(HauptViewModel haupt)
    {
        _haupt = haupt;
        // Worked out once from the user's role when the page is built.
        DarfBearbeiten = Rechte.Darf(haupt.Daten.Benutzer.Rolle, Recht.BelegeBearbeiten);
    }

    /// <summary>
    /// IstAngebot is derived from Auswahl and has no notification of its own.
    /// </summary>
    partial void OnAuswahlChanged(Belegzeile? value) => OnPropertyChanged(nameof(IstAngebot));
    /// <summary>
    /// The reload is started without being awaited, so a later filter change can overtake it;
    /// _ladeNr settles which result is shown.
    /// </summary>
    partial void OnArtChanged(object? value) => _ = Meldung.SicherAsync(LadenAsync);
    partial void OnBelegstatusChanged(object? value) => _ = Meldung.SicherAsync(LadenAsync);
    partial void OnJahrChanged(object? value) => _ = Meldung.SicherAsync(LadenAsync);

    [RelayCommand]
    public async Task LadenAsync()
    {
        var nr = ++_ladeNr;
        // The rebuilt list holds new row objects, so the selection is found again by Id; if that
        // Id is gone, Auswahl becomes null.
        var alteAuswahl = Auswahl?.Id;
        var filter = new Belegfilter
        {
            Art = Art is Belegart a ? a : null,
            Status = Belegstatus is Belegstatus s ? s : null,
            Jahr = Jahr is int j ? j : null,
            Suchtext = string.IsNullOrWhiteSpace(Suche) ? null : Suche
        };
        var liste = await Daten.BelegeAsync(filter);
        // A newer load has started meanwhile, so this result is stale.
        if (nr != _ladeNr) return;
        Liste.Clear();
        foreach (var b in liste) Liste.Add(b);
        Auswahl = Liste.FirstOrDefault(z => z.Id == alteAuswahl);
        // The count covers every row, but the gross sum covers only finalized rows: three rows,
        // two finalized at 100 and 50, give "3 Belege · festgeschrieben: 2" and a sum of 150.
        var festgeschrieben = liste.Where(z => z.IstFestgeschrieben).ToList();
        Zusammenfassung = $"{liste.Count} Belege · festgeschrieben: {festgeschrieben.Count} · Summe brutto (festgeschrieben): {Anzeige.Euro(festgeschrieben.Sum(z => z.SummeBrutto))}";
    }

    [RelayCommand]
    async Task NeuAsync()
    {
        var dialog = new NeuerBelegFenster(Daten) { Owner = Application.Current.MainWindow };
        if (dialog.ShowDialog() != true) return;
        // Project invoices need a second dialog. Its prefilled result goes straight to the editor
        // without NeuerBelegAsync, and cancelling either dialog opens nothing.
        if (dialog.Belegart is Belegart.Abschlagsrechnung or Belegart.Schlussrechnung or Belegart.Teilschlussrechnung)
        {
            var projekt = new ProjektBelegFenster(Daten, dialog.Belegart, dialog.KundeId) { Owner = Application.Current.MainWindow };
            if (projekt.ShowDialog() == true && projekt.Ergebnis is { } vorbelegt)
                await _haupt.OeffnenAsync(new BelegEditorViewModel(_haupt, vorbelegt));
            return;
        }
        await Meldung.SicherAsync(async () =>
        {
            // Every other type is created through the data layer first and then opened in an
            // editor.
            var neu = await Daten.NeuerBelegAsync(dialog.Belegart, dialog.KundeId);
            await _haupt.OeffnenAsync(new BelegEditorViewModel(_haupt, neu));
        });
    }

    [RelayCommand]
    async Task OeffnenAsync()
    {
        if (Auswahl is not { } z) return;
        await Meldung.SicherAsync(async () =>
        {
            var beleg = await Daten.BelegLadenAsync(z.Id);
            await _haupt.OeffnenAsync(new BelegEditorViewModel(_haupt, beleg));
        });
    }

    [RelayCommand]
    async Task FestschreibenAsync()
    {
        if (Auswahl is not { } z || z.IstFestgeschrieben) return;
        // Finalizing from the list would pass over edits still pending in an open tab, so those
        // are sent back to the tab.
        if (_haupt.OffenerEditor(z.Id) is { IstGeaendert: true })
        {
            Meldung.Info("Dieser Beleg ist in einem Tab geöffnet und hat ungespeicherte Änderungen. Bitte dort speichern oder festschreiben.");
            return;
        }
        if (!Meldung.Frage($"{Anzeige.Text(z.Art)} für {z.Kunde} jetzt festschreiben?\n\n" +
                           "Dabei wird die Belegnummer vergeben, PDF/A und E-Rechnung werden erzeugt und unveränderbar archiviert. " +
                           "Danach sind keine Änderungen mehr möglich (nur noch Storno/Korrektur)."))
            return;
        await Meldung.SicherAsync(async () =>
        {
            var b = await Daten.FestschreibenAsync(z.Id);
            // The list is reloaded first, then any open tab, then other pages are told.
            await LadenAsync();
            await _haupt.BelegNeuLadenAsync(z.Id);   // falls er doch in einem Tab offen war: nachziehen
            _haupt.BelegeGeaendert(this);
            Meldung.Info($"{Anzeige.Text(b.Art)} {b.Nummer} wurde festgeschrieben und archiviert.");
        });
    }

    [RelayCommand]
    async Task AnzeigenAsync()
    {
        if (Auswahl is not { } z) return;
        await Meldung.SicherAsync(async () =>
        {
            byte[] pdf;
            // A finalized document shows its archived PDF; a draft is rendered fresh as a preview
            // with the full letterhead.
            if (z.IstFestgeschrieben)
            {
                var daten = await Daten.ArchivAsync(z.Id);
                pdf = daten.Pdf;
            }
            else
            {
                var beleg = await Daten.BelegLadenAsync(z.Id);
                pdf = await Daten.VorschauPdfAsync(beleg, Export.Pdf.Briefkopf.Vollstaendig);
            }
            var fenster = new PdfFenster(pdf, Anzeige.Text(z.Art) + " " + (z.Nummer ?? "(Entwurf)"), Daten, z) { Owner = Application.Current.MainWindow };
            fenster.Show();
        });
    }

    [RelayCommand]
    async Task SendenAsync()
    {
        if (Auswahl is not { } gewaehlt) return;
        var z = gewaehlt;
        // Only finalized documents go out, so a draft passes the same unsaved-tab check and a
        // confirmation, then is finalized here.
        if (!z.IstFestgeschrieben)
        {
            if (_haupt.OffenerEditor(z.Id) is { IstGeaendert: true })
            {
                Meldung.Info("Dieser Beleg ist in einem Tab geöffnet und hat ungespeicherte Änderungen. Bitte dort speichern oder festschreiben.");
                return;
            }
            if (!Meldung.Frage("Nur festgeschriebene Belege können versendet werden (damit genau das archivierte Original ankommt).\n\nJetzt festschreiben und anschließend senden?")) return;
            // SicherAsync's boolean result decides whether sending continues after finalizing.
            if (!await Meldung.SicherAsync(async () => { await Daten.FestschreibenAsync(z.Id); await LadenAsync(); await _haupt.BelegNeuLadenAsync(z.Id); _haupt.BelegeGeaendert(this); })) return;
            // The reloaded row carries the new number and state. The old row is kept if the
            // current filters leave the document out.
            z = Liste.FirstOrDefault(x => x.Id == z.Id) ?? z;
        }
        var fenster = new VersandFenster(Daten, z) { Owner = Application.Current.MainWindow };
        // The list reloads only when the send dialog is confirmed.
        if (fenster.ShowDialog() == true) await LadenAsync();
    }

    [RelayCommand]
    async Task DuplizierenAsync()
    {
        // Reloads only when the helper reports success and this page is still the main view
        // model's current page.
        if (Auswahl is { } z && await Belegaktionen.DuplizierenAsync(_haupt, z))
            if (_haupt.Aktuell == this) await LadenAsync();
    }

    [RelayCommand]
    async Task NeuBearbeitenAsync()
    {
        if (Auswahl is { } z && await Belegaktionen.NeuBearbeitenAsync(_haupt, z))
            if (_haupt.Aktuell == this) await LadenAsync();
    }

    [RelayCommand]
    async Task ZahlungAsync()
    {
        if (Auswahl is not { } z) return;
        // Drafts and rows with a payable amount of zero or less are refused.
        if (!z.IstFestgeschrieben || z.Zahlbetrag <= 0)
        {
            Meldung.Info("Zahlungen können nur für festgeschriebene Rechnungen mit offenem Betrag erfasst werden.");
            return;
        }
        var fenster = new ZahlungFenster(Daten, z) { Owner = Application.Current.MainWindow };
        fenster.ShowDialog();
        // The reload depends on the dialog's Gebucht flag, not on ShowDialog's result.
        if (fenster.Gebucht)
        {
            await LadenAsync();
            _haupt.BelegeGeaendert(this);
        }
    }

    [RelayCommand]
    async Task AngenommenAsync()
    {
        // The enum is written with its namespace because inside this class Belegstatus names the
        // object-typed filter property.
        if (Auswahl is { } z && await Belegaktionen.AngebotsstatusAsync(Daten, z, ERechnung.Core.Model.Belegstatus.Angenommen)) await LadenAsync();
    }

    [RelayCommand]
    async Task AbgelehntAsync()
    {
        if (Auswahl is { } z && await Belegaktionen.AngebotsstatusAsync(Daten, z, ERechnung.Core.Model.Belegstatus.Abgelehnt)) await LadenAsync();
    }

    public bool IstAngebot => Auswahl?.Art == Belegart.Angebot;

    [RelayCommand]
    void Drucken()
    {
        if (Auswahl is not { } z) return;
        // Printing is modal and triggers no reload.
        var dialog = new DruckFenster(Daten, z) { Owner = Application.Current.MainWindow };
        dialog.ShowDialog();
    }

    [RelayCommand]
    async Task SpeichernUnterAsync()
    {
        if (Auswahl is not { } z) return;
        // The file name is built from the document number, or from "Entwurf" for a draft.
        var basis = Festschreibung.Dateiname(z.Nummer ?? "Entwurf");
        var dialog = new Microsoft.Win32.SaveFileDialog { FileName = basis + ".pdf", Filter = "PDF (*.pdf)|*.pdf" };
        if (dialog.ShowDialog() != true) return;
        await Meldung.SicherAsync(async () =>
        {
            if (z.IstFestgeschrieben)
            {
                var daten = await Daten.ArchivAsync(z.Id);
                await File.WriteAllBytesAsync(dialog.FileName, daten.Pdf);
                // The archived XML, when present, is written next to the PDF under the same base
                // name, so "Beleg.pdf" gets "Beleg.xml".
                if (daten.Xml is not null) await File.WriteAllBytesAsync(Path.ChangeExtension(dialog.FileName, ".xml"), daten.Xml);
            }
            else
            {
                var beleg = await Daten.BelegLadenAsync(z.Id);
                var pdf = await Daten.VorschauPdfAsync(beleg, Export.Pdf.Briefkopf.Vollstaendig);
                await File.WriteAllBytesAsync(dialog.FileName, pdf);
            }
        });
    }

    [RelayCommand]
    async Task LoeschenAsync()
    {
        // Only drafts can be deleted; finalized rows return without a message.
        if (Auswahl is not { } z || z.IstFestgeschrieben) return;
        if (!Meldung.Frage(_haupt.OffenerEditor(z.Id) is null
            ? "Diesen Entwurf wirklich löschen?"
            : "Diesen Entwurf wirklich löschen? Sein geöffneter Tab wird dabei geschlossen."))
            return;
        await Meldung.SicherAsync(async () =>
        {
            // The tab is closed only after the delete has gone through, then other pages are told
            // and the list reloads.
            await Daten.BelegLoeschenAsync(z.Id);
            _haupt.BelegTabEntfernen(z.Id);
            _haupt.BelegeGeaendert(this);
            await LadenAsync();
        });
    }

    public async Task ZeigenAsync(int belegId, string? nummer)
    {
        // Each filter that actually changes starts its own reload; the explicit reload below gets
        // a higher number, so its result replaces theirs.
        Art = null; Belegstatus = null; Jahr = null;
        Suche = nummer ?? "";
        await LadenAsync();
        // If the document isn't in the result, the selection LadenAsync restored stays.
        Auswahl = Liste.FirstOrDefault(b => b.Id == belegId) ?? Auswahl;
    }
}
