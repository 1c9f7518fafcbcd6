// Stand-in for the WPF-UI library (NuGet WPF-UI), written from its use in ERechnung.App: the resource
// dictionaries for App.xaml (<ui:ThemesDictionary Theme="Light"/>, <ui:ControlsDictionary/>).
using System.Windows;
using System.Windows.Media;

namespace Wpf.Ui;

/// <summary>Thema der Oberfläche.</summary>
public enum ApplicationTheme
{
    Light,
}

/// <summary>
/// Die Pinsel des Themas (helle Farben von Windows 11). Darunter die Schlüssel, die ERechnung.App mit DynamicResource,
/// ThemeResource und SetResourceReference nennt, und die, die die Vorlagen in Steuerelemente.xaml brauchen.
/// </summary>
public class ThemesDictionary : ResourceDictionary
{
    private static readonly (string Schluessel, string Farbe)[] Hell =
    [
        ("ApplicationBackgroundBrush", "#FAFAFA"),
        ("LayerFillColorDefaultBrush", "#80FFFFFF"),
        ("ControlFillColorDefaultBrush", "#B3FFFFFF"),
        ("ControlFillColorSecondaryBrush", "#80F9F9F9"),
        ("ControlStrokeColorDefaultBrush", "#0F000000"),
        ("ControlElevationBorderBrush", "#24000000"),
        ("SubtleFillColorSecondaryBrush", "#09000000"),
        ("TextFillColorPrimaryBrush", "#E4000000"),
        ("TextFillColorSecondaryBrush", "#9E000000"),
        ("AccentFillColorDefaultBrush", "#005FB8"),
        ("AccentTextFillColorPrimaryBrush", "#003E92"),
        ("TextOnAccentFillColorPrimaryBrush", "#FFFFFF"),
    ];

    public ThemesDictionary()
    {
        foreach (var (schluessel, farbe) in Hell)
        {
            var pinsel = new SolidColorBrush((Color)ColorConverter.ConvertFromString(farbe));
            pinsel.Freeze();
            Add(schluessel, pinsel);
        }
    }

    /// <summary>Das Thema; ERechnung.App nutzt nur das helle.</summary>
    public ApplicationTheme Theme { get; set; } = ApplicationTheme.Light;
}

/// <summary>Die Stile der Steuerelemente dieses Ersatzes (Steuerelemente.xaml).</summary>
public class ControlsDictionary : ResourceDictionary
{
    public ControlsDictionary() => Source = new Uri("pack://application:,,,/Wpf.Ui;component/Steuerelemente.xaml", UriKind.Absolute);
}
