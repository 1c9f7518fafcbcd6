/*
 * Code-behind for a view whose constructor only loads its XAML.
 */
using System.Windows.Controls;

namespace ERechnung.App.Ansichten;

public partial class DatensicherungAnsicht : UserControl
{
    public DatensicherungAnsicht()
    {
        InitializeComponent();
    }
}
