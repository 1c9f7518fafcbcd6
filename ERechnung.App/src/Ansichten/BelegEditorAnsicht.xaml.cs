using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ERechnung.App.ViewModels;

namespace ERechnung.App.Ansichten;

public partial class BelegEditorAnsicht : UserControl
{
    public BelegEditorAnsicht()
    {
        InitializeComponent();
    }

    private BelegEditorViewModel? Vm => DataContext as BelegEditorViewModel;

    /// <summary>
    /// Geänderte Kopfdaten (Fokusverlust eines Textfelds oder ein neues Datum) lösen eine Aktualisierung aus;
    /// das erste Setzen der Daten beim Aufbau der Ansicht ist keine Änderung.
    /// </summary>
    private void KopfGeaendert(object sender, RoutedEventArgs e)
    {
        if (IsLoaded) Vm?.AktualisierenCommand.Execute(null);
    }

    /// <summary>Ein ausgewählter Kopf-/Fußtext wird eingesetzt; die Auswahlliste steht wieder auf Anfang.</summary>
    private void KopftextGewaehlt(object sender, SelectionChangedEventArgs e) =>
        Baustein(sender, t => Vm?.KopftextEinsetzenCommand.Execute(t));

    private void FusstextGewaehlt(object sender, SelectionChangedEventArgs e) =>
        Baustein(sender, t => Vm?.FusstextEinsetzenCommand.Execute(t));

    /// <summary>Ein Baustein aus der Menge wird als einzelne Leistungsposition übernommen.</summary>
    private void BausteinGewaehlt(object sender, SelectionChangedEventArgs e) =>
        Baustein(sender, t => Vm?.TextbausteinAlsPositionCommand.Execute(t));

    /// <summary>Eine Auswahlliste: das Gewählte übergeben, die Liste zurücksetzen.</summary>
    private static void Baustein(object sender, Action<Core.Model.Textbaustein> aktion)
    {
        if (sender is not ComboBox liste || liste.SelectedItem is not Core.Model.Textbaustein baustein) return;
        aktion(baustein);
        liste.SelectedItem = null;
    }

    // Nach unten aus der Suche direkt in die Vorschlagsliste und per Enter übernehmen.
    private void SucheTaste(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Down && VorschlagListe.Items.Count > 0)
        {
            VorschlagListe.SelectedIndex = 0;
            (VorschlagListe.ItemContainerGenerator.ContainerFromIndex(0) as ListBoxItem)?.Focus();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter && VorschlagListe.Items.Count > 0)
        {
            Vm?.ArtikelUebernehmenCommand.Execute(VorschlagListe.Items[0]);
            e.Handled = true;
        }
    }

    // Ein Klick auf den markierten Eintrag übernimmt ihn in die neue Position.
    private void VorschlagGewaehlt(object sender, MouseButtonEventArgs e)
        => Vm?.ArtikelUebernehmenCommand.Execute(VorschlagListe.SelectedItem);

    /// <summary>
    /// Enter in der Artikelnummer-Zelle schreibt den eingegebenen Text sofort ins Modell.
    /// </summary>
    private void ArtikelnummerTaste(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || sender is not ComboBox kasten) return;
        kasten.GetBindingExpression(ComboBox.TextProperty)?.UpdateSource();
        e.Handled = true;
    }

    /// <summary>Ein hervorgehobener Vorschlag wird per Enter übernommen; Esc schließt die Vorschlagsliste.</summary>
    private void VorschlagTaste(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            Vm?.ArtikelUebernehmenCommand.Execute(VorschlagListe.SelectedItem);
            e.Handled = true;
        }
        if (e.Key == Key.Escape && Vm is not null)
            Vm.VorschlaegeOffen = false;
    }

    // ----------------------------------------------------------------- Drag & Drop

    // Start einer Ziehaktion: die gezogene Position merken.
    private void Greifen(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed || Vm is null || Vm.NurLesen) return;
        if (sender is FrameworkElement { DataContext: PositionViewModel position })
        {
            DragDrop.DoDragDrop((DependencyObject)sender, position, DragDropEffects.Move);
        }
    }

    private void Ziehen(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(typeof(PositionViewModel))
            ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    // Abgelegt: die Position vor die Zeile verschieben, auf die gezeigt wird.
    private void Abgelegt(object sender, DragEventArgs e)
    {
        if (Vm is null || e.Data.GetData(typeof(PositionViewModel)) is not PositionViewModel gezogen) return;
        var element = e.OriginalSource as DependencyObject;
        while (element is not null and not DataGridRow)
            element = VisualTreeHelper.GetParent(element);
        var ziel = (element as DataGridRow)?.Item as PositionViewModel
            ?? Vm.Positionen.LastOrDefault();
        if (ziel is not null) Vm.VerschiebenAuf(gezogen, ziel);
    }
}
