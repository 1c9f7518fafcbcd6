/*
 * Code-behind for a view whose constructor only loads its XAML.
 */
using System.Windows.Controls;

namespace ERechnung.App.Ansichten;

public partial class LizenzAnsicht : UserControl
{
    public LizenzAnsicht()
    {
        InitializeComponent();
    }
}
