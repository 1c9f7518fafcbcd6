/*
 * WPF user control code-behind; its constructor only loads the XAML layout.
 */
using System.Windows.Controls;

namespace ERechnung.App.Ansichten;

public partial class ProjekteAnsicht : UserControl
{
    public ProjekteAnsicht()
    {
        InitializeComponent();
    }
}
