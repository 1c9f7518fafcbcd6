// Stand-in for the WPF-UI library (NuGet WPF-UI), written from its use in ERechnung.App: the window
// (FluentWindow) and the title bar (TitleBar) that draws the title and the window buttons itself.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Shell;

namespace Wpf.Ui.Controls;

/// <summary>
/// Fenster mit den Farben des Themas. <see cref="ExtendsContentIntoTitleBar"/> nimmt den Rahmen des Systems weg,
/// so dass eine <see cref="TitleBar"/> oben im Inhalt Titel und Knöpfe trägt. Hintergrund (Mica) und Eckenform
/// werden nur gehalten: das schlichte WPF-Fenster malt seinen Hintergrund selbst.
/// </summary>
public class FluentWindow : Window
{
    public static readonly DependencyProperty ExtendsContentIntoTitleBarProperty = DependencyProperty.Register(
        nameof(ExtendsContentIntoTitleBar), typeof(bool), typeof(FluentWindow),
        new PropertyMetadata(false, (d, e) => WindowChrome.SetWindowChrome((Window)d, e.NewValue is true
            ? new WindowChrome { CaptionHeight = 0, GlassFrameThickness = new Thickness(-1), ResizeBorderThickness = new Thickness(4), UseAeroCaptionButtons = false }
            : null)));

    public static readonly DependencyProperty WindowBackdropTypeProperty = DependencyProperty.Register(
        nameof(WindowBackdropType), typeof(WindowBackdropType), typeof(FluentWindow), new PropertyMetadata(WindowBackdropType.None));

    public static readonly DependencyProperty WindowCornerPreferenceProperty = DependencyProperty.Register(
        nameof(WindowCornerPreference), typeof(WindowCornerPreference), typeof(FluentWindow), new PropertyMetadata(WindowCornerPreference.Default));

    public FluentWindow()
    {
        SetResourceReference(BackgroundProperty, "ApplicationBackgroundBrush");
        SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");
    }

    public bool ExtendsContentIntoTitleBar
    {
        get => (bool)GetValue(ExtendsContentIntoTitleBarProperty);
        set => SetValue(ExtendsContentIntoTitleBarProperty, value);
    }

    public WindowBackdropType WindowBackdropType
    {
        get => (WindowBackdropType)GetValue(WindowBackdropTypeProperty);
        set => SetValue(WindowBackdropTypeProperty, value);
    }

    public WindowCornerPreference WindowCornerPreference
    {
        get => (WindowCornerPreference)GetValue(WindowCornerPreferenceProperty);
        set => SetValue(WindowCornerPreferenceProperty, value);
    }
}

/// <summary>
/// Titelleiste: Symbol, Titel und die Knöpfe Minimieren, Maximieren (je nach <see cref="ShowMinimize"/> und
/// <see cref="ShowMaximize"/>) und Schließen. Ziehen verschiebt das Fenster, Doppelklick maximiert (wenn
/// <see cref="CanMaximize"/> und das Fenster die Größe ändern darf).
/// </summary>
[TemplatePart(Name = "PART_Minimieren", Type = typeof(ButtonBase))]
[TemplatePart(Name = "PART_Maximieren", Type = typeof(ButtonBase))]
[TemplatePart(Name = "PART_Schliessen", Type = typeof(ButtonBase))]
public class TitleBar : Control
{
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(string), typeof(TitleBar), new PropertyMetadata(null));

    public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
        nameof(Icon), typeof(SymbolIcon), typeof(TitleBar), new PropertyMetadata(null));

    public static readonly DependencyProperty ShowMinimizeProperty = DependencyProperty.Register(
        nameof(ShowMinimize), typeof(bool), typeof(TitleBar), new PropertyMetadata(true));

    public static readonly DependencyProperty ShowMaximizeProperty = DependencyProperty.Register(
        nameof(ShowMaximize), typeof(bool), typeof(TitleBar), new PropertyMetadata(true));

    public static readonly DependencyProperty CanMaximizeProperty = DependencyProperty.Register(
        nameof(CanMaximize), typeof(bool), typeof(TitleBar), new PropertyMetadata(true));

    public string? Title { get => (string?)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }

    public SymbolIcon? Icon { get => (SymbolIcon?)GetValue(IconProperty); set => SetValue(IconProperty, value); }

    public bool ShowMinimize { get => (bool)GetValue(ShowMinimizeProperty); set => SetValue(ShowMinimizeProperty, value); }

    public bool ShowMaximize { get => (bool)GetValue(ShowMaximizeProperty); set => SetValue(ShowMaximizeProperty, value); }

    public bool CanMaximize { get => (bool)GetValue(CanMaximizeProperty); set => SetValue(CanMaximizeProperty, value); }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        Knopf("PART_Minimieren", f => f.WindowState = WindowState.Minimized);
        Knopf("PART_Maximieren", Umschalten);
        Knopf("PART_Schliessen", f => f.Close());
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        if (Window.GetWindow(this) is not { } fenster)
        {
            return;
        }
        if (e.ClickCount == 2)
        {
            Umschalten(fenster);
        }
        else
        {
            fenster.DragMove();
        }
    }

    private void Knopf(string name, Action<Window> aktion)
    {
        if (GetTemplateChild(name) is ButtonBase knopf)
        {
            knopf.Click += (_, _) =>
            {
                if (Window.GetWindow(this) is { } fenster)
                {
                    aktion(fenster);
                }
            };
        }
    }

    private void Umschalten(Window fenster)
    {
        if (CanMaximize && fenster.ResizeMode >= ResizeMode.CanResize)
        {
            fenster.WindowState = fenster.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }
    }
}
