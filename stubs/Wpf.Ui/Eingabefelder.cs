// Stand-in for the WPF-UI library (NuGet WPF-UI), written from its use in ERechnung.App: the input fields
// (TextBox, PasswordBox, NumberBox) with placeholder text; their looks are in Steuerelemente.xaml.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Wpf.Ui.Controls;

/// <summary>Textfeld mit Platzhaltertext (sichtbar, solange es leer ist) und einem Symbol links oder rechts.</summary>
public class TextBox : System.Windows.Controls.TextBox
{
    public static readonly DependencyProperty PlaceholderTextProperty = DependencyProperty.Register(
        nameof(PlaceholderText), typeof(string), typeof(TextBox), new PropertyMetadata(null));

    public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
        nameof(Icon), typeof(SymbolIcon), typeof(TextBox), new PropertyMetadata(null));

    public static readonly DependencyProperty IconPlacementProperty = DependencyProperty.Register(
        nameof(IconPlacement), typeof(ElementPlacement), typeof(TextBox), new PropertyMetadata(ElementPlacement.Left));

    public string? PlaceholderText { get => (string?)GetValue(PlaceholderTextProperty); set => SetValue(PlaceholderTextProperty, value); }

    public SymbolIcon? Icon { get => (SymbolIcon?)GetValue(IconProperty); set => SetValue(IconProperty, value); }

    public ElementPlacement IconPlacement
    {
        get => (ElementPlacement)GetValue(IconPlacementProperty);
        set => SetValue(IconPlacementProperty, value);
    }
}

/// <summary>
/// Passwortfeld, dessen <see cref="Password"/> eine gewöhnliche Zeichenkette ist (aus C# und XAML les- und setzbar).
/// Die Eingabe übernimmt ein WPF-Passwortfeld in der Vorlage (PART_Eingabe), das mit <see cref="Password"/> gleich läuft.
/// </summary>
[TemplatePart(Name = "PART_Eingabe", Type = typeof(System.Windows.Controls.PasswordBox))]
public class PasswordBox : Control
{
    public static readonly DependencyProperty PasswordProperty = DependencyProperty.Register(
        nameof(Password), typeof(string), typeof(PasswordBox),
        new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, _) => ((PasswordBox)d).Angleichen()));

    public static readonly DependencyProperty PlaceholderTextProperty = DependencyProperty.Register(
        nameof(PlaceholderText), typeof(string), typeof(PasswordBox), new PropertyMetadata(null));

    /// <summary>
    /// This stub takes input through an inner WPF PasswordBox from the template, whereas WPF-UI's
    /// PasswordBox derives from its own TextBox and masks the typed text itself.
    /// </summary>
    private System.Windows.Controls.PasswordBox? _eingabe;

    public PasswordBox()
    {
        // Der Fokus gehört dem inneren Feld; Tab springt direkt dorthin.
        IsTabStop = false;
    }

    public string Password { get => (string)GetValue(PasswordProperty); set => SetValue(PasswordProperty, value ?? ""); }

    public string? PlaceholderText { get => (string?)GetValue(PlaceholderTextProperty); set => SetValue(PlaceholderTextProperty, value); }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        if (_eingabe is not null)
        {
            _eingabe.PasswordChanged -= Eingegeben;
        }
        _eingabe = GetTemplateChild("PART_Eingabe") as System.Windows.Controls.PasswordBox;
        if (_eingabe is null)
        {
            return;
        }
        _eingabe.Password = Password;
        _eingabe.PasswordChanged += Eingegeben;
        if (IsKeyboardFocused)
        {
            _eingabe.Focus();
        }
    }

    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);
        if (ReferenceEquals(e.NewFocus, this))
        {
            _eingabe?.Focus();
        }
    }

    private void Eingegeben(object sender, RoutedEventArgs e) => SetCurrentValue(PasswordProperty, _eingabe!.Password);

    private void Angleichen()
    {
        if (_eingabe is not null && _eingabe.Password != Password)
        {
            _eingabe.Password = Password;
        }
    }
}

/// <summary>
/// Zahlenfeld: <see cref="Value"/> folgt dem eingegebenen Text (in der Kultur der Oberfläche, begrenzt auf
/// <see cref="Minimum"/>…<see cref="Maximum"/>, leer = <c>null</c>); Pfeil hoch/runter ändert um <see cref="SmallChange"/>.
/// Beim Verlassen und mit Eingabe zeigt das Feld den gehaltenen Wert.
/// </summary>
public class NumberBox : TextBox
{
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value), typeof(double?), typeof(NumberBox),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, _) => ((NumberBox)d).WertGeaendert()));

    public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
        nameof(Minimum), typeof(double), typeof(NumberBox), new PropertyMetadata(double.MinValue));

    public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
        nameof(Maximum), typeof(double), typeof(NumberBox), new PropertyMetadata(double.MaxValue));

    public static readonly DependencyProperty SmallChangeProperty = DependencyProperty.Register(
        nameof(SmallChange), typeof(double), typeof(NumberBox), new PropertyMetadata(1d));

    private bool _tippt;

    public double? Value { get => (double?)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }

    public double Minimum { get => (double)GetValue(MinimumProperty); set => SetValue(MinimumProperty, value); }

    public double Maximum { get => (double)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }

    public double SmallChange { get => (double)GetValue(SmallChangeProperty); set => SetValue(SmallChangeProperty, value); }

    protected override void OnTextChanged(TextChangedEventArgs e)
    {
        base.OnTextChanged(e);
        _tippt = true;
        if (string.IsNullOrWhiteSpace(Text))
        {
            SetCurrentValue(ValueProperty, null);
        }
        else if (double.TryParse(Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var zahl))
        {
            SetCurrentValue(ValueProperty, Math.Clamp(zahl, Minimum, Maximum));
        }
        _tippt = false;
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        var schritt = e.Key switch { Key.Up => SmallChange, Key.Down => -SmallChange, _ => 0d };
        if (e.Key == Key.Enter)
        {
            Zeigen();
        }
        else if (schritt != 0)
        {
            SetCurrentValue(ValueProperty, Math.Clamp((Value ?? 0) + schritt, Minimum, Maximum));
            e.Handled = true;
        }
    }

    protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnLostKeyboardFocus(e);
        Zeigen();
    }

    private void WertGeaendert()
    {
        if (!_tippt)
        {
            Zeigen();
        }
    }

    private void Zeigen() => SetCurrentValue(TextProperty, Value?.ToString(CultureInfo.CurrentCulture) ?? "");
}
