/*
 * Edits payment terms and previews the payment text they produce on a sample invoice with one 1000
 * net position at 19 percent. The check messages for the terms follow the text. A blank name is
 * filled with a generated short name before saving, and the same name can be proposed on demand.
 * The preview reruns on each selection change, and any error there is shown as the preview text.
 */
using CommunityToolkit.Mvvm.Input;
using ERechnung.Anwendung;
using ERechnung.Core.Berechnung;
using ERechnung.Core.Model;
using ERechnung.Core.Texte;

namespace ERechnung.App.ViewModels;

/// <summary>
/// Pflegt die Zahlungsbedingungen als eigene Datensätze. Die Vorschau zeigt an einer Beispielrechnung, welcher
/// Zahlungstext daraus wird, und listet die Prüfhinweise auf.
/// </summary>
public partial class ZahlungsbedingungenViewModel : StammdatenViewModel<Zahlungsbedingung>
{
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string _vorschau = "";

    public ZahlungsbedingungenViewModel(IDatenzugriff daten) : base(daten) { }

    public override string Titel => "Zahlungsbedingungen";

    protected override string Beschreibung(Zahlungsbedingung z) => z.Bezeichnung;

    protected override Zahlungsbedingung NeuerEintrag() => new() { ZielTage = 30 };

    protected override async void AuswahlGeaendert(Zahlungsbedingung z)
    {
        try { await VorschauBerechnenAsync(); }
        catch (Exception ex) { Vorschau = "Vorschau nicht möglich: " + ex.Message; }
    }

    protected override void VorDemSpeichern(Zahlungsbedingung z)
    {
        // Only blank or whitespace-only names are replaced; a name the user typed is kept.
        if (string.IsNullOrWhiteSpace(z.Bezeichnung))
            z.Bezeichnung = Zahlungstexte.Kurzbezeichnung(z);
    }

    [RelayCommand]
    private void BezeichnungVorschlagen()
    {
        if (Auswahl is null) return;
        Auswahl.Bezeichnung = Zahlungstexte.Kurzbezeichnung(Auswahl);
        AuswahlNeuAnzeigen();
    }

    /// <summary>So wie eine Rechnung über 1.000 € netto sie hätte – damit man vorher sieht, was daraus wird.</summary>
    [RelayCommand]
    private async Task VorschauBerechnenAsync()
    {
        if (Auswahl is not { } z) { Vorschau = ""; return; }
        var firma = await Daten.FirmaAsync();
        var beleg = new Beleg
        {
            Art = Belegart.Rechnung,
            Nummer = "RE-BEISPIEL",
            Datum = DateOnly.FromDateTime(DateTime.Today),
        };
        var position = new Belegposition
        {
            Bezeichnung = "Beispiel",
            EinzelpreisNetto = 1000m,
            SteuerProzent = 19m,
        };
        beleg.Positionen.Add(position);
        // This copies the terms into the sample invoice. The preview reads beleg.Zahlungstext
        // afterwards, so this step must come before substitution.
        Zahlungstexte.UebernehmeIn(z, beleg);
        var summen = Belegrechner.Berechne(beleg, 0m);
        var meldungen = Zahlungstexte.Pruefe(z);
        // The heading's 1.190,00 € is 1000 net plus 19 percent tax. It is written as fixed text,
        // not taken from the computed totals.
        Vorschau = "Beispiel für eine Rechnung über 1.190,00 € von heute:\n\n"
            + Platzhalter.Ersetze(beleg.Zahlungstext, new Textkontext(beleg, firma, summen))
            + (meldungen.Count > 0 ? "\n\n" + string.Join("\n", meldungen.Select(m => $"{m.Schwere}: {m.Text}")) : "");
    }
}
