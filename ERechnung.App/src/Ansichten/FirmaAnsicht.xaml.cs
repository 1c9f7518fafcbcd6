/*
 * WPF user control code-behind; its constructor only loads the XAML layout.
 */
using System.Windows.Controls;

namespace ERechnung.App.Ansichten;

public partial class FirmaAnsicht : UserControl
{
    public FirmaAnsicht()
    {
        InitializeComponent();
    }
}
