// Stand-in for the WPF-UI library (NuGet WPF-UI), written from its use in ERechnung.App: the markup extensions
// {ui:SymbolIcon X} and {ui:ThemeResource X}.
using System.Windows;
using System.Windows.Markup;
using Wpf.Ui.Controls;

namespace Wpf.Ui;

/// <summary><c>{ui:SymbolIcon Save24}</c>: ein neues <see cref="SymbolIcon"/> mit diesem Symbol.</summary>
[MarkupExtensionReturnType(typeof(SymbolIcon))]
public class SymbolIconExtension : MarkupExtension
{
    public SymbolIconExtension(SymbolRegular symbol) => Symbol = symbol;

    [ConstructorArgument("symbol")]
    public SymbolRegular Symbol { get; set; }

    public override object ProvideValue(IServiceProvider serviceProvider) => new SymbolIcon { Symbol = Symbol };
}

/// <summary><c>{ui:ThemeResource TextFillColorSecondaryBrush}</c>: wie DynamicResource auf den Schlüssel des Themas.</summary>
public class ThemeResourceExtension : DynamicResourceExtension
{
    public ThemeResourceExtension(string resourceKey)
        : base(resourceKey)
    {
    }
}
