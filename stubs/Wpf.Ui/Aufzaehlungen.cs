// Stand-in for the WPF-UI library (NuGet WPF-UI), written from its use in ERechnung.App: the enums that ERechnung.App's
// XAML and C# name, with only the members ERechnung.App uses.
namespace Wpf.Ui.Controls;

/// <summary>
/// Symbole. Der Wert ist der Zeichencode, den <see cref="SymbolIcon"/> in der Schrift „Segoe Fluent Icons“ zeigt;
/// die benannten Glieder tragen das Zeichen gleicher Bedeutung. ERechnung.App wandelt auch Zahlen in diesen Typ
/// (z. B. <c>(SymbolRegular)57544</c>); sie bleiben als Wert erhalten.
/// </summary>
public enum SymbolRegular
{
    Navigation24 = 0xE700,
    ChevronDownCircle24 = 0xE70D,
    Dismiss24 = 0xE711,
    ZoomOut24 = 0xE71F,
    Search24 = 0xE721,
    Print24 = 0xE749,
    Save24 = 0xE74E,
    Person24 = 0xE77B,
    ZoomIn24 = 0xE8A3,
    DocumentAdd24 = 0xE8A5,
    DocumentCopy24 = 0xE8C8,
    Key24 = 0xE8D7,
    Open24 = 0xE8E5,
    DocumentMultiple24 = 0xE8F1,
    CheckmarkCircle24 = 0xE930,
    QuestionCircle24 = 0xE9CE,
}

/// <summary>Schwere eines Hinweisbalkens.</summary>
public enum InfoBarSeverity
{
    Informational,
    Warning,
    Error,
}

/// <summary>Aussehen einer Schaltfläche: hervorgehoben, gewöhnlich (Vorgabe) oder ohne Fläche.</summary>
public enum ControlAppearance
{
    Primary,
    Secondary,
    Transparent,
}

/// <summary>Seite, auf der ein Symbol steht.</summary>
public enum ElementPlacement
{
    Left,
    Right,
}

/// <summary>Fensterhintergrund des Systems.</summary>
public enum WindowBackdropType
{
    None,
    Mica,
}

/// <summary>Eckenform des Fensters.</summary>
public enum WindowCornerPreference
{
    Default,
    Round,
}
