/*
 * View-model rows for the dunning settings window. MahnvorschlagZeile wraps one dunning proposal
 * with a checkbox flag and display texts. MahnstufeZeile is an editable copy of a Mahnstufe
 * record: Aus turns nullable numbers and texts into strings, where null becomes "", and Alsrecord
 * turns blank or unparseable input back into null. AufStandard resets a row to the default values
 * through the same Aus conversion. BasiszinsZeile holds one base-rate entry.
 */
using System;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using ERechnung.Anwendung;
using ERechnung.Core.Mahnwesen;

namespace ERechnung.App.ViewModels;

/// <summary>Eine Zeile im Mahnvorschlag: Rechnung auswählen, bisheriger Stand und vorgeschlagene Stufe.</summary>
public partial class MahnvorschlagZeile : ObservableObject
{
    public Mahnvorschlag V { get; }

    [ObservableProperty]
    private bool _gewaehlt;

    public MahnvorschlagZeile(Mahnvorschlag v)
    {
        V = v;
        // A row starts out ticked only when the proposal has a next stage.
        _gewaehlt = v.NaechsteStufe is not null;  // Standard: offene Mahnung anhaken
    }

    /// <summary>
    /// When a current stage exists, the text shows the stage number and the last dunning date as
    /// dd.MM.yyyy.
    /// </summary>
    public string Stand => V.AktuelleStufe is { } s
        ? $"Stufe {s}, zuletzt {V.LetzteMahnungAm:dd.MM.yyyy}" : "noch nicht gemahnt";

    public string Vorschlag => V.NaechsteStufe?.Bezeichnung ?? "–";
}

/// <summary>
/// Zeile der Mahnstufen-Tabelle — alle Werte editierbar.
/// </summary>
public partial class MahnstufeZeile : ObservableObject
{
    /// <summary>
    /// German culture is fixed, so Zinssatz uses a decimal comma both when formatted and when
    /// parsed, whatever the UI culture is.
    /// </summary>
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    [ObservableProperty] private int _stufe;
    [ObservableProperty] private string _bezeichnung = "";
    [ObservableProperty] private int _tage;
    [ObservableProperty] private decimal _gebuehr;
    [ObservableProperty] private string _text = "";
    [ObservableProperty] private bool _zinsen = true;
    /// <summary>
    /// Prozentpunkte über Basiszins — pro Stufe änderbar (leer = kein eigener Satz).
    /// </summary>
    [ObservableProperty] private string _zinssatz = "";
    /// <summary>Pauschale je Mahnung.</summary>
    [ObservableProperty] private decimal _pauschale = Verzug.Verzugspauschale;
    /// <summary>„Zahlung bis" — Frist in Tagen; leer = keine eigene Frist.</summary>
    [ObservableProperty] private string _frist = "";
    [ObservableProperty] private string _betreff = "";
    [ObservableProperty] private string _schlusstext = "";
    [ObservableProperty] private string _emailText = "";

    /// <summary>
    /// "0.##" drops trailing zeros and rounds to two decimals, so 5.50 appears as "5,5".
    /// </summary>
    public static MahnstufeZeile Aus(Mahnstufe s) => new()
    {
        Stufe = s.Stufe,
        Bezeichnung = s.Bezeichnung,
        Tage = s.TageNachFaelligkeit,
        Gebuehr = s.Gebuehr,
        Text = s.Text,
        Zinsen = s.Zinsen,
        Zinssatz = s.Zinssatz?.ToString("0.##", De) ?? "",
        Pauschale = s.Pauschale,
        Frist = s.Frist?.ToString() ?? "",
        Betreff = s.Betreff ?? "",
        Schlusstext = s.Schlusstext ?? "",
        EmailText = s.EmailText ?? "",
    };

    /// <summary>
    /// "5,5 %" loses the % sign and the spaces, then parses as 5.5. Empty or unparseable Zinssatz
    /// and Frist become null. Frist is parsed with the current culture.
    /// </summary>
    public Mahnstufe Alsrecord() => new(Stufe, Bezeichnung, Tage, Gebuehr, Text)
    {
        Zinsen = Zinsen,
        Zinssatz = decimal.TryParse(Zinssatz.Replace("%", "").Trim(),
                       NumberStyles.Number, De, out var z)
                   ? z : (decimal?)null,
        Pauschale = Pauschale,
        Frist = int.TryParse(Frist.Trim(), out var f) ? f : null,
        Betreff = string.IsNullOrWhiteSpace(Betreff) ? null : Betreff.Trim(),
        Schlusstext = string.IsNullOrWhiteSpace(Schlusstext) ? null : Schlusstext.Trim(),
        EmailText = string.IsNullOrWhiteSpace(EmailText) ? null : EmailText.Trim(),
    };

    public void AufStandard()
    {
        // Uses the default for this stage number, or the last default stage if there is none. The
        // user's stage number, label and days are kept.
        var s = (Verzug.Standard(Stufe)
                ?? Verzug.StandardStufen[^1]) with { Stufe = Stufe, Bezeichnung = Bezeichnung, TageNachFaelligkeit = Tage };
        // Routing through Aus gives the same string forms as loading.
        var z = Aus(s);
        Gebuehr = z.Gebuehr; Text = z.Text;
        Zinsen = z.Zinsen; Zinssatz = z.Zinssatz;
        Pauschale = z.Pauschale; Frist = z.Frist;
        Betreff = z.Betreff; Schlusstext = z.Schlusstext; EmailText = z.EmailText;
    }
}

/// <summary>Eine Stichtag-Zeile der Basiszins-Tabelle.</summary>
public partial class BasiszinsZeile : ObservableObject
{
    /// <summary>
    /// Defaults to 1 January in the first half of the current year and to 1 July in the second
    /// half.
    /// </summary>
    [ObservableProperty] private DateOnly _gueltigAb = new(DateTime.Today.Year, DateTime.Today.Month < 7 ? 1 : 7, 1);
    [ObservableProperty] private decimal _prozent;
}
