/*
 * Code-behind that only loads this view's XAML and holds no further logic.
 */
using System.Windows.Controls;

namespace ERechnung.App.Ansichten;

public partial class ExportAnsicht : UserControl
{
    public ExportAnsicht()
    {
        InitializeComponent();
    }
}
