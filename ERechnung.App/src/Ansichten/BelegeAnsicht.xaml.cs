/*
 * Code-behind for a document list view: a double-click runs the view model's open command only
 * when that command can execute, and Enter in the search box runs its load command.
 */
using System.Windows.Controls;
using System.Windows.Input;
using ERechnung.App.ViewModels;

namespace ERechnung.App.Ansichten;

public partial class BelegeAnsicht : UserControl
{
    public BelegeAnsicht()
    {
        InitializeComponent();
    }

    private void Doppelklick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is BelegeViewModel vm && vm.OeffnenCommand.CanExecute(null))
            vm.OeffnenCommand.Execute(null);
    }

    private void SucheTaste(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && DataContext is BelegeViewModel vm)
            vm.LadenCommand.Execute(null);
    }
}
