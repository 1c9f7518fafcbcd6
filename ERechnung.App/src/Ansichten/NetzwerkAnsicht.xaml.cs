/*
 * Code-behind for a view whose constructor only calls InitializeComponent to load its markup.
 */
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;

namespace ERechnung.App.Ansichten;

public partial class NetzwerkAnsicht : UserControl
{
    public NetzwerkAnsicht()
    {
        InitializeComponent();
    }
}
