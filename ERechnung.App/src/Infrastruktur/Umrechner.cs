/*
 * Turns model values into German display texts and amount and date formats for WPF bindings.
 * Anzeige holds the shared culture and text rules, and the converter classes pass bound values to
 * it or format them directly. Only DatumKonverter and NichtKonverter write values back; the others
 * return Binding.DoNothing, so their bindings stay one-way.
 */
using System.Globalization;
using System.Windows.Data;
using ERechnung.Core.Model;
using ERechnung.Core.Sicherheit;

namespace ERechnung.App.Infrastruktur;

/// <summary>Gemeinsame deutsche Anzeigetexte und Eingabeformate für die Oberfläche.</summary>
public static class Anzeige
{
    /// <summary>
    /// Every amount and date here is formatted with this culture; the culture the converters
    /// receive is ignored.
    /// </summary>
    public static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>
    /// Enum values with their own wording come before the general Enum case, which would otherwise
    /// catch them. Any other enum value shows its member name, and null shows empty text, as does a
    /// ToString that returns null.
    /// </summary>
    public static string Text(object? wert) => wert switch
    {
        null => "",
        Belegart.Rechnungskorrektur => "Rechnungskorrektur / Storno",
        Belegart.Auftragsbestaetigung => "Auftragsbestätigung",
        Nummernruecksetzung nr => nr switch
        {
            Nummernruecksetzung.Jaehrlich => "jährlich",
            Nummernruecksetzung.Monatlich => "monatlich",
            _ => "nie (durchgehend)",
        },
        Belegstatus.TeilweiseBezahlt => "teilweise bezahlt",
        Steuerkategorie sk => sk switch
        {
            Steuerkategorie.S => "S – Normalsatz",
            Steuerkategorie.Z => "Z – Nullsatz",
            Steuerkategorie.E => "E – steuerbefreit",
            Steuerkategorie.AE => "AE – Reverse Charge (§ 13b)",
            Steuerkategorie.K => "K – innergemeinschaftliche Lieferung",
            Steuerkategorie.G => "G – Ausfuhr Drittland",
            Steuerkategorie.O => "O – nicht steuerbar",
            Steuerkategorie.L => "L – Kanarische Inseln (IGIC)",
            Steuerkategorie.M => "M – Ceuta/Melilla (IPSI)",
            _ => sk.ToString(),
        },
        Positionsart.Zwischenueberschrift => "Überschrift",
        Textbausteinart.Fusstext => "Fußtext",
        Benutzerrolle rolle => Rechte.Bezeichnung(rolle),
        Enum e => e.ToString(),
        _ => wert.ToString() ?? "",
    };

    /// <summary>
    /// German grouping and two decimals, e.g. 1234.5 becomes "1.234,50 €".
    /// </summary>
    public static string Euro(decimal d) => d.ToString("#,##0.00", De) + " €";

    public static IReadOnlyList<KeyValuePair<string, string>> Einheiten => ERechnung.Core.Model.Einheiten.Liste;
}

public sealed class EnumTextKonverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => Anzeige.Text(value);
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}

public sealed class EuroKonverter : IValueConverter
{
    /// <summary>
    /// Any value that is not a decimal, including null or a double, shows empty text.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is decimal d ? Anzeige.Euro(d) : "";
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}

public sealed class DatumKonverter : IValueConverter
{
    /// <summary>
    /// A DateTime or DateTime? target gets a DateTime, with a DateOnly set to midnight. Any other
    /// target gets text, with the time shown only for DateTime values. Any other input yields null.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value switch
    {
        DateOnly d => targetType == typeof(DateTime?) || targetType == typeof(DateTime)
            ? d.ToDateTime(TimeOnly.MinValue) : d.ToString("dd.MM.yyyy", Anzeige.De),
        DateTime dt => targetType == typeof(DateTime?) || targetType == typeof(DateTime)
            ? dt : dt.ToString("dd.MM.yyyy HH:mm", Anzeige.De),
        _ => null!,
    };
    /// <summary>
    /// The time of day is dropped, and a value that is not a DateTime gives null.
    /// </summary>
    public object? ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is DateTime d ? DateOnly.FromDateTime(d) : null;
}

/// <summary>Zeigt bei true, nicht leerem Text, einer Zahl über 0 oder einem anderen Wert an;
/// bei false, null, leerem Text oder 0 wird ausgeblendet. <see cref="Umkehren"/> kehrt das um.</summary>
public sealed class SichtbarKonverter : IValueConverter
{
    public bool Umkehren { get; set; }
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Number types not listed, such as long, count as shown, and negative values are hidden.
        var zeigen = value switch
        {
            bool b => b,
            null => false,
            string s => s.Length > 0,
            int i => i > 0,
            decimal dez => dez > 0,
            double dbl => dbl > 0,
            _ => true,
        };
        // XOR flips the result when Umkehren is set: for the value 0 with Umkehren true, false ^
        // true gives Visible.
        return (zeigen ^ Umkehren) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    }
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>Kehrt einen Wahrheitswert um.</summary>
public sealed class NichtKonverter : IValueConverter
{
    /// <summary>
    /// Null or a non-bool counts as false and becomes true; ConvertBack uses the same rule.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => !(value is bool b && b);
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => !(value is bool b && b);
}
