using CommunityToolkit.Mvvm.Input;
using ERechnung.Anwendung;
using ERechnung.App.Infrastruktur;
using ERechnung.Core.Berechnung;
using ERechnung.Core.Import;
using ERechnung.Core.Model;

namespace ERechnung.App.ViewModels;

/// <summary>
/// Umsatzsteuersätze als Datenzeilen – erweiterbar und für Buchhalter durchschaubar.
/// Die Prüfung zeigt Hinweise zum gewählten Steuersatz an; sie blockiert nicht, damit der
/// Anwender im Einzelfall begründet abweichen kann.
/// </summary>
public partial class SteuersaetzeViewModel : StammdatenViewModel<Steuersatz>
{
    public IReadOnlyList<Steuerkategorie> Kategorien { get; } = Enum.GetValues<Steuerkategorie>();

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string _pruefung = "";

    public SteuersaetzeViewModel(IDatenzugriff daten) : base(daten) { }

    public override string Titel => "Umsatzsteuersätze";

    protected override string Beschreibung(Steuersatz s) => $"{s.Bezeichnung} {s.Prozent}";

    protected override Steuersatz NeuerEintrag() => new()
    {
        Bezeichnung = "Neuer Steuersatz",
        Prozent = 19m,
    };

    protected override void AuswahlGeaendert(Steuersatz s) => PruefungAnzeigen(s);

    [RelayCommand]
    private void Pruefen() => PruefungAnzeigen(Auswahl);

    private void PruefungAnzeigen(Steuersatz? s) => Pruefung = s is null ? "" :
        string.Join("\n", Steuerpruefung.PruefeSteuersatz(s).Select(m => $"{Anzeige.Text(m.Schwere)}: {m.Text}"));
}
