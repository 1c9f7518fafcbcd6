// Stand-in for the WPF-UI library (NuGet WPF-UI), written from its use in ERechnung.App: the buttons
// (Button with Appearance and Icon, HyperlinkButton, CardAction); their looks are in Steuerelemente.xaml.
using System.Windows;
using System.Windows.Controls.Primitives;

namespace Wpf.Ui.Controls;

/// <summary>Schaltfläche mit <see cref="Appearance"/> und einem Symbol vor dem Inhalt.</summary>
public class Button : System.Windows.Controls.Button
{
    public static readonly DependencyProperty AppearanceProperty = DependencyProperty.Register(
        nameof(Appearance), typeof(ControlAppearance), typeof(Button), new PropertyMetadata(ControlAppearance.Secondary));

    public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
        nameof(Icon), typeof(SymbolIcon), typeof(Button), new PropertyMetadata(null));

    public ControlAppearance Appearance
    {
        get => (ControlAppearance)GetValue(AppearanceProperty);
        set => SetValue(AppearanceProperty, value);
    }

    public SymbolIcon? Icon { get => (SymbolIcon?)GetValue(IconProperty); set => SetValue(IconProperty, value); }
}

/// <summary>Schaltfläche, die wie ein Verweis aussieht.</summary>
public class HyperlinkButton : Button
{
}

/// <summary>Karte, die sich wie eine Schaltfläche anklicken lässt (mit Pfeil rechts).</summary>
public class CardAction : ButtonBase
{
}
