using Wpf.Ui.Controls;

namespace ERechnung.App.ViewModels;

/// <summary>
/// Ein Navigationseintrag: Titel, Symbol und die Seitenfabrik.
/// Seiten werden erst beim Oeffnen erzeugt.
/// </summary>
public sealed record NavEintrag(string Titel, SymbolRegular Symbol, Func<object> Erzeugen);
