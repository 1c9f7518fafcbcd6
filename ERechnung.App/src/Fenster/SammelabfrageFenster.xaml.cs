using System.Windows;
using ERechnung.Anwendung;

namespace ERechnung.App.Fenster;

/// <summary>
/// Sammelabfrage beim Beenden: alle offenen Tabs mit Häkchen — Speichern, alles Verwerfen oder abbrechen.
/// Eine einzelne Rückfrage verschweigt, wie viel noch hängt.
/// </summary>
public partial class SammelabfrageFenster : Wpf.Ui.Controls.FluentWindow
{
    private readonly List<Eintrag> _eintraege;

    /// <summary>Die Tabs, deren Häkchen gesetzt sind — werden vor dem Schließen gespeichert.</summary>
    public IReadOnlyList<Tab> ZuSpeichern { get; private set; } = [];

    public SammelabfrageFenster(IEnumerable<Tab> ungespeichert)
    {
        InitializeComponent();
        _eintraege = ungespeichert.Select(t => new Eintrag(t)).ToList();
        Liste.ItemsSource = _eintraege;
    }

    private void Speichern(object sender, RoutedEventArgs e)
    {
        ZuSpeichern = _eintraege.Where(x => x.Speichern).Select(x => x.Tab).ToList();
        DialogResult = true;
    }

    private void NichtsSpeichern(object sender, RoutedEventArgs e)
    {
        ZuSpeichern = [];
        DialogResult = true;
    }

    /// <summary>Eine Zeile der Liste: Haken plus Titel des Datensatzes.</summary>
    public sealed class Eintrag(Tab tab)
    {
        public Tab Tab { get; } = tab;
        public string Titel => Tab.Titel;
        public bool Speichern { get; set; } = true;
    }
}
