/*
 * Code-behind that inserts the double-clicked placeholder's name into Textfeld at the caret. It
 * does nothing when the sender is not a ListBox, the selection is not a PlatzhalterInfo, or the
 * field is disabled.
 */
using System.Windows;
using System.Windows.Controls;
using ERechnung.Core.Texte;
using TextBox = Wpf.Ui.Controls.TextBox; // sonst doppelt (+ WinForms)

namespace ERechnung.App.Ansichten;

/// <summary>
/// Fügt einen Platzhalter per Doppelklick an der Cursor-Position im Textfeld ein.
/// </summary>
public partial class TextbausteineAnsicht : UserControl
{
    public TextbausteineAnsicht()
    {
        InitializeComponent();
    }

    private void PlatzhalterEinfuegen(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is not ListBox listbox || listbox.SelectedItem is not PlatzhalterInfo info ||
            Textfeld.IsEnabled == false)
        {
            return;
        }

        int position = Textfeld.CaretIndex;
        Textfeld.Text = Textfeld.Text.Insert(position, info.Name);
        // The caret is placed just after the inserted name: for example, caret 4 with a
        // 7-character name ends at 11.
        Textfeld.CaretIndex = position + info.Name.Length;
        Textfeld.Focus();
    }
}
