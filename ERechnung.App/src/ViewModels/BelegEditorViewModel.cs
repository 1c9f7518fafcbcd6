/*
 * Drives the editor tab for one document (Beleg). LadenAsync pulls firm data, tax rates,
 * customers, payment terms, text blocks, articles, links, partial invoices and bank accounts from
 * the data access, wraps each stored position in a PositionViewModel and then recalculates. The
 * _laedt flag stays true while loading, so the many property-changed handlers (customer, payment
 * term, account, service period fields) neither write into the Beleg nor mark it changed. Every
 * edit path ends in Neuberechnen, which copies the Positionen collection back into
 * Beleg.Positionen, renumbers it and mirrors numbers, row totals, the totals block and the payment
 * info into bindable properties. Saving, finalising, sending and reloading each replace Beleg with
 * the stored version and run LadenAsync again, so the view then shows the persisted state.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ERechnung.Anwendung;
using ERechnung.App.Fenster;
using ERechnung.App.Infrastruktur;
using ERechnung.Core.Belege;
using ERechnung.Core.Berechnung;
using ERechnung.Core.Model;
using ERechnung.Core.Sicherheit;
using ERechnung.Core.Texte;
using ERechnung.Export.Pdf;

namespace ERechnung.App.ViewModels;

/// <summary>
/// Der Beleg-Editor – das Herzstück. Eine lebende Vorschau unten, die bei jeder
/// Eingabe neu berechnet wird (<see cref="Neuberechnen"/>).
/// </summary>
public partial class BelegEditorViewModel : ObservableObject, ISeite, ITabInhalt
{
    /// <summary>
    /// Source of Daten; it is told through BelegeGeaendert after saves, and it opens and closes
    /// editor tabs.
    /// </summary>
    private readonly HauptViewModel _haupt;
    private IDatenzugriff Daten => _haupt.Daten;
    /// <summary>
    /// Starts true, so handlers that fire before the first LadenAsync finishes do nothing;
    /// Neuberechnen and Geaendert also return early while it is set.
    /// </summary>
    private bool _laedt = true;

    /// <summary>
    /// Replaced in LadenAsync; its Kontenrahmen is passed whenever a tax rate or article is applied
    /// to a position.
    /// </summary>
    public Firma Firma { get; private set; } = new();
    public ObservableCollection<PositionViewModel> Positionen { get; } = new();
    /// <summary>
    /// A plain list, so LadenAsync raises PropertyChanged for it by hand after replacing it.
    /// </summary>
    public List<Steuersatz> Steuersaetze { get; private set; } = new();
    public ObservableCollection<Kunde> Kunden { get; } = new();
    public ObservableCollection<Zahlungsbedingung> Zahlungsbedingungen { get; } = new();
    public ObservableCollection<Textbaustein> Kopftexte { get; } = new();
    public ObservableCollection<Textbaustein> Fusstexte { get; } = new();
    public ObservableCollection<Textbaustein> FreieTexte { get; } = new();
    public ObservableCollection<Pruefmeldung> Meldungen { get; } = new();
    /// <summary>
    /// Label/amount pairs for the totals block, cleared and rebuilt completely by every
    /// Neuberechnen.
    /// </summary>
    public ObservableCollection<KeyValuePair<string, string>> Summenzeilen { get; } = new();

    /// <summary>
    /// Replaced wholesale after save, finalise, send and reload; derived properties are refreshed
    /// through AlleNeuAnzeigen.
    /// </summary>
    [ObservableProperty] private Beleg _beleg;
    [ObservableProperty] private PositionViewModel? _auswahlPosition;
    [ObservableProperty] private Kunde? _kunde;
    [ObservableProperty] private Zahlungsbedingung? _zahlungsbedingung;
    [ObservableProperty] private string _artikelsuche = "";
    [ObservableProperty] private bool _vorschlaegeOffen;
    public ObservableCollection<Artikel> Vorschlaege { get; } = new();
    public ObservableCollection<Artikel> Artikelliste { get; } = new();
    public ObservableCollection<Belegverweis> Verknuepfungen { get; } = new();
    public ObservableCollection<AbschlagAuswahl> Abschlaege { get; } = new();

    [ObservableProperty] private string _zahlungsinfo = "";
    [ObservableProperty] private bool _istGeaendert;
    [ObservableProperty] private string _status = "";
    /// <summary>
    /// Random per instance, so two unsaved new documents still get different tab keys in
    /// Schluessel.
    /// </summary>
    private readonly Guid _neuId = Guid.NewGuid();

    public BelegEditorViewModel(HauptViewModel haupt, Beleg beleg)
    {
        _haupt = haupt;
        _beleg = beleg;
    }

    /// <summary>
    /// Only final and partial-final invoices load the Abschlaege list in LadenAsync.
    /// </summary>
    public bool IstSchluss => Beleg.Art is Belegart.Schlussrechnung or Belegart.Teilschlussrechnung;
    public bool IstAngebot => Beleg.Art == Belegart.Angebot;

    public IReadOnlyList<KeyValuePair<string, string>> Einheiten => Anzeige.Einheiten;
    /// <summary>
    /// A read-only tab never reports unsaved changes to the tab host, even when IstGeaendert
    /// happens to be true.
    /// </summary>
    bool ITabInhalt.IstGeaendert => IstGeaendert && !NurLesen;

    /// <summary>
    /// True when the document is finalised or the user's role lacks the edit right; nearly every
    /// mutating method checks it first and returns.
    /// </summary>
    public bool NurLesen => Beleg.IstFestgeschrieben || !Rechte.Darf(Daten.Benutzer.Rolle, Recht.BelegeBearbeiten);
    public bool Bearbeitbar => !NurLesen;
    /// <summary>
    /// Example: a draft with Id 0 reads "&lt;type text&gt; – Entwurf (neu)"; a finalised one shows
    /// its number instead.
    /// </summary>
    public string Titel => Beleg.IstFestgeschrieben
        ? Anzeige.Text(Beleg.Art) + " " + Beleg.Nummer
        : Anzeige.Text(Beleg.Art) + " – Entwurf" + (Beleg.Id == 0 ? " (neu)" : "");

    /// <summary>
    /// Example: Id 42 gives "Beleg:42". The key changes when a new document is first saved, because
    /// its Id becomes positive.
    /// </summary>
    public string Schluessel => Beleg.Id > 0 ? $"Beleg:{Beleg.Id}" : $"Beleg:neu:{_neuId}";

    /// <summary>
    /// Tab-Beschriftung und -Hinweis. Bewusst knapp: ein Beleg ist eine Submaske,
    /// der Anlegen/Bearbeiten-Anteil ist nur sein Zustand und als eigener Tab sinnlos.
    /// </summary>
    private string Empfaenger => Beleg.EmpfaengerFirma ?? Beleg.EmpfaengerName ?? Kunde?.Anzeigename ?? "";

    /// <summary>
    /// Short tab caption made of the number (or type plus "(Entwurf)") and the shortened recipient.
    /// </summary>
    public string TabTitel
    {
        get
        {
            // Example: a 25-character recipient becomes its first 17 characters, trailing spaces
            // trimmed, plus an ellipsis, so the result is at most 18 characters.
            var empf = Empfaenger.Length > 18 ? Empfaenger[..17].TrimEnd() + "…" : Empfaenger;
            var kopf = Beleg.IstFestgeschrieben
                ? Beleg.Nummer ?? ""
                : Anzeige.Text(Beleg.Art) + " (Entwurf)";
            // With no recipient at all, the header stands alone without the dash.
            return empf.Length > 0 ? kopf + " – " + empf : kopf;
        }
    }

    /// <summary>
    /// Multi-line tooltip; the read-only note is added only for finalised documents.
    /// </summary>
    public string TabHinweis =>
        Anzeige.Text(Beleg.Art) + " " + (Beleg.Nummer ?? "(Entwurf)") + "\n"
        + Empfaenger + "\n"
        + "Status: " + Anzeige.Text(Beleg.Status)
        + (Beleg.IstFestgeschrieben ? "\nfestgeschrieben – nur lesen" : "");

    public string Statustext => Beleg.IstFestgeschrieben
        ? $"Festgeschrieben am {Beleg.FestgeschriebenAm:dd.MM.yyyy HH:mm} von {Beleg.FestgeschriebenVon} – nicht mehr änderbar"
        : "Entwurf – Belegnummer wird beim Festschreiben vergeben";

    public async Task LadenAsync()
    {
        _laedt = true;   // während des Ladens nicht jedes Feld neu berechnen
        try
        {
            Firma = await Daten.FirmaAsync();
            // Inactive rates are kept when a position of this document still uses them, so those
            // positions keep a matching entry in the list.
            Steuersaetze = (await Daten.ListeAsync<Steuersatz>())
                .Where(s => s.Aktiv || Beleg.Positionen.Any(p => p.SteuersatzId == s.Id))
                .ToList();
            OnPropertyChanged(nameof(Steuersaetze));
            // Likewise an inactive customer stays in the list if it is this document's own
            // customer.
            Neu(Kunden, (await Daten.ListeAsync<Kunde>())
                .Where(k => k.Aktiv || k.Id == Beleg.KundeId)
                .OrderBy(k => k.Anzeigename));
            // Only active terms; an inactive term already stored on the document is therefore not
            // found at the selection below, and Zahlungsbedingung stays null.
            Neu(Zahlungsbedingungen, (await Daten.ListeAsync<Zahlungsbedingung>()).Where(z => z.Aktiv));
            // Text blocks without a Belegart apply to every document type; those bound to another
            // type are dropped.
            var texte = (await Daten.ListeAsync<Textbaustein>()).Where(t => t.Aktiv && (t.Belegart == null || t.Belegart == Beleg.Art)).ToList();
            Neu(Kopftexte, texte.Where(t => t.Art == Textbausteinart.Kopftext));
            Neu(Fusstexte, texte.Where(t => t.Art == Textbausteinart.Fusstext));
            Neu(FreieTexte, texte.Where(t => t.Art is Textbausteinart.Frei));
            // Articles with a number come first (false sorts before true), then by number ignoring
            // case, then by description.
            Neu(Artikelliste, (await Daten.ListeAsync<Artikel>())
                .OrderBy(a => string.IsNullOrWhiteSpace(a.Artikelnummer)).ThenBy(a => a.Artikelnummer, StringComparer.OrdinalIgnoreCase).ThenBy(a => a.Bezeichnung));

            // Setting Kunde fires OnKundeChanged, but _laedt is still true, so the customer's
            // master data is not copied over the stored document.
            Kunde = Kunden.FirstOrDefault(k => k.Id == Beleg.KundeId);
            Zahlungsbedingung = Zahlungsbedingungen.FirstOrDefault(z => z.Id == Beleg.ZahlungsbedingungId);

            // Rows are rebuilt in stored Reihenfolge; from here on the collection order is what
            // Neuberechnen writes back.
            Positionen.Clear();
            foreach (var p in Beleg.Positionen.OrderBy(p => p.Reihenfolge))
                Positionen.Add(new PositionViewModel(this, p));

            // An unsaved document (Id 0) has no links yet, so none are queried.
            Neu(Verknuepfungen, Beleg.Id > 0 ? await Daten.VerknuepfungenAsync(Beleg.Id) : new List<Belegverweis>());
            // In read-only mode only the assigned partial invoices are listed; documents that are
            // not final invoices, or unsaved ones, get an empty list.
            Neu(Abschlaege, IstSchluss && Beleg.Id > 0
                ? (await Daten.AbschlaegeFuerSchlussAsync(Beleg.Id)).Where(a => !NurLesen || a.Zugeordnet).Select(a => new AbschlagAuswahl(a))
                : Enumerable.Empty<Abschlagzeile>().Select(a => new AbschlagAuswahl(a)));
            // Accounts and the service period are filled while _laedt is true, so their change
            // handlers do not write back into the Beleg.
            await KontenLadenAsync();
            LeistungLaden();
            AlleNeuAnzeigen();
        }
        finally { _laedt = false; }
        // Runs after the flag is cleared, because it returns early while loading; since it calls
        // Geaendert, the next line resets the change mark.
        Neuberechnen();
        // A new document with Id 0 counts as unsaved; a loaded one as unchanged.
        IstGeaendert = Beleg.Id == 0;   // Neuanlage gilt als ungespeichert
        // Repeats the reset once the dispatcher reaches ContextIdle, so that changes reported by
        // work queued before that point do not mark a freshly loaded document as changed; the null
        // check covers a missing Application.
        Application.Current?.Dispatcher.BeginInvoke(() => IstGeaendert = Beleg.Id == 0, DispatcherPriority.ContextIdle);
    }

    /// <summary>
    /// Refills in place, so views bound to the collection keep the same instance.
    /// </summary>
    private static void Neu<T>(ObservableCollection<T> ziel, IEnumerable<T> quelle)
    {
        ziel.Clear();
        foreach (var x in quelle) ziel.Add(x);
    }

    /// <summary>
    /// Beleg fields are changed directly without notifications, so the Beleg and everything derived
    /// from it is announced again after such edits.
    /// </summary>
    private void AlleNeuAnzeigen()
    {
        OnPropertyChanged(nameof(Beleg));
        OnPropertyChanged(nameof(Titel));
        OnPropertyChanged(nameof(Statustext));
        OnPropertyChanged(nameof(NurLesen));
        OnPropertyChanged(nameof(Bearbeitbar));
        OnPropertyChanged(nameof(IstAngebot));
        OnPropertyChanged(nameof(IstSchluss));
    }

    /// <summary>
    /// Only a real user choice in an editable document applies the customer; clearing the selection
    /// leaves the document untouched.
    /// </summary>
    partial void OnKundeChanged(Kunde? value)
    {
        if (_laedt || value == null || NurLesen) return;
        Belegvorlage.KundeUebernehmen(Beleg, value);
        // The customer's own payment term is used only if it is among the active ones loaded;
        // assigning it fires OnZahlungsbedingungChanged, which applies its texts.
        var bedingung = Zahlungsbedingungen.FirstOrDefault(x => x.Id == value.ZahlungsbedingungId);
        if (bedingung != null)
            Zahlungsbedingung = bedingung;
        else if (value.ZahlungszielTage is int tage && Beleg.Art != Belegart.Lieferschein)
        {
            Beleg.ZahlungszielTage = tage;
            Beleg.Zahlungstext = Zahlungstexte.Standardvorlage(Beleg);
        }
        AlleNeuAnzeigen();
        Neuberechnen();
    }

    partial void OnZahlungsbedingungChanged(Zahlungsbedingung? value)
    {
        if (_laedt || value == null || NurLesen) return;
        // The chosen term's data is copied into the document before the view is refreshed and
        // recalculated.
        Zahlungstexte.UebernehmeIn(value, Beleg);
        AlleNeuAnzeigen();
        Neuberechnen();
    }

    [RelayCommand]
    private async Task AbschlaegeUebernehmenAsync()
    {
        // The selection is read before saving, because SpeichernAsync reloads and rebuilds
        // Abschlaege, which would replace the current items.
        var gewaehlt = Abschlaege.Where(a => a.Gewaehlt).Select(a => a.Zeile.Id).ToList();
        // Saving first gives a new document its Id and stores the state the assignment refers to.
        if (NurLesen || !await SpeichernAsync()) return;
        IReadOnlyList<Pruefmeldung> warnungen = Array.Empty<Pruefmeldung>();
        if (await Meldung.SicherAsync(async () =>
        {
            // The warnings are captured inside the block so they can be shown after it succeeds;
            // the document is then reloaded so Vorauszahlung reflects the assignment.
            warnungen = await Daten.AbschlaegeZuordnenAsync(Beleg.Id, gewaehlt);
            Beleg = await Daten.BelegLadenAsync(Beleg.Id);
            await LadenAsync();
        }))
        {
            // Runs only when SicherAsync reports success.
            Neu(Meldungen, warnungen);
            // Counts the selection in the reloaded Abschlaege list.
            Status = $"Abzug: {Anzeige.Euro(Beleg.Vorauszahlung)} aus {Abschlaege.Count(a => a.Gewaehlt)} Abschlagsrechnung(en).";
        }
    }

    /// <summary>Vom PositionViewModel aufgerufen, wenn sich ein Wert ändert.</summary>
    public void Geaendert()
    {
        // Edits reported during loading do not count as changes.
        if (!_laedt) IstGeaendert = true;
    }

    /// <summary>Neuberechnung von Summen, Steuergruppen und Zahlungsinfo.</summary>
    public void Neuberechnen()
    {
        // While loading, the position collection is still being built, so no totals are computed.
        if (_laedt) return;
        // Every recalculation follows an edit, so it also marks the document as changed.
        Geaendert();
        // The view-model collection is the source of truth for order; it is copied back on every
        // run.
        Beleg.Positionen = Positionen.Select(p => p.Position).ToList();
        Belegvorlage.Neunummerieren(Beleg.Positionen);   // Reihenfolge durchgezählt, Nummern dicht
        var s = Belegrechner.Berechne(Beleg, Beleg.Vorauszahlung);
        // Keyed by Reihenfolge; renumbering just before keeps the keys unique, which ToDictionary
        // requires.
        var nachReihenfolge = s.Positionen.ToDictionary(p => p.Reihenfolge);

        // Positionstabelle spiegeln: Nummern und Gesamtpreise.
        var i = 0;
        foreach (var p in Positionen)
        {
            // Only service lines get a running number; example: Service, Text, Service are
            // numbered "1", "", "2".
            p.Nr = p.IstLeistung ? (++i).ToString() : "";
            // Subtotal rows show their calculated subtotal, other rows their net amount, and rows
            // missing from the result show 0.
            p.Gesamt = p.Art == Positionsart.Zwischensumme && s.Zwischensummen.TryGetValue(p.Position.Reihenfolge, out var zw)
                ? zw
                : nachReihenfolge.TryGetValue(p.Position.Reihenfolge, out var w) ? w.Netto : 0;
        }

        // Summenblock.
        Summenzeilen.Clear();
        Summenzeilen.Add(new("Summe netto", Anzeige.Euro(s.SummeNetto)));
        // Standard-rate groups show the percentage with the base; other categories show their
        // display text. "0.##" drops trailing zeros, so 7.00 is shown as 7.
        foreach (var gr in s.Steuergruppen)
            Summenzeilen.Add(new(gr.Kategorie is Steuerkategorie.S
                ? $"{gr.Prozent:0.##} % USt auf {Anzeige.Euro(gr.Basis)}"
                : Anzeige.Text(gr.Kategorie) + " auf " + Anzeige.Euro(gr.Basis), Anzeige.Euro(gr.Steuer)));
        Summenzeilen.Add(new("Gesamtbetrag", Anzeige.Euro(s.SummeBrutto)));
        // Deduction and amount-due lines appear only when a prepayment exists; the deduction is
        // shown negative.
        if (s.Vorauszahlung != 0)
        {
            Summenzeilen.Add(new("abzüglich Vorauszahlungen", Anzeige.Euro(-s.Vorauszahlung)));
            Summenzeilen.Add(new("Zahlbetrag", Anzeige.Euro(s.Zahlbetrag)));
        }

        // Zahlungsziel und Skonto-Kalender.
        var info = s.Faelligkeit is null ? "Fälligkeit offen" : $"Fällig am {s.Faelligkeit.Value:dd.MM.yyyy} ({s.ZielTage} Tage)";
        foreach (var st in s.Skontostufen)
            info += $"\nSkonto {st.Prozent:0.##} % bis {st.Bis:dd.MM.yyyy}: {Anzeige.Euro(st.Betrag)} → zu zahlen {Anzeige.Euro(st.Zahlbetrag)}";
        // The small-invoice note appears only on invoice-type documents.
        if (s.IstKleinbetragsrechnung && Beleg.IstRechnungsbeleg)
            info += "\nKleinbetragsrechnung (§ 33 UStDV)";
        Zahlungsinfo = info;
    }

    [RelayCommand] private void ZahlungstextNeu()
    {
        // Regenerates the payment text from the current document data, replacing any manual text.
        Beleg.Zahlungstext = Zahlungstexte.Standardvorlage(Beleg);
        AlleNeuAnzeigen();
        Neuberechnen();
    }

    [RelayCommand] private void KopftextEinsetzen(Textbaustein? t)
    {
        if (t == null) return;
        // Header text changes no amounts, so only the change mark is set, with no recalculation.
        Beleg.Kopftext = t.Text;
        AlleNeuAnzeigen();
        Geaendert();
    }

    [RelayCommand] private void FusstextEinsetzen(Textbaustein? t)
    {
        if (t == null) return;
        // Same as the header text: no recalculation is needed.
        Beleg.Fusstext = t.Text;
        AlleNeuAnzeigen();
        Geaendert();
    }

    [RelayCommand] private void TextbausteinAlsPosition(Textbaustein? t)
    {
        if (t == null) return;
        // The text block becomes a new text row after the selection.
        Einfuegen(new Belegposition { Art = Positionsart.Text, Bezeichnung = t.Text });
    }

    [RelayCommand] private void Aktualisieren()
    {
        // The date check runs first, so an address switched by a date change is shown by the
        // refresh and recalculation that follow.
        DatumGeprueft();
        LeistungAnzeigen();
        Neuberechnen();
    }

    /// <summary>Regelsteuersatz zum Leistungsbeginn, ersatzweise zum Belegdatum.</summary>
    private Steuersatz? StandardSatz => Belegvorlage.StandardSteuersatz(Steuersaetze, Firma, Beleg.LeistungsdatumVon ?? Beleg.Datum);

    private void Einfuegen(Belegposition p)
    {
        // New rows go after the selected row, or at the end when nothing is selected; example:
        // selection at index 2 inserts at index 3. The new row becomes the selection.
        if (NurLesen) return;
        var vm = new PositionViewModel(this, p);
        var index = AuswahlPosition == null ? Positionen.Count : Positionen.IndexOf(AuswahlPosition) + 1;
        Positionen.Insert(index, vm);
        AuswahlPosition = vm;
        Neuberechnen();
    }

    [RelayCommand]
    private void LeistungHinzufuegen()
    {
        // A service row starts with quantity 1; a tax rate is applied only if a standard rate
        // exists for the service or document date.
        var p = new Belegposition { Art = Positionsart.Leistung, Menge = 1m, Einheit = "H87" };
        var satz = StandardSatz;
        if (satz != null) p.UebernehmeSteuersatz(satz, Firma.Kontenrahmen);
        Einfuegen(p);
    }
    [RelayCommand] private void TextHinzufuegen() => Einfuegen(new Belegposition { Art = Positionsart.Text, Bezeichnung = "" });
    [RelayCommand] private void UeberschriftHinzufuegen() => Einfuegen(new Belegposition { Art = Positionsart.Zwischenueberschrift, Bezeichnung = "Überschrift" });
    [RelayCommand] private void ZwischensummeHinzufuegen() => Einfuegen(new Belegposition { Art = Positionsart.Zwischensumme, Bezeichnung = "Zwischensumme" });

    [RelayCommand]
    private void PositionEntfernen()
    {
        // After removal the row that took the removed one's place is selected, or the new last
        // row; example: removing index 3 of 4 rows selects index 2.
        if (NurLesen || AuswahlPosition == null) return;
        var i = Positionen.IndexOf(AuswahlPosition);
        Positionen.Remove(AuswahlPosition);
        AuswahlPosition = Positionen.Count == 0 ? null : Positionen[Math.Min(i, Positionen.Count - 1)];
        Neuberechnen();
    }

    /// <summary>
    /// Verschieben checks for null itself, so an empty selection just does nothing.
    /// </summary>
    [RelayCommand] private void NachOben() => Verschieben(AuswahlPosition!, -1);
    [RelayCommand] private void NachUnten() => Verschieben(AuswahlPosition!, +1);

    private void Verschieben(PositionViewModel p, int richtung)
    {
        if (NurLesen || p == null) return;
        var i = Positionen.IndexOf(p);
        var j = i + richtung;
        // Moves past either end are ignored, so the first row cannot go up and the last cannot go
        // down.
        if (j < 0 || j >= Positionen.Count) return;
        Positionen.Move(i, j);
        Neuberechnen();
    }

    /// <summary>Drag & Drop: Zeile sitzt am Zielort, Auswahl folgt.</summary>
    public void VerschiebenAuf(PositionViewModel quelle, PositionViewModel ziel)
    {
        if (NurLesen || ReferenceEquals(quelle, ziel)) return;
        // Move removes the dragged row and inserts it at the target's old index, so the target
        // shifts one place toward the dragged row's old position.
        Positionen.Move(Positionen.IndexOf(quelle), Positionen.IndexOf(ziel));
        AuswahlPosition = quelle;
        Neuberechnen();
    }

    [RelayCommand]
    private async Task PositionMerkenAsync()
    {
        var p = AuswahlPosition;
        // Only service rows with a non-blank description can be remembered as articles.
        if (p is not { IstLeistung: true } || string.IsNullOrWhiteSpace(p.Bezeichnung)) return;
        await Meldung.SicherAsync(async () =>
        {
            // Gleiche Bezeichnung + gleiche Nummer = derselbe Artikel: dann
            // fragen, und der Artikel behält Id, Gruppe und Konto.
            var vorhanden = (await Daten.ArtikelSuchenAsync(p.Bezeichnung, 50))
                .FirstOrDefault(a => string.Equals(a.Bezeichnung, p.Bezeichnung, StringComparison.OrdinalIgnoreCase)
                                     && a.Artikelnummer == p.Artikelnummer);
            // The article is built from the current row values; the match found above only decides
            // whether an existing record is overwritten.
            var artikel = Belegvorlage.ArtikelAusPosition(p.Position);
            if (vorhanden != null)
            {
                if (!Meldung.Frage($"Es gibt bereits eine gemerkte Position „{vorhanden.Bezeichnung}“. " +
                                   "Mit den aktuellen Werten überschreiben?"))
                    return;
                // Taking Id and Version makes the save update the existing article, while group
                // and revenue account stay as they were.
                artikel.Id = vorhanden.Id; artikel.Version = vorhanden.Version;
                artikel.Gruppe = vorhanden.Gruppe; artikel.Erloeskonto = vorhanden.Erloeskonto;
            }
            // The stored article's Id is linked to the row, so the row refers to the remembered
            // article.
            artikel = await Daten.SpeichernAsync(artikel);
            p.Position.ArtikelId = artikel.Id;
            Status = $"„{artikel.Bezeichnung}“ gemerkt.";
        });
    }

    /// <summary>
    /// Fire-and-forget; stale results are discarded inside VorschlaegeLadenAsync.
    /// </summary>
    partial void OnArtikelsucheChanged(string value) => _ = VorschlaegeLadenAsync(value);

    private async Task VorschlaegeLadenAsync(string text)
    {
        // Fewer than two non-space characters clear and close the suggestions without searching.
        if (text.Trim().Length < 2) { Vorschlaege.Clear(); VorschlaegeOffen = false; return; }
        var treffer = await Daten.ArtikelSuchenAsync(text, 15);
        // The search text may change while the query runs; returning here stops an older, slower
        // query from overwriting newer results.
        if (text != Artikelsuche) return;   // inzwischen getippt
        Neu(Vorschlaege, treffer);
        VorschlaegeOffen = Vorschlaege.Count > 0;
    }

    [RelayCommand]
    private void ArtikelUebernehmen(Artikel? a)
    {
        if (a == null) return;
        // The article's own rate is used even if inactive, as long as it is loaded; otherwise the
        // standard rate applies.
        var satz = Steuersaetze.FirstOrDefault(s => s.Id == a.SteuersatzId) ?? StandardSatz;
        if (satz == null) { Meldung.Info("Es ist kein Steuersatz vorhanden."); return; }
        Einfuegen(Belegvorlage.PositionAusArtikel(a, satz, Firma.Kontenrahmen));
        VorschlaegeOffen = false;
        // Clearing the search fires VorschlaegeLadenAsync with an empty text, which clears the
        // suggestions again.
        Artikelsuche = "";
    }

    /// <summary>Der gemerkte Artikel mit der Nummer.</summary>
    public Artikel? ArtikelZurNummer(string? nummer)
        => Artikelliste.FirstOrDefault(a => string.Equals(a.Artikelnummer?.Trim(), nummer,
            StringComparison.OrdinalIgnoreCase));

    /// <summary>Artikel in eine Positionszeile einsetzen (Autovervollständigung).</summary>
    public void ArtikelEinsetzen(PositionViewModel p, Artikel a)
    {
        if (NurLesen) return;
        // Unlike ArtikelUebernehmen, the article's rate must be active here, or the standard rate
        // is used.
        var satz = Steuersaetze.FirstOrDefault(s => s.Id == a.SteuersatzId && s.Aktiv) ?? StandardSatz;
        if (satz == null) { Meldung.Info("Es ist kein Steuersatz vorhanden."); return; }
        Belegvorlage.ArtikelEinsetzen(p.Position, a, satz, Firma.Kontenrahmen);
        // Ohne die Folgezeile (AllesNeu) bliebe der alte Text in der TextBox stehen.
        Application.Current.Dispatcher.BeginInvoke(() =>
        {
            p.AllesNeu();
            Neuberechnen();
        });
    }

    [RelayCommand]
    private void PositionenUebernehmen()
    {
        if (NurLesen) return;
        // The dialog gets the customer and this document's Id for its selection.
        var f = new PositionenUebernehmenFenster(Daten, Beleg.KundeId, Kunde?.Anzeigename, Beleg.Id) { Owner = Application.Current.MainWindow };
        if (f.ShowDialog() != true || f.Auswahl.Count == 0) return;
        foreach (var alt in f.Auswahl)
        {
            // Rate priority for service rows: the remembered article's rate, then the old row's
            // rate, each only if active, then the standard rate; other row kinds get no rate.
            var artikel = alt.ArtikelId is int aid ? Artikelliste.FirstOrDefault(a => a.Id == aid) : null;
            var satz = alt.Art != Positionsart.Leistung ? null
                       : Steuersaetze.FirstOrDefault(s => s.Id == (artikel?.SteuersatzId ?? alt.SteuersatzId) && s.Aktiv) ?? StandardSatz;
            // Each insert lands after the selection and becomes the new selection, so the chosen
            // rows keep their order.
            Einfuegen(Belegvorlage.PositionUebernehmen(alt, artikel, satz, Firma.Kontenrahmen));
        }
        Status = $"{f.Auswahl.Count} Position(en) übernommen.";
    }

    /// <summary>
    /// Copies the rows back without renumbering or recalculating, before saving, checking or
    /// previewing.
    /// </summary>
    private void Uebernehmen() => Beleg.Positionen = Positionen.Select(p => p.Position).ToList();

    [RelayCommand]
    public async Task<bool> SpeichernAsync()
    {
        // Read-only means nothing to save; returning true lets callers carry on.
        if (NurLesen) return true;
        Uebernehmen();
        var ok = await Meldung.SicherAsync(async () =>
        {
            // The stored version replaces the local one, giving a new document its Id before the
            // reload.
            Beleg = await Daten.BelegSpeichernAsync(Beleg);
            await LadenAsync();
        });
        // Only a successful save clears the change mark and tells the main view model.
        if (ok) { IstGeaendert = false; Status = $"Gespeichert ({DateTime.Now:HH:mm:ss})."; _haupt.BelegeGeaendert(null); }
        return ok;
    }

    [RelayCommand]
    private async Task PruefenAsync()
    {
        Uebernehmen();
        await Meldung.SicherAsync(async () =>
        {
            // Errors are listed first because results are sorted by descending severity.
            Neu(Meldungen, (await Daten.BelegPruefenAsync(Beleg)).OrderByDescending(m => m.Schwere));
            Status = Meldungen.Count > 0
                ? $"{Meldungen.Count(m => m.Schwere == Schwere.Fehler)} Fehler, {Meldungen.Count(m => m.Schwere == Schwere.Warnung)} Warnungen."
                : "Prüfung ohne Befund.";
        });
    }

    [RelayCommand]
    private async Task VorschauAsync()
    {
        Uebernehmen();
        await Meldung.SicherAsync(async () =>
        {
            // festgeschrieben: das archivierte PDF; Entwurf: frisch erzeugte Vorschau
            var pdf = Beleg.IstFestgeschrieben
                ? (await Daten.ArchivAsync(Beleg.Id)).Pdf
                : await Daten.VorschauPdfAsync(Beleg, Briefkopf.Vollstaendig);
            // The preview opens as a non-modal window owned by the main window.
            var fenster = new PdfFenster(pdf, Titel, Daten, null) { Owner = Application.Current.MainWindow };
            fenster.Show();
        });
    }

    [RelayCommand]
    private async Task FestschreibenAsync()
    {
        if (NurLesen) return;
        // Order: save, check, refuse on errors, confirm with the warnings listed, then finalise
        // and reload.
        if (!await SpeichernAsync()) return;
        await PruefenAsync();
        if (Meldungen.Any(m => m.Schwere == Schwere.Fehler))
        {
            Meldung.Info("Der Beleg enthält noch Fehler (siehe Prüfergebnis unten) und kann nicht festgeschrieben werden.");
            return;
        }
        var hinweise = Meldungen.Where(m => m.Schwere == Schwere.Warnung).Select(m => "• " + m.Text).ToList();
        if (!Meldung.Frage((hinweise.Count > 0 ? "Hinweise:\n" + string.Join("\n", hinweise) + "\n\n" : "")
                           + "Beleg jetzt festschreiben? Danach sind keine Änderungen mehr möglich."))
            return;

        await Meldung.SicherAsync(async () =>
        {
            // The finalised document is loaded again by Id and then fully reloaded into the
            // editor.
            Beleg = await Daten.FestschreibenAsync(Beleg.Id);
            Beleg = await Daten.BelegLadenAsync(Beleg.Id);
            await LadenAsync();
            Status = "Festgeschrieben als " + Beleg.Nummer + ".";
            _haupt.BelegeGeaendert(null);
        });
    }

    /// <summary>Zeile des aktuellen Belegs – Grundlage der Belegaktionen.</summary>
    private Belegzeile Zeile() => Belegaktionen.Zeile(Beleg);

    [RelayCommand]
    private async Task VerweisOeffnenAsync(Belegverweis? v)
    {
        if (v == null) return;
        // The question is asked only when an editable document has unsaved edits.
        if (IstGeaendert && !NurLesen &&
            !Meldung.Frage("Ungespeicherte Änderungen verwerfen und den verknüpften Beleg öffnen?")) return;
        await Meldung.SicherAsync(async () =>
        {
            // The linked document opens in a new editor; this one stays as it is.
            await _haupt.OeffnenAsync(new BelegEditorViewModel(_haupt, await Daten.BelegLadenAsync(v.BelegId)));
        });
    }

    [RelayCommand]
    private async Task DuplizierenAsync()
    {
        // && binds tighter than ||: it stops for unsaved documents, and for unsaved edits whose
        // save fails.
        if (Beleg.Id == 0 || IstGeaendert && !NurLesen && !await SpeichernAsync()) return;
        await Belegaktionen.DuplizierenAsync(_haupt, Zeile());
    }

    [RelayCommand]
    private async Task NeuBearbeitenAsync()
    {
        // The reload happens only if the action reports success and this editor is still the
        // current tab.
        if (await Belegaktionen.NeuBearbeitenAsync(_haupt, Zeile()) && _haupt.Aktuell == this)
        {
            Beleg = await Daten.BelegLadenAsync(Beleg.Id);
            await LadenAsync();
        }
    }

    /// <summary>Drucken-Dialog für den aktuellen Beleg.</summary>
    [RelayCommand]
    private void Drucken()
    {
        // Printing needs a stored document, so an unsaved one gets only a notice.
        if (Beleg.Id == 0) { Meldung.Info("Bitte den Beleg zuerst speichern."); return; }
        var d = new DruckFenster(Daten, Zeile()) { Owner = Application.Current.MainWindow };
        d.ShowDialog();
    }

    /// <summary>Versand des aktuellen Belegs; ein Entwurf wird vorher festgeschrieben.</summary>
    [RelayCommand]
    private async Task SendenAsync()
    {
        // A draft is finalised first; if that is refused or cancelled it stays unfinalised, and
        // sending stops.
        if (!Beleg.IstFestgeschrieben) { await FestschreibenAsync(); if (!Beleg.IstFestgeschrieben) return; }
        var f = new VersandFenster(Daten, Zeile()) { Owner = Application.Current.MainWindow };
        if (f.ShowDialog() != true) return;
        // After sending, the reload picks up the stored status, and the main view model is
        // notified.
        Beleg = await Daten.BelegLadenAsync(Beleg.Id);
        await LadenAsync();
        Status = "Versendet.";
        _haupt.BelegeGeaendert(null);
    }

    [RelayCommand] private async Task SchliessenAsync() => await _haupt.SchliessenAsync(this);

    /// <summary>Nach einer Rückabwicklung den frischen Stand anzeigen.</summary>
    public async Task NeuLadenAsync()
    {
        // An unsaved document has nothing stored to reload.
        if (Beleg.Id == 0) return;
        Beleg = await Daten.BelegLadenAsync(Beleg.Id);
        await LadenAsync();
    }

    // --- Leistungszeitraum: Datum, Zeitraum, Monate oder Kalenderwochen ---

    [ObservableProperty] private Leistungsangabe _leistungsart;
    public bool IstLeistungDatum => Leistungsart == Leistungsangabe.Datum;
    public bool IstLeistungZeitraum => Leistungsart == Leistungsangabe.Zeitraum;
    public bool IstLeistungMonat => Leistungsart == Leistungsangabe.Monat;
    public bool IstLeistungKw => Leistungsart == Leistungsangabe.Kalenderwoche;
    /// <summary>
    /// Datum and Zeitraum share the date-entry fields in the view.
    /// </summary>
    public bool IstLeistungDatumOderZeitraum => Leistungsart is Leistungsangabe.Datum or Leistungsangabe.Zeitraum;
    public IReadOnlyList<Auswahlwert> Leistungsangaben { get; } = new[]
    {
        new Auswahlwert(Leistungsangabe.Datum, "Datum"),
        new Auswahlwert(Leistungsangabe.Zeitraum, "Zeitraum von – bis"),
        new Auswahlwert(Leistungsangabe.Monat, "Monat(e)"),
        new Auswahlwert(Leistungsangabe.Kalenderwoche, "Kalenderwoche(n)"),
    };
    /// <summary>
    /// Values 1 to 12, each with its month name.
    /// </summary>
    public IReadOnlyList<Auswahlwert> Monate { get; } =
        Enumerable.Range(1, 12).Select(m => new Auswahlwert(m, Leistungszeitraum.Monatsname(m))).ToList();

    /// <summary>
    /// Today-based defaults only; LeistungLaden overwrites them from the document.
    /// </summary>
    [ObservableProperty] private int _monatVon = DateTime.Today.Month;
    [ObservableProperty] private int _jahrVon = DateTime.Today.Year;
    [ObservableProperty] private int _monatBis = DateTime.Today.Month;
    [ObservableProperty] private int _jahrBis = DateTime.Today.Year;
    [ObservableProperty] private int _kwVon = 1;
    [ObservableProperty] private int _kwJahrVon = DateTime.Today.Year;
    [ObservableProperty] private int _kwBis = 1;
    [ObservableProperty] private int _kwJahrBis = DateTime.Today.Year;
    public string LeistungText
    {
        get
        {
            var t = Leistungszeitraum.Text(Beleg);
            // Without a period text the hint says the service date equals the document date.
            return t == null ? "leer = Leistungsdatum entspricht dem Belegdatum" : "= " + t;
        }
    }

    /// <summary>Zahlungskonten; das Standardkonto steht oben.</summary>
    public ObservableCollection<Auswahlwert> Konten { get; } = new();
    /// <summary>
    /// The full account objects behind the Konten entries, needed when an account is applied.
    /// </summary>
    private List<Bankkonto> _konten = new();

    [ObservableProperty] private int? _zahlungskontoId;

    private async Task KontenLadenAsync()
    {
        var alle = await Daten.ListeAsync<Bankkonto>();
        // An inactive account stays listed if the document uses it; standard accounts sort first.
        _konten = alle.Where(k => k.Aktiv || k.Id == Beleg.ZahlungskontoId)
            .OrderByDescending(k => k.Standard).ToList();
        Konten.Clear();
        foreach (var k in _konten)
            Konten.Add(new Auswahlwert(k.Id, (k.Standard ? "★ " : "") + k.Anzeige));
        // Set while _laedt is true, so the change handler ignores it.
        ZahlungskontoId = Beleg.ZahlungskontoId;
    }

    partial void OnZahlungskontoIdChanged(int? value)
    {
        // Also skips the document's current account, so re-selecting it applies nothing again.
        if (_laedt || NurLesen || value == Beleg.ZahlungskontoId) return;
        Belegvorlage.ZahlungskontoUebernehmen(Beleg, _konten.FirstOrDefault(k => k.Id == value));
        Geaendert();
    }
    private void LeistungLaden()
    {
        // Stores the loaded date, so DatumGeprueft reacts only to later changes.
        _letztesDatum = Beleg.Datum;
        Leistungsart = Beleg.Leistungsangabe;
        // The start falls back to the document date, and the end to the start.
        var von = Beleg.LeistungsdatumVon ?? Beleg.Datum;
        var bis = Beleg.LeistungsdatumBis ?? von;
        MonatVon = von.Month; JahrVon = von.Year; MonatBis = bis.Month; JahrBis = bis.Year;
        (KwJahrVon, KwVon) = Leistungszeitraum.Woche(von);
        (KwJahrBis, KwBis) = Leistungszeitraum.Woche(bis);
        // Announces the mode flags and the period text once after filling the fields.
        LeistungAnzeigen();
    }

    private void LeistungAnzeigen()
    {
        OnPropertyChanged(nameof(IstLeistungDatum)); OnPropertyChanged(nameof(IstLeistungZeitraum));
        OnPropertyChanged(nameof(IstLeistungMonat)); OnPropertyChanged(nameof(IstLeistungKw));
        OnPropertyChanged(nameof(IstLeistungDatumOderZeitraum));
        OnPropertyChanged(nameof(LeistungText));
    }

    private void LeistungUebernehmen()
    {
        if (_laedt || NurLesen) return;
        // Month and week modes compute both dates; Datum only clears the end date; for Zeitraum
        // the dates are left as they are.
        Beleg.Leistungsangabe = Leistungsart;
        try
        {
            switch (Leistungsart)
            {
                case Leistungsangabe.Monat:
                    var monat = Leistungszeitraum.Monate(JahrVon, MonatVon, JahrBis, MonatBis);
                    Beleg.LeistungsdatumVon = monat.Von; Beleg.LeistungsdatumBis = monat.Bis;
                    break;
                case Leistungsangabe.Kalenderwoche:
                    var kw = Leistungszeitraum.Kalenderwochen(KwJahrVon, KwVon, KwJahrBis, KwBis);
                    Beleg.LeistungsdatumVon = kw.Von; Beleg.LeistungsdatumBis = kw.Bis;
                    break;
                case Leistungsangabe.Datum: Beleg.LeistungsdatumBis = null; break;
            }
            Status = "";
        }
        catch (ArgumentException ex) { Status = ex.Message; }
        AlleNeuAnzeigen();
        LeistungAnzeigen();
        Neuberechnen();
    }

    partial void OnLeistungsartChanged(Leistungsangabe value)
    {
        // On switching to months, an end before the start is moved up to it; example: start month
        // 5 and end month 3 in the same year make the end month 5.
        if (!_laedt && value == Leistungsangabe.Monat && (JahrBis, MonatBis).CompareTo((JahrVon, MonatVon)) < 0)
            (JahrBis, MonatBis) = (JahrVon, MonatVon);
        LeistungUebernehmen();
    }

    partial void OnMonatVonChanged(int value)
    {
        // Tuples compare year first, then month; lifting MonatBis fires its own handler, so
        // LeistungUebernehmen then runs twice.
        if (!_laedt && (JahrBis, MonatBis).CompareTo((JahrVon, value)) < 0)
            MonatBis = value;
        LeistungUebernehmen();
    }

    partial void OnJahrVonChanged(int value)
    {
        // Only the end year is raised; a month conflict in that year is left to the range
        // calculation.
        if (!_laedt && JahrBis < value) JahrBis = value;
        LeistungUebernehmen();
    }

    partial void OnMonatBisChanged(int value) => LeistungUebernehmen();
    partial void OnJahrBisChanged(int value) => LeistungUebernehmen();

    partial void OnKwVonChanged(int value)
    {
        // Same rule for weeks: an end week before the new start week within the same year pair is
        // lifted to it.
        if (!_laedt && (KwJahrBis, KwBis).CompareTo((KwJahrVon, value)) < 0)
            KwBis = value;
        LeistungUebernehmen();
    }

    partial void OnKwJahrVonChanged(int value)
    {
        // Raising the end year fires OnKwJahrBisChanged, which applies the range once more.
        if (!_laedt && KwJahrBis < value) KwJahrBis = value;
        LeistungUebernehmen();
    }

    partial void OnKwBisChanged(int value) => LeistungUebernehmen();
    partial void OnKwJahrBisChanged(int value) => LeistungUebernehmen();

    /// <summary>
    /// Wird das Belegdatum geändert, wird die Anschrift (wieder) auf die zu diesem
    /// Datum passende gestellt.
    /// </summary>
    private DateOnly _letztesDatum;

    private void DatumGeprueft()
    {
        // Acts only in editable documents and only when the date really changed since the last
        // check.
        if (_laedt || NurLesen || Beleg.Datum == _letztesDatum) return;
        _letztesDatum = Beleg.Datum;
        // Without stored addresses on the customer the current address stays.
        if (Kunde?.Anschriften is { Count: > 0 })
        {
            Belegvorlage.AnschriftUebernehmen(Beleg, Kunde);
            AlleNeuAnzeigen();
            Status = "Anschrift passend zum Belegdatum übernommen.";
        }
    }
}
