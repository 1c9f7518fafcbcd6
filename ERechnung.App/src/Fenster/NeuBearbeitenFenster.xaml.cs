using System.Windows;
using Wpf.Ui.Controls;

namespace ERechnung.App.Fenster;

/// <summary>Frägt nach, wie mit einem versandten Beleg verfahren werden soll – die Festschreibung hindert daran, ihn einfach zu ändern.</summary>
public partial class NeuBearbeitenFenster : FluentWindow
{
    public NeuBearbeitenWahl Wahl { get; private set; }

    public NeuBearbeitenFenster(string titel)
    {
        InitializeComponent();
        Title = Titelleiste.Title = "Neu bearbeiten – " + titel;
    }

    private void Korrigieren(object sender, RoutedEventArgs e) { Wahl = NeuBearbeitenWahl.Korrigieren; DialogResult = true; }
    private void Stornieren(object sender, RoutedEventArgs e) { Wahl = NeuBearbeitenWahl.Stornieren; DialogResult = true; }
    private void AlsVorlage(object sender, RoutedEventArgs e) { Wahl = NeuBearbeitenWahl.AlsVorlage; DialogResult = true; }
}
