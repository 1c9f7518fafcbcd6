// Stand-in for the WPF-UI library (NuGet WPF-UI), written from its use in ERechnung.App: SymbolIcon (a glyph of
// the "Segoe Fluent Icons" font) and Image.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

/// <summary>
/// Zeigt <see cref="Symbol"/> als Zeichen der Schrift „Segoe Fluent Icons“ (unter Windows 10 „Segoe MDL2 Assets“).
/// Die Schrift kennt keine gefüllten Formen; <see cref="Filled"/> zeichnet das Zeichen fett.
/// </summary>
public class SymbolIcon : TextBlock
{
    public static readonly DependencyProperty SymbolProperty = DependencyProperty.Register(
        nameof(Symbol), typeof(SymbolRegular), typeof(SymbolIcon), new PropertyMetadata(default(SymbolRegular), Neu));

    public static readonly DependencyProperty FilledProperty = DependencyProperty.Register(
        nameof(Filled), typeof(bool), typeof(SymbolIcon), new PropertyMetadata(false, Neu));

    private static readonly FontFamily Schrift = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    public SymbolIcon()
    {
        FontFamily = Schrift;
        VerticalAlignment = VerticalAlignment.Center;
    }

    public SymbolRegular Symbol { get => (SymbolRegular)GetValue(SymbolProperty); set => SetValue(SymbolProperty, value); }

    public bool Filled { get => (bool)GetValue(FilledProperty); set => SetValue(FilledProperty, value); }

    private static void Neu(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var symbol = (SymbolIcon)d;
        symbol.Text = symbol.Symbol == 0 ? "" : char.ConvertFromUtf32((int)symbol.Symbol);
        symbol.FontWeight = symbol.Filled ? FontWeights.Bold : FontWeights.Normal;
    }
}

/// <summary>Bild (Quelle und Streckung wie beim WPF-Bild).</summary>
public class Image : System.Windows.Controls.Image
{
}
