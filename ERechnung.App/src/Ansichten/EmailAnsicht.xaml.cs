/*
 * Code-behind for the e-mail settings view. Saving passes a password intent to
 * EmailViewModel.SpeichernAsync and then resets both password inputs. Changing the encryption
 * selection executes the view model's port-suggestion command.
 */
using System.Windows;
using System.Windows.Controls;
using ERechnung.App.ViewModels;
using Button = Wpf.Ui.Controls.Button;
using PasswordBox = Wpf.Ui.Controls.PasswordBox;

namespace ERechnung.App.Ansichten;

/// <summary>Interaktion für EmailAnsicht.xaml</summary>
public partial class EmailAnsicht : UserControl
{
    public EmailAnsicht()
    {
        InitializeComponent();
    }

    private async void Speichern(object sender, RoutedEventArgs e)
    {
        if (DataContext is not EmailViewModel vm)
        {
            return;
        }

        // null = unverändert | "" = löschen | sonst neu.
        string? klartext = PasswortLoeschen.IsChecked == true ? "" :
            Passwort.Password.Length > 0 ? Passwort.Password : null;
        await vm.SpeichernAsync(klartext);

        // Resetting both inputs means that a second save with nothing entered passes null, which
        // leaves the stored password unchanged instead of resending or deleting it.
        Passwort.Password = "";
        PasswortLoeschen.IsChecked = false;
    }

    private void VerschluesselungGewechselt(object sender, SelectionChangedEventArgs e)
    {
        // nur auf echte Benutzeraktion (nicht beim Laden: dann hat die Liste nicht den Fokus)
        if (e.RemovedItems.Count > 0 && ((ComboBox)sender).IsKeyboardFocusWithin && DataContext is EmailViewModel vm)
        {
            vm.PortVorschlagenCommand.Execute(null);
        }
    }
}
