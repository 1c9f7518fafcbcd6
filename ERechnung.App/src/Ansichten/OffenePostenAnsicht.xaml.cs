/*
 * Code-behind for the open-items view. A double-click runs the view model's ZahlungCommand, but
 * only when OffenePostenViewModel is the DataContext and an item is selected.
 */
using System.Windows;
using System.Windows.Controls;
using ERechnung.App.ViewModels;
using Wpf.Ui.Controls;

namespace ERechnung.App.Ansichten;

public partial class OffenePostenAnsicht : UserControl
{
    public OffenePostenAnsicht()
    {
        InitializeComponent();
    }

    private void Doppelklick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (DataContext is OffenePostenViewModel vm && vm.Auswahl is not null)
        {
            vm.ZahlungCommand.Execute(null);
        }
    }
}
