/*
 * Runs the main window: it creates a HauptViewModel as its data context and then handles zoom, the
 * collapsible navigation column, the tab strip, the overflow list and the closing sequence. Zoom
 * and navigation state are written to the view model and to StartKonfig, which is loaded again and
 * saved on each change. Tab-strip mouse events go through TabElement to find the ListBoxItem under
 * the pointer, and that item's tab is used for closing, dragging and the context menu. The menu's
 * target is kept in _menueTab from the last right press. Abgemeldet and AndereDatenbank tell the
 * caller why the window closed.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using ERechnung.App.Infrastruktur;
using ERechnung.App.ViewModels;
using ERechnung.Anwendung;
using ERechnung.Server;
using ListBox = System.Windows.Controls.ListBox;
using ScrollViewer = System.Windows.Controls.ScrollViewer;
using Separator = System.Windows.Controls.Separator;
using TextBox = Wpf.Ui.Controls.TextBox;

namespace ERechnung.App.Fenster;

/// <summary>
/// Hauptfenster mit Navigation und Tabs.
/// </summary>
public partial class HauptFenster : Wpf.Ui.Controls.FluentWindow
{
    /// <summary>
    /// Set by Abmelden and AndereDatenbankWaehlen, and reset to false in Schliesst when the save
    /// dialog is cancelled or a save fails.
    /// </summary>
    public bool Abgemeldet { get; private set; }
    /// <summary>Der Benutzer möchte eine andere Datenbank wählen.</summary>
    public bool AndereDatenbank { get; private set; }

    private HauptViewModel Vm => (HauptViewModel)DataContext;

    /// <summary>
    /// Becomes true only after every chosen tab has saved, so the Close call made from Schliesst
    /// passes without asking again.
    /// </summary>
    private bool _schliessenGeprueft;

    public HauptFenster(IDatenzugriff daten, string datenbankpfad, Netzsteuerung netz)
    {
        InitializeComponent();
        // The data context must be set first, because Vm casts it and NavigationSetzen and the
        // zoom handlers read and write through Vm.
        DataContext = new HauptViewModel(daten, datenbankpfad, netz);
        Titelleiste.Title = Title = $"OBVOLIN-Kontor – {daten.Benutzer.Anzeigename}";
        TabLeisteVerdrahten();
        var konfig = StartKonfig.Laden();
        // NavigationSetzen does not write the config, so applying the saved state at startup
        // causes no save.
        NavigationSetzen(konfig.NavigationKompakt);
        // Nach dem Anzeigen, erst dann steht die Arbeitsbreite des Monitors fest.
        Loaded += (_, _) => Zoomsetzen(konfig.Zoom
            ?? (Bildschirm.Arbeitsbereich(this).Width < 1400 ? 0.9 : 1), false);
        // Strg + Mausrad wie in Excel, unabhängig davon, wo gerade der Cursor steht.
        PreviewMouseWheel += (_, e) =>
        {
            // Without Ctrl the wheel event is left alone, so normal scrolling still works.
            if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                return;
            // Each wheel event moves the zoom by one step in the direction of Delta, whatever its
            // size. Zoomsetzen then clamps the result.
            Zoomsetzen(Vm.Zoom + (e.Delta > 0 ? ZoomSchritt : -ZoomSchritt));
            // Marking the event handled keeps the content under the cursor from also scrolling.
            e.Handled = true;
        };
    }

    // ---- Zoom ----

    private const double ZoomSchritt = 0.05;
    private const double ZoomMin = 0.8;
    private const double ZoomMax = 1.25;

    /// <summary>Zoom wirkt auf alles unter der Titelleiste; auf Wunsch wird er gemerkt.</summary>
    private void Zoomsetzen(double zoom, bool merken = true)
    {
        // Clamping keeps the zoom in 0.8 to 1.25; for example, 1.25 + 0.05 stays 1.25. Rounding to
        // two places stops repeated 0.05 steps from drifting through floating-point error. The
        // startup call passes merken false, so a default of 0.9 picked for a work area narrower
        // than 1400 is not saved.
        zoom = Math.Round(Math.Clamp(zoom, ZoomMin, ZoomMax), 2);
        Vm.Zoom = zoom;
        // Both axes are scaled by the same factor.
        Zoomstufe.ScaleX = Zoomstufe.ScaleY = zoom;
        if (merken)
        {
            // The config is loaded again and only Zoom is changed before saving, rather than
            // reusing the copy read in the constructor.
            var konfig = StartKonfig.Laden();
            konfig.Zoom = zoom;
            konfig.Speichern();
        }
    }

    private void ZoomGroesser(object? sender, RoutedEventArgs e) => Zoomsetzen(Vm.Zoom + ZoomSchritt);
    private void ZoomKleiner(object? sender, RoutedEventArgs e) => Zoomsetzen(Vm.Zoom - ZoomSchritt);

    /// <summary>Rollt die Tab-Leiste waagerecht mit dem Mausrad.</summary>
    private void TabsRollen(object sender,
        MouseWheelEventArgs e)
    {
        // Halving Delta makes a standard 120 notch move the strip by 60 units. Wheel up, with
        // positive Delta, scrolls left.
        TabLauf.ScrollToHorizontalOffset(TabLauf.HorizontalOffset - e.Delta / 2.0);
        e.Handled = true;
    }

    /// <summary>Hält den gewählten Tab in der Leiste sichtbar.</summary>
    private void TabSichtbarMachen(object sender, SelectionChangedEventArgs e)
    {
        // ContainerFromItem returns null while no container exists for the item; nothing is
        // scrolled then.
        if (TabLeiste.SelectedItem is { } auswahl
            && TabLeiste.ItemContainerGenerator.ContainerFromItem(auswahl) is FrameworkElement element)
            element.BringIntoView();
    }

    // ---- Navigation ausblenden ----

    private void NavigationSetzen(bool kompakt)
    {
        Vm.NavigationKompakt = kompakt;
        // 64 is the compact width and 230 the full width of the navigation column.
        NavSpalte.Width = new GridLength(kompakt ? 64 : 230);
    }

    private void NavigationUmschalten(object? sender, RoutedEventArgs e)
    {
        // Unlike the startup call, a toggle by the user is written to the config.
        NavigationSetzen(!Vm.NavigationKompakt);
        var konfig = StartKonfig.Laden();
        konfig.NavigationKompakt = Vm.NavigationKompakt;
        konfig.Speichern();
    }

    // ---- Abmelden, Datenbank wechseln, Schließen ----

    private void Abmelden(object? sender, RoutedEventArgs e)
    {
        Abgemeldet = true;
        Close();
    }

    private void AndereDatenbankWaehlen(object? sender, RoutedEventArgs e)
    {
        // Both flags are set, so the caller sees a logout that also asks for a different database.
        Abgemeldet = AndereDatenbank = true;
        Close();
    }

    /// <summary>Fragt vor dem Schließen nach ungespeicherten Tabs und speichert die gewählten.</summary>
    private async void Schliesst(object? sender, CancelEventArgs e)
    {
        // This guard is hit on the second Closing pass, after all chosen tabs have saved.
        if (_schliessenGeprueft)
            return;
        var ungespeichert = Vm.Tabliste.Ungespeicherte;
        if (ungespeichert.Count == 0)
            return;
        // Cancel has to be set before the first await; the closing decision is read when the
        // handler first returns to its caller.
        e.Cancel = true;
        var abfrage = new SammelabfrageFenster(ungespeichert) { Owner = this };
        if (abfrage.ShowDialog() != true)
        {
            // Clearing the flags means a later close is not taken as a logout or database change.
            Abgemeldet = AndereDatenbank = false;
            return;
        }
        foreach (var tab in abfrage.ZuSpeichern)
        {
            Vm.AktiverTab = tab;
            // Tab contents that are not ITabInhalt are skipped. A failed save stops the loop and
            // keeps the window open, while tabs saved before it stay saved.
            if (tab.Inhalt is ITabInhalt inhalt && !await inhalt.SpeichernAsync())
            {
                Abgemeldet = AndereDatenbank = false;
                return;
            }
        }
        _schliessenGeprueft = true;
        // This raises Closing again, which now returns at the guard and lets the window close.
        Close();
    }

    // ---- Tastatur und Hilfe ----

    private async void Taste(object? sender, KeyEventArgs e)
    {
        // F1 needs no modifier and opens the help section for the current view.
        if (e.Key == Key.F1)
        {
            Hilfe.Oeffnen(Hilfe.Abschnitt(Vm.Aktuell));
            e.Handled = true;
            return;
        }
        if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            return;
        bool umschalt = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        switch (e.Key)
        {
            case Key.Tab:
                Vm.Tabliste.Wechseln(umschalt ? -1 : 1);
                break;
            // Digit keys are consecutive in the Key enum, so subtracting D0 gives the tab number;
            // for example, Ctrl+D3 gives 3.
            case >= Key.D1 and <= Key.D9:
                Vm.Tabliste.Nummer(e.Key - Key.D0);
                break;
            case >= Key.NumPad1 and <= Key.NumPad9:
                Vm.Tabliste.Nummer(e.Key - Key.NumPad0);
                break;
            case Key.W:
            case Key.F4:
                // Ctrl+W and Ctrl+F4 both close the active tab, if there is one.
                if (Vm.AktiverTab is { } aktiv)
                    await Vm.TabSchliessenAsync(aktiv);
                break;
            case Key.N:
                await Vm.NeuerBelegAsync();
                break;
            case Key.Add:
            case Key.OemPlus:
                Zoomsetzen(Vm.Zoom + ZoomSchritt);
                break;
            case Key.Subtract:
            case Key.OemMinus:
                Zoomsetzen(Vm.Zoom - ZoomSchritt);
                break;
            // Ctrl+0 resets the zoom to 1 and saves it.
            case Key.D0:
            case Key.NumPad0:
                Zoomsetzen(1);
                break;
            case Key.S:
                // Outside a beleg editor, Ctrl+S returns without setting Handled, so the key
                // passes on.
                if (Vm.Aktuell is not BelegEditorViewModel editor)
                    return;
                await editor.SpeichernAsync();
                break;
            // Other Ctrl combinations are left unhandled.
            default:
                return;
        }
        e.Handled = true;
    }

    private void HilfeKlick(object? sender, RoutedEventArgs e)
        => Hilfe.Oeffnen(Hilfe.Abschnitt(Vm.Aktuell));

    // ---- Tab-Leiste: Schließen, Ziehen, Menü ----

    private Tab? _ziehTab;
    /// <summary>
    /// _ziehTab and _ziehStart record the left press. TabZiehen clears _ziehTab when a drag starts,
    /// so one press starts at most one drag.
    /// </summary>
    private Point _ziehStart;
    /// <summary>
    /// Overwritten on every right press in the strip; it is null when the press was not on a tab.
    /// </summary>
    private Tab? _menueTab;

    private void TabLeisteVerdrahten()
    {
        TabLeiste.SelectionChanged += TabSichtbarMachen;
        // The handler on the ListBox catches clicks from every button inside the tab items as they
        // bubble up. TabSchliessenKlick then filters them by Tag.
        TabLeiste.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(TabSchliessenKlick));
        // These are preview handlers on the whole strip, each mapped to the item under the
        // pointer, so the handlers get the ListBoxItem or null as sender.
        TabLeiste.PreviewMouseDown += (_, e) => TabMausGedrueckt(TabElement(e.OriginalSource), e);
        TabLeiste.PreviewMouseRightButtonDown += (_, e) =>
            _menueTab = TabElement(e.OriginalSource)?.DataContext as Tab;
        TabLeiste.PreviewMouseMove += (_, e) => TabZiehen(TabElement(e.OriginalSource), e);
        TabLeiste.Drop += (_, e) => TabAbgelegt(TabElement(e.OriginalSource), e);

        var menue = new ContextMenu();

        void Eintrag(string text, RoutedEventHandler aktion, string? taste = null)
        {
            var eintrag = new MenuItem { Header = text, InputGestureText = taste ?? "" };
            eintrag.Click += aktion;
            menue.Items.Add(eintrag);
        }

        Eintrag("Schließen", MenueSchliessen, "Strg+W");
        Eintrag("Andere schließen", MenueAndereSchliessen);
        Eintrag("Rechts davon schließen", MenueRechtsSchliessen);
        Eintrag("Alle gespeicherten schließen", MenueGespeicherteSchliessen);
        menue.Items.Add(new Separator());
        Eintrag("In Belegliste zeigen", MenueInBelegliste);
        // A right click outside any tab closes the menu as soon as it opens.
        menue.Opened += (_, _) =>
        {
            if (_menueTab is null)
                menue.IsOpen = false;
        };
        TabLeiste.ContextMenu = menue;
    }

    /// <summary>ListBoxItem, in dem das angeklickte Element liegt.</summary>
    private static ListBoxItem? TabElement(object quelle)
    {
        DependencyObject? knoten = quelle as DependencyObject;
        // The walk uses the visual tree for Visual and Visual3D nodes and the logical tree for
        // other nodes, such as text elements. It returns null when no ListBoxItem is above the
        // node or the source is not a DependencyObject.
        while (knoten is not null && knoten is not ListBoxItem)
            knoten = knoten is Visual or Visual3D
                ? VisualTreeHelper.GetParent(knoten) : LogicalTreeHelper.GetParent(knoten);
        return knoten as ListBoxItem;
    }

    private static Tab? TabVon(object? sender) => (sender as FrameworkElement)?.DataContext as Tab;

    private async void TabMausGedrueckt(object? sender,
        MouseButtonEventArgs e)
    {
        if (TabVon(sender) is not Tab tab) return;
        // A middle click closes the tab and marks the event handled.
        if (e.ChangedButton == MouseButton.Middle)
        {
            e.Handled = true;
            await Vm.TabSchliessenAsync(tab);
        }
        else if (e.ChangedButton == MouseButton.Left)
        {
            _ziehStart = e.GetPosition(this);
            _ziehTab = tab;
        }
    }

    private async void TabSchliessenKlick(object? sender, RoutedEventArgs e)
    {
        // Only buttons tagged "Schliessen" are taken; other button clicks keep bubbling.
        if (e.OriginalSource is not Button knopf || knopf.Tag as string != "Schliessen") return;
        if (knopf.DataContext is not Tab tab) return;
        e.Handled = true;
        await Vm.TabSchliessenAsync(tab);
    }

    private void TabZiehen(object? sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed || _ziehTab is null || sender is not ListBoxItem element)
            return;
        // Only horizontal movement counts, so vertical jitter never starts a drag.
        if (Math.Abs(e.GetPosition(this).X - _ziehStart.X)
            < SystemParameters.MinimumHorizontalDragDistance)
            return;
        Tab tab = _ziehTab;
        // Cleared before DoDragDrop, which blocks until the drop ends.
        _ziehTab = null;
        DragDrop.DoDragDrop(element, tab, DragDropEffects.Move);
    }

    private void TabAbgelegt(object? sender, DragEventArgs e)
    {
        // Data of another type, or a drop outside any tab, is ignored.
        if (e.Data.GetData(typeof(Tab)) is not Tab verschoben) return;
        if (TabVon(sender) is not Tab ziel) return;
        Vm.Tabliste.Verschieben(verschoben, ziel);
        // The moved tab becomes the active one.
        Vm.AktiverTab = verschoben;
    }

    /// <summary>Tab, auf dem das Kontextmenü geöffnet wurde.</summary>
    private Tab? TabVonMenue(object? sender) => _menueTab;

    private async void MenueSchliessen(object? sender, RoutedEventArgs e)
    {
        if (TabVonMenue(sender) is { } tab) await Vm.TabSchliessenAsync(tab);
    }

    private async void MenueAndereSchliessen(object? sender, RoutedEventArgs e)
    {
        if (TabVonMenue(sender) is { } tab)
            await Vm.Tabliste.SchliessenAsync(Vm.Tabliste.Andere(tab), HauptViewModel.Frage);
    }

    private async void MenueRechtsSchliessen(object? sender, RoutedEventArgs e)
    {
        if (TabVonMenue(sender) is { } tab)
            await Vm.Tabliste.SchliessenAsync(Vm.Tabliste.RechtsVon(tab), HauptViewModel.Frage);
    }

    private async void MenueGespeicherteSchliessen(object? sender, RoutedEventArgs e)
        => await Vm.Tabliste.SchliessenAsync(Vm.Tabliste.Gespeicherte, HauptViewModel.Frage);

    /// <summary>Zeigt den Beleg des Tabs in der Belegliste.</summary>
    private async void MenueInBelegliste(object? sender, RoutedEventArgs e)
    {
        // This also covers a null _menueTab.
        if (TabVonMenue(sender)?.Inhalt is not BelegEditorViewModel editor)
        {
            Meldung.Info("„In Belegliste zeigen“ ist nur für Beleg-Tabs möglich.");
            return;
        }

        await Vm.InBelegeZeigenAsync(editor);
    }

    // ---- Überlaufliste ----

    private void UeberlaufGeoeffnet(object? sender, RoutedEventArgs e)
    {
        // The list is rebuilt on each opening, so it shows the current tabs with an empty search.
        UeberlaufSuche.Text = "";
        UeberlaufFiltern();
        // Focus is deferred to Input priority on the dispatcher, so it runs after the work already
        // queued ahead of it.
        Dispatcher.BeginInvoke(() => UeberlaufSuche.Focus(), DispatcherPriority.Input);
    }

    private void UeberlaufGefiltert(object? sender, TextChangedEventArgs e) => UeberlaufFiltern();

    private void UeberlaufFiltern()
    {
        string suche = UeberlaufSuche.Text.Trim();
        // This is a case-insensitive substring match on the title; for example, "rech" matches
        // "Rechnung 12". An empty search lists all tabs.
        UeberlaufListe.ItemsSource = Vm.Tabs
            .Where(t => suche.Length == 0 || t.Titel.Contains(suche, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // The first match is preselected, so Enter takes it.
        UeberlaufListe.SelectedIndex = 0;
    }

    private void UeberlaufGewaehlt(object? sender, MouseButtonEventArgs e) => UeberlaufAktivieren();

    private void UeberlaufTaste(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
            UeberlaufAktivieren();
    }

    private void UeberlaufAktivieren()
    {
        if (UeberlaufListe.SelectedItem is Tab tab)
            Vm.AktiverTab = tab;
        // UeberlaufKnopf is unchecked in both cases, even when no tab was selected.
        UeberlaufKnopf.IsChecked = false;
    }
}
