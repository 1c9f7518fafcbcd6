/*
 * Edits text modules and previews each one filled in against an invented sample document plus the
 * stored company record. Placeholders the text uses but that are not recognized are appended to
 * the preview. The preview is recalculated when the selection changes and on the explicit command.
 * An exception during a selection change becomes the preview text.
 */
using CommunityToolkit.Mvvm.Input;
using ERechnung.Anwendung;
using ERechnung.App.Infrastruktur;
using ERechnung.Core.Berechnung;
using ERechnung.Core.Import;
using ERechnung.Core.Model;
using ERechnung.Core.Texte;

namespace ERechnung.App.ViewModels;

/// <summary>
/// Pflegt die Textbausteine. Die Vorschau zeigt den fertig gefüllten Text an einem Beispielbeleg – damit man vor
/// dem Speichern sieht, ob Platzhalter stimmen.
/// </summary>
public partial class TextbausteineViewModel : StammdatenViewModel<Textbaustein>
{
    public IReadOnlyList<Textbausteinart> Arten { get; } = Enum.GetValues<Textbausteinart>();

    /// <summary>
    /// The first entry has a null value meaning all document types; one entry follows for each
    /// Belegart value.
    /// </summary>
    public IReadOnlyList<Auswahlwert> Belegarten { get; } = new[] { new Auswahlwert(null, "(alle Belegarten)") }
        .Concat(Enum.GetValues<Belegart>().Select(a => new Auswahlwert(a, Anzeige.Text(a))))
        .ToList();

    public IReadOnlyList<PlatzhalterInfo> Platzhalter { get; } = ERechnung.Core.Texte.Platzhalter.Verzeichnis;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string _vorschau = "";

    public TextbausteineViewModel(IDatenzugriff daten) : base(daten) { }

    public override string Titel => "Textbausteine";

    protected override string Beschreibung(Textbaustein t) =>
        $"{t.Bezeichnung} {Anzeige.Text(t.Art)}";

    protected override Textbaustein NeuerEintrag() => new() { Bezeichnung = "Neuer Textbaustein", Art = Textbausteinart.Frei };

    protected override async void AuswahlGeaendert(Textbaustein t)
    {
        // The handler is async void, so errors are caught here and written into the preview
        // instead of escaping.
        try { await VorschauBerechnenAsync(); }
        catch (Exception ex) { Vorschau = "Vorschau nicht möglich: " + ex.Message; }
    }

    [RelayCommand]
    private async Task VorschauBerechnenAsync()
    {
        if (Auswahl is not { } t) { Vorschau = ""; return; }
        var firma = await Daten.FirmaAsync();
        // The sample uses the module's own document type if one is set, otherwise an invoice. It
        // has a 14-day payment target and 2 percent discount within 7 days, so payment
        // placeholders have values.
        var beleg = new Beleg
        {
            Art = t.Belegart ?? Belegart.Rechnung,
            Nummer = "RE-BEISPIEL",
            Datum = DateOnly.FromDateTime(DateTime.Today),
            ZahlungszielTage = 14,
            SkontoProzent = 2,
            SkontoTage = 7,
            EmpfaengerFirma = "Beispielkunde GmbH",
            KundeKundennummer = "10001",
            GueltigBis = DateOnly.FromDateTime(DateTime.Today.AddDays(30)),
        };
        // One position at 1000 net with 19 percent tax gives the computed totals that amount
        // placeholders read.
        beleg.Positionen.Add(new Belegposition { Bezeichnung = "Beispiel", EinzelpreisNetto = 1000m, SteuerProzent = 19m });
        var kontext = new Textkontext(beleg, firma, Belegrechner.Berechne(beleg, 0m));
        // Unknown placeholders are found in the raw text and listed after the substituted text,
        // separated by a blank line.
        var unbekannte = ERechnung.Core.Texte.Platzhalter.Unbekannte(t.Text);
        Vorschau = ERechnung.Core.Texte.Platzhalter.Ersetze(t.Text, kontext)
                   + (unbekannte.Count > 0 ? "\n\nUnbekannte Platzhalter: " + string.Join(", ", unbekannte) : "");
    }
}
