using ERechnung.Anwendung;
using ERechnung.App.Infrastruktur;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ERechnung.App.ViewModels;

/// <summary>
/// Eine Zeile der Mahnpost (OP-Liste): eine offene Rechnung mit dem aktuellen Stand der Mahnstufen.
/// </summary>
public partial class OpEintrag(OpZeile z) : ObservableObject
{
    public OpZeile Z { get; } = z;

    [ObservableProperty] private bool _gewaehlt;

    public string Stand => Z.Mahnstufe is { } st
        ? $"Stufe {st}, {Z.LetzteMahnungAm:dd.MM.yyyy}"
        : "";

    /// <summary>Hinweis auf Sonderfälle beim Zahlungsausgleich (netto gezahlt / einbehaltener Betrag).</summary>
    public string Hinweis => !Z.NettoStattBrutto
        ? (Z.Einbehalten > 0.005m ? "davon einbehalten " + Anzeige.Euro(Z.Einbehalten) : "")
        : "netto statt brutto gezahlt – USt fehlt";
}
