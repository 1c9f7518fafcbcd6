using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using ERechnung.Anwendung;
using ERechnung.App.Infrastruktur;
using ERechnung.Core.Model;
using ERechnung.App.ViewModels;

namespace ERechnung.App.Fenster;

/// <summary>
/// Zielart und Kunden(-auswahl) eines Duplizierens / Umwandelns.
/// </summary>
public partial class DuplizierenFenster
{
    /// <summary>Gewählte Zielart.</summary>
    public Belegart Ziel { get; private set; }

    /// <summary>
    /// <c>true</c>: Preise für den neuen Beleg neu ermitteln.
    /// </summary>
    public bool PreiseAktualisieren => Preise.IsChecked == true;

    /// <summary>
    /// Nur <c>null</c> ⇒ ein Beleg mit gleichem Kunden; sonst je Kunde ein eigener
    /// Beleg (Mehrfachduplizierung).
    /// </summary>
    public IReadOnlyList<int?> KundeIds { get; private set; } = [null];

    public DuplizierenFenster(IDatenzugriff daten, Belegzeile quelle)
    {
        InitializeComponent();

        // Art der Quelle als Vorbelegung, sofern sie als Ziel zulässig ist.
        Ziel = LokalerDatenzugriff.DuplizierZiele.Contains(quelle.Art)
            ? quelle.Art
            : Belegart.Angebot;
        Title = Titelleiste.Title = $"Duplizieren / Umwandeln – {Anzeige.Text(quelle.Art)} "
            + (quelle.Nummer ?? "(Entwurf)");
        GleicherKunde.Content = "Gleicher Kunde: " + (quelle.Kunde ?? "(ohne Kunde)");
        Ziele.ItemsSource = LokalerDatenzugriff.DuplizierZiele
            .Select(a => new Auswahlwert(a, Anzeige.Text(a))).ToList();

        Loaded += async (_, _) =>
        {
            // Vorbelegte Zielart markieren.
            foreach (RadioButton rb in Nachfahren<RadioButton>(Ziele))
                rb.IsChecked = Equals(rb.Tag, Ziel);

            var kunden = (await daten.ListeAsync<Kunde>())
                .Where(k => k.Aktiv).OrderBy(k => k.Anzeigename).ToList();
            Kunden.ItemsSource = kunden;
            CollectionViewSource.GetDefaultView(Kunden.ItemsSource).Filter = o => Suche.Text.Length == 0
                || o is Kunde k && $"{k.Kundennummer} {k.Anzeigename} {k.Ort}"
                    .Contains(Suche.Text, StringComparison.OrdinalIgnoreCase);
        };
    }

    /// <summary>Alle Nachfahr-Steuerelemente eines Bedienelements.</summary>
    private static IEnumerable<T> Nachfahren<T>(DependencyObject wurzel)
        where T : DependencyObject
    {
        int n = VisualTreeHelper.GetChildrenCount(wurzel);
        for (int i = 0; i < n; i++)
        {
            DependencyObject kind = VisualTreeHelper.GetChild(wurzel, i);
            if (kind is T t)
                yield return t;
            foreach (T enkel in Nachfahren<T>(kind))
                yield return enkel;
        }
    }

    /// <summary>Übernimmt die gewählte Zielart in <see cref="Ziel"/>.</summary>
    private void ZielGewaehlt(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton rb && rb.Tag is Belegart a)
            Ziel = a;
    }

    /// <summary>
    /// Suchfeld und Kundenliste sind nur bei „Andere Kunden“ nutzbar.
    /// </summary>
    private void KundenartGewechselt(object sender, RoutedEventArgs e)
    {
        if (Kunden is null)
            return;
        Kunden.IsEnabled = Suche.IsEnabled = AndereKunden.IsChecked == true;
    }

    /// <summary>Erneuert den Kundenfilter (Auswahlansicht der Kundenliste).</summary>
    private void SucheGeaendert(object sender, TextChangedEventArgs e) =>
        CollectionViewSource.GetDefaultView(Kunden.ItemsSource)?.Refresh();

    private void Anlegen(object sender, RoutedEventArgs e)
    {
        if (AndereKunden.IsChecked == true)
        {
            var ids = Kunden.SelectedItems.OfType<Kunde>().Select(k => (int?) k.Id).ToList();
            if (ids.Count == 0)
            {
                Meldung.Info("Bitte mindestens einen Kunden auswählen.");
                return;
            }
            KundeIds = ids;
        }
        DialogResult = true;
    }
}
