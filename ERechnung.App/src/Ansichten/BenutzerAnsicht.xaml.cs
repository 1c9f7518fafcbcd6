/*
 * Code-behind whose two click handlers pass a password box's text to the bound BenutzerViewModel
 * and then empty the box; when the DataContext is not that view model, they do nothing.
 */
using System.Windows;
using System.Windows.Controls;
using ERechnung.App.ViewModels;
using Button = Wpf.Ui.Controls.Button;
using PasswordBox = Wpf.Ui.Controls.PasswordBox;

namespace ERechnung.App.Ansichten;

public partial class BenutzerAnsicht : UserControl
{
    public BenutzerAnsicht()
    {
        InitializeComponent();
    }

    private async void Anlegen(object sender, RoutedEventArgs e)
    {
        if (DataContext is not BenutzerViewModel vm)
        {
            return;
        }

        await vm.AnlegenAsync(Passwort.Password);
        // The box is cleared only after the await completes, so if AnlegenAsync throws, the box
        // keeps its text.
        Passwort.Password = "";
    }

    private async void PasswortSetzen(object sender, RoutedEventArgs e)
    {
        if (DataContext is not BenutzerViewModel vm)
        {
            return;
        }

        await vm.PasswortSetzenAsync(NeuesPasswort.Password);
        NeuesPasswort.Password = "";
    }
}
