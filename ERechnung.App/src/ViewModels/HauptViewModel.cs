/*
 * Main-window view model that builds the navigation entries, each holding a factory for its area
 * view model, and keeps the selected entry in step with the active tab of a Tabliste. Selecting an
 * entry opens or activates that area's tab, and a change of active tab sets the selection back,
 * guarded by a flag so it does not reopen anything. After construction it loads the license state
 * into a banner text and creates due subscription invoices, then repeats both every six hours on a
 * dispatcher timer. When receipts change, the other receipt-related area tabs reload at once if
 * active, or are marked stale and reload on their next activation.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using ERechnung.Anwendung;
using ERechnung.App.Infrastruktur;
using ERechnung.Core.Lizenzierung;
using ERechnung.Core.Sicherheit;
using ERechnung.Server;
using Wpf.Ui.Controls;

namespace ERechnung.App.ViewModels;

public partial class HauptViewModel : ObservableObject
{
    /// <summary>Schwelle, ab der gewarnt wird, dass sehr viele Tabs offen sind</summary>
    public const int VieleTabs = 20;

    /// <summary>
    /// Shared data access for every call here; its current user's role decides which admin entries
    /// appear and whether subscription invoices are created automatically.
    /// </summary>
    public IDatenzugriff Daten { get; }
    public string Datenbankpfad { get; }
    /// <summary>
    /// Display name followed by the role label in parentheses, built once in the constructor.
    /// </summary>
    public string Benutzertext { get; }
    public ObservableCollection<NavEintrag> Navigation { get; } = new();
    /// <summary>Die geöffneten Tabs (Bereiche und Belege) samt Aktiv-Tab-Verwaltung.</summary>
    public Tabliste Tabliste { get; } = new();
    /// <summary>
    /// Returns the collection object exposed by Tabliste, so tabs added or removed there show up
    /// here.
    /// </summary>
    public ObservableCollection<Tab> Tabs => Tabliste.Tabs;

    /// <summary>
    /// Forwards to Tabliste.Aktiv; the change notification for this property is raised in
    /// AktivGewechselt, not in the setter.
    /// </summary>
    public Tab? AktiverTab
    {
        get => Tabliste.Aktiv;
        set => Tabliste.Aktiv = value;
    }

    /// <summary>
    /// ZoomText is notified along with Zoom; a zoom of 1.25 yields "Ansicht 125 %", since the "0"
    /// format rounds to whole percent.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ZoomText))]
    private double _zoom = 1.0;
    public string ZoomText => $"Ansicht {Zoom * 100:0} %";

    /// <summary>
    /// Setting this to a non-null entry opens that area through OnAuswahlChanged, unless
    /// _navAbgleich is set.
    /// </summary>
    [ObservableProperty] private NavEintrag? _auswahl;
    [ObservableProperty] private bool _navigationKompakt;
    /// <summary>
    /// Content of the active tab, or null when no tab is active; notified from AktivGewechselt.
    /// </summary>
    public object? Aktuell => Tabliste.Aktiv?.Inhalt;
    /// <summary>
    /// True only while AktivGewechselt writes Auswahl, so the selection follows the tab without
    /// triggering another open.
    /// </summary>
    private bool _navAbgleich;
    /// <summary>
    /// Once set, the many-tabs warning is not shown again for the life of this instance.
    /// </summary>
    private bool _vieleTabsGemeldet;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(LizenzhinweisSichtbar))]
    private string? _lizenzhinweis;
    [ObservableProperty] private InfoBarSeverity _lizenzhinweisArt;
    /// <summary>
    /// A null text from the last case in LizenzhinweisSetzen hides the banner.
    /// </summary>
    public bool LizenzhinweisSichtbar => !string.IsNullOrEmpty(Lizenzhinweis);

    /// <summary>
    /// Created on the first run of LizenzhinweisLadenAsync and then kept running; the null check
    /// prevents a second timer.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _abgleichTimer;

    /// <param name="daten">Zugriff auf Anwendungsschicht oder Server — mit den Rechten des Benutzers.</param>
    /// <param name="datenbankpfad">Ablageort der Datenbank (Anzeige; bei Netz-Betrieb der Serverrechner)</param>
    /// <param name="netz">Netzsteuerung der eigenen Installation (nur bei Netz-Server vorhanden)</param>
    public HauptViewModel(IDatenzugriff daten, string datenbankpfad, Netzsteuerung? netz = null)
    {
        Daten = daten;
        Datenbankpfad = datenbankpfad;
        Benutzertext = daten.Benutzer.Anzeigename + " (" + Rechte.Bezeichnung(daten.Benutzer.Rolle) + ")";

        // Factories run only when a tab is first opened, not here; the order matters because
        // Navigation[0] must stay "Belege" for the constructor, NeuerBelegAsync and
        // InBelegeZeigenAsync.
        Navigation.Add(new NavEintrag("Belege", (SymbolRegular)58712, () => new BelegeViewModel(this)));
        Navigation.Add(new NavEintrag("Offene Posten", (SymbolRegular)62800, () => new OffenePostenViewModel(this)));
        Navigation.Add(new NavEintrag("Mahnwesen", (SymbolRegular)63594, () => new MahnwesenViewModel(this)));
        Navigation.Add(new NavEintrag("Export DATEV / Simba", (SymbolRegular)57544, () => new ExportViewModel(this)));
        Navigation.Add(new NavEintrag("Kunden", (SymbolRegular)62889, () => new KundenViewModel(daten)));
        Navigation.Add(new NavEintrag("Aufträge (Abschläge)", (SymbolRegular)61754, () => new ProjekteViewModel(this)));
        Navigation.Add(new NavEintrag("Abo-Rechnungen", (SymbolRegular)61810, () => new AboViewModel(this)));
        Navigation.Add(new NavEintrag("Artikel / Positionen", (SymbolRegular)57788, () => new ArtikelViewModel(daten)));
        Navigation.Add(new NavEintrag("Bankkonten", (SymbolRegular)57870, () => new BankkontenViewModel(daten)));
        Navigation.Add(new NavEintrag("Zahlungsbedingungen", (SymbolRegular)62885, () => new ZahlungsbedingungenViewModel(daten)));
        Navigation.Add(new NavEintrag("Textbausteine", (SymbolRegular)63436, () => new TextbausteineViewModel(daten)));
        Navigation.Add(new NavEintrag("Steuersätze", (SymbolRegular)57907, () => new SteuersaetzeViewModel(daten)));
        Navigation.Add(new NavEintrag("Nummernkreise", (SymbolRegular)62846, () => new NummernkreiseViewModel(daten)));
        Navigation.Add(new NavEintrag("Formulare (Design)", (SymbolRegular)62467, () => new FormulareViewModel(daten)));
        Navigation.Add(new NavEintrag("Firmendaten", (SymbolRegular)61957, () => new FirmaViewModel(daten)));
        Navigation.Add(new NavEintrag("E-Mail", (SymbolRegular)62727, () => new EmailViewModel(daten)));
        Navigation.Add(new NavEintrag("Benutzer", (SymbolRegular)62905, () => new BenutzerViewModel(daten)));
        // Network and backup entries need both a network controller and the administration right.
        if (netz != null && Rechte.Darf(daten.Benutzer.Rolle, Recht.Verwaltung))
        {
            Navigation.Add(new NavEintrag("Netzwerk", (SymbolRegular)62555, () => new NetzwerkViewModel(netz)));
            Navigation.Add(new NavEintrag("Datensicherung", (SymbolRegular)61777, () => new DatensicherungViewModel(daten, netz.Factory)));
        }
        // The service entry needs Windows, the administration right and either a network
        // controller or a true first item from Dienstbetrieb.Status(); netz may still be null when
        // passed on.
        if (OperatingSystem.IsWindows() && Rechte.Darf(daten.Benutzer.Rolle, Recht.Verwaltung)
            && (netz != null || Dienstbetrieb.Status().Item1))
        {
            Navigation.Add(new NavEintrag("Windows-Dienst", (SymbolRegular)63340, () => new DienstViewModel(netz)));
        }
        Navigation.Add(new NavEintrag("Lizenz", (SymbolRegular)62647, () => new LizenzViewModel(this)));
        Navigation.Add(new NavEintrag("Info / Credits", (SymbolRegular)62628, () => new InfoViewModel()));

        // Subscribed before Auswahl is set, so the first tab activation already raises AktiverTab
        // and Aktuell.
        Tabliste.PropertyChanged += AktivGewechselt;
        // Through OnAuswahlChanged this opens the first area as a tab, fire-and-forget.
        Auswahl = Navigation[0];
        // Not awaited; failures in the license part are caught inside the method.
        _ = LizenzhinweisLadenAsync();
    }

    partial void OnAuswahlChanged(NavEintrag? value)
    {
        // Skips nulls, which occur when the active tab carries no NavEintrag, such as editor tabs.
        if (!_navAbgleich && value != null)
            _ = BereichOeffnenAsync(value);
    }

    private async Task LizenzhinweisLadenAsync()
    {
        try
        {
            // Datenschutz: vor dem ersten Online-Abgleich einmalig hinweisen.
            Infrastruktur.Datenschutzhinweis.EinmalZeigen();
            // The earlier state is kept so the info message appears only when the reason newly
            // becomes AbgleichFehlt, not on every start.
            var vorher = await Daten.LizenzstandAsync();
            var s = await Daten.LizenzAutomatischAbgleichenAsync();
            LizenzhinweisSetzen(s);
            if (s.Onlinegrund == Onlinegrund.AbgleichFehlt && vorher.Onlinegrund != s.Onlinegrund)
                Meldung.Info(s.Text);
        }
        catch
        {
            // kein Lizenzstand verfügbar → kein Hinweis
        }
        // Runs whether the license part succeeded or threw.
        await AboRechnungenAutomatischAsync();
        // Periodischer Abgleich alle 6 Stunden.
        if (_abgleichTimer == null)
        {
            _abgleichTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromHours(6) };
            _abgleichTimer.Tick += async (_, _) =>
            {
                // Errors are swallowed so the next tick simply tries again; the invoice step still
                // runs afterwards.
                try { LizenzhinweisSetzen(await Daten.LizenzAutomatischAbgleichenAsync()); }
                catch { /* beim nächsten Tick erneut */ }
                await AboRechnungenAutomatischAsync();
            };
            _abgleichTimer.Start();
        }
    }

    /// <summary>
    /// Fällige Abo-Rechnungen automatisch erzeugen; erstellte Belege und Meldungen anzeigen und die Bereiche nachladen.
    /// Ohne Schreibrecht oder bei Lizenzsperre still.
    /// </summary>
    private async Task AboRechnungenAutomatischAsync()
    {
        // Users without the right to edit receipts get no automatic invoices and no message.
        if (!Rechte.Darf(Daten.Benutzer.Rolle, Recht.BelegeBearbeiten)) return;
        try
        {
            var erg = await Daten.AboRechnungenErzeugenAsync();
            // Nothing created and nothing to report, so no reload and no message.
            if (erg.Belege.Count == 0 && erg.Meldungen.Count == 0) return;
            BelegeGeaendert();   // erzeugte Belege in den Bereichen nachladen
            // Not-yet-finalized receipts are drafts; with 3 created and 1 draft the message reads
            // "3 erstellt, davon 1 als Entwurf …".
            var zuFreigabe = erg.Belege.Count(b => !b.IstFestgeschrieben);
            Meldung.Info($"Abo-Rechnungen: {erg.Belege.Count} erstellt" +
                         (zuFreigabe > 0 ? $", davon {zuFreigabe} als Entwurf zur Freigabe (Menü „Abo-Rechnungen“)." : ".") +
                         (erg.Meldungen.Count > 0 ? "\n\n" + string.Join("\n", erg.Meldungen) : ""));
        }
        catch (LizenzFehlerException) { /* Lizenzsperre — nichts automatisch anstoßen */ }
        catch { /* still */ }
    }

    /// <summary>
    /// Cases are tested top to bottom and the first match wins. OhneLizenz with 45 days left, or no
    /// day count, gives the informational beta text; with 10 days it gives the warning. Five or
    /// more days without an online check is tested before Abgelaufen and the expiry warning, so an
    /// expired license unsynced for 6 days shows the sync warning. A state no case matches yields
    /// null and hides the banner.
    /// </summary>
    public void LizenzhinweisSetzen(Lizenzstand s)
    {
        (string? Text, InfoBarSeverity Art) x = s.Zustand switch
        {
            Lizenzzustand.OhneLizenz when s.TageBisAblauf is null or > 30 =>
                ($"Beta bis {s.Probeende:dd.MM.yyyy}: Alles ist nutzbar, Belege sind echte Belege. Nach dem Kauf einer Lizenz (Menü „Lizenz“) geht es mit allen Daten nahtlos weiter.", InfoBarSeverity.Informational),
            Lizenzzustand.OhneLizenz =>
                ($"Die Beta endet in {s.TageBisAblauf} Tag(en) am {s.Probeende:dd.MM.yyyy}. Danach bleiben alle Belege lesbar, neue Belege gehen nur mit Lizenz – bitte rechtzeitig eine Lizenz kaufen (Menü „Lizenz“). Alle Daten, Nummern und Entwürfe laufen dann nahtlos weiter.", InfoBarSeverity.Warning),
            Lizenzzustand.OnlineGesperrt =>
                (s.Text!, InfoBarSeverity.Error),
            // Online-Prüfung erst ab 5 Tagen ohne Abgleich sichtbar
            _ when s.TageOhneAbgleich is { } tage && tage >= 5 =>
                ($"Seit {tage} Tagen konnte die Lizenz nicht online geprüft werden. Nach {7} Tagen sind keine neuen Belege mehr möglich – bitte die Internetverbindung prüfen (Menü „Lizenz“ → „Jetzt online abgleichen“).", InfoBarSeverity.Warning),
            _ when s.Onlinehinweis is { } hinweis && s.Lizenz is null && s.Zustand != Lizenzzustand.OnlineGesperrt =>
                (hinweis, InfoBarSeverity.Warning),
            Lizenzzustand.Abgelaufen =>
                (s.Text + " Bitte unter „Lizenz“ einen neuen Lizenzschlüssel einspielen.", InfoBarSeverity.Error),
            _ when s.TageBisAblauf is { } tage and <= 30 =>
                ($"{(s.Zustand == Lizenzzustand.Testphase ? "Die Testphase" : s.Probe ? "Die Beta" : "Die Lizenz")} endet in {tage} Tag(en) am {s.Ende:dd.MM.yyyy}. Bitte rechtzeitig verlängern (Menü „Lizenz“).", InfoBarSeverity.Warning),
            Lizenzzustand.Testphase =>
                ($"Testphase bis {s.Ende:dd.MM.yyyy} – alle Module freigeschaltet.", InfoBarSeverity.Informational),
            _ => (null, InfoBarSeverity.Informational),
        };
        // Setting Lizenzhinweis also notifies LizenzhinweisSichtbar.
        Lizenzhinweis = x.Text;
        LizenzhinweisArt = x.Art;
    }

    private void AktivGewechselt(object? sender, PropertyChangedEventArgs e)
    {
        // Only changes of Tabliste.Aktiv are handled; other property names are ignored.
        switch (e.PropertyName)
        {
            case nameof(Tabliste.Aktiv):
                OnPropertyChanged(nameof(AktiverTab));
                OnPropertyChanged(nameof(Aktuell));
                // Navigations-Eintrag an den aktiven Tab-Zusatz angleichen
                _navAbgleich = true;
                Auswahl = AktiverTab?.Zusatz as NavEintrag;
                _navAbgleich = false;
                // Beim Wechsel auf einen veralteten Bereich Daten nachladen
                if (AktiverTab is { Veraltet: true } tab && tab.Inhalt is ISeite s)
                {
                    // Cleared before loading, so a quick switch back does not start a second
                    // reload.
                    tab.Veraltet = false;
                    _ = Meldung.SicherAsync(s.LadenAsync);
                }
                break;
        }
    }

    /// <summary>Öffnet den Bereich als Tab; ist er schon offen, wird der vorhandene Tab verwendet.</summary>
    public async Task<Tab> BereichOeffnenAsync(NavEintrag nav)
    {
        // Keyed by "Bereich:" plus title, so each area opens at most once; the factory is called
        // only when the key is new, and an existing tab is returned without reloading.
        var (tab, neu) = Tabliste.Oeffnen("Bereich:" + nav.Titel, nav.Erzeugen, true);
        if (neu)
        {
            // Zusatz points back to the entry so AktivGewechselt can select it again when this tab
            // becomes active.
            tab.Titel = nav.Titel; tab.Symbol = nav.Symbol; tab.Zusatz = nav;
            if (tab.Inhalt is ISeite s) await Meldung.SicherAsync(s.LadenAsync);
            VieleTabsPruefen();
        }
        return tab;
    }

    /// <summary>
    /// Öffnet das Bereichs-ViewModel als Tab — jeder Bereich nur einmal (der bestehende wird aktiviert).
    /// Belege-Editoren hingegen öffnen je Beleg einen eigenen Tab.
    /// </summary>
    public async Task OeffnenAsync(object seite)
    {
        // Editors are keyed by their own Schluessel; if that key is already open, the passed
        // editor is not used and nothing is loaded.
        if (seite is BelegEditorViewModel editor)
        {
            var (tab, neu) = Tabliste.Oeffnen(editor.Schluessel, () => editor, false);
            if (!neu) return;
            BelegTabEinrichten(tab, editor);
            await Meldung.SicherAsync(editor.LadenAsync);
            VieleTabsPruefen();
            return;
        }
        // Areas are matched by the runtime type of their content; unlike BereichOeffnenAsync, an
        // existing tab is activated and reloaded.
        var vorhanden = Tabs.FirstOrDefault(t => t.IstBereich && t.Inhalt!.GetType() == seite.GetType());
        if (vorhanden != null)
        {
            AktiverTab = vorhanden;
            if (vorhanden.Inhalt is ISeite s) await Meldung.SicherAsync(s.LadenAsync);
            return;
        }
        // Otherwise keyed by "Seite:" plus type name; no Zusatz is set, so the navigation
        // selection becomes null while such a tab is active.
        var (tabNeu, istNeu) = Tabliste.Oeffnen("Seite:" + seite.GetType().Name, () => seite, true);
        if (istNeu)
        {
            // "KundenViewModel" becomes the title "Kunden".
            tabNeu.Titel = seite.GetType().Name.Replace("ViewModel", "");
            if (seite is ISeite neu) await Meldung.SicherAsync(neu.LadenAsync);
        }
    }

    /// <summary>Belege-Editor-Tab: Titel, Hinweis und Symbol mit dem Editor mitführen.</summary>
    private void BelegTabEinrichten(Tab tab, BelegEditorViewModel editor)
    {
        // Copies the editor's title, hint and finalized-state symbol onto the tab, then raises the
        // tab's dependent properties.
        void abgleichen()
        {
            tab.Titel = editor.TabTitel;
            tab.Hinweis = editor.TabHinweis;
            tab.Symbol = editor.Beleg.IstFestgeschrieben ? (SymbolRegular)59280 : (SymbolRegular)62343;
            tab.Geaendert(nameof(Tab.IstGeaendert));
            tab.Geaendert(nameof(Tab.Schluessel));
        }
        abgleichen();
        // Attached only for newly opened editor tabs and never detached, so the tab follows the
        // editor while the editor lives.
        editor.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(BelegEditorViewModel.IstGeaendert) or nameof(BelegEditorViewModel.Beleg)
                or nameof(BelegEditorViewModel.Titel) or nameof(BelegEditorViewModel.Kunde))
                abgleichen();
        };
    }

    /// <summary>Einmaliger Hinweis, sobald sehr viele Tabs offen sind.</summary>
    private void VieleTabsPruefen()
    {
        // With the threshold at 20, the warning appears on the open that brings the count to 20 or
        // more.
        if (_vieleTabsGemeldet || Tabs.Count < VieleTabs) return;
        _vieleTabsGemeldet = true;
        Meldung.Info($"Es sind {Tabs.Count} Tabs offen. Nicht benötigte Tabs bitte schließen (Rechtsklick auf einen Tab → „Alle gespeicherten schließen“).");
    }

    /// <summary>Speichern-Rückfrage: ja = speichern und schließen; nein = ungespeicherte Änderungen verwerfen; abbrechen = Tab bleibt offen.</summary>
    public static Task<Schliessfrage> Frage(Tab tab)
    {
        // Modal and synchronous; the result is wrapped in a completed Task to fit the callback
        // that Tabliste.SchliessenAsync expects.
        var antwort = System.Windows.MessageBox.Show("„" + tab.Titel + "“ hat ungespeicherte Änderungen. Speichern?",
            "OBVOLIN-Kontor", System.Windows.MessageBoxButton.YesNoCancel, System.Windows.MessageBoxImage.Question);
        // Any answer other than Yes or No, including closing the box, counts as cancel.
        return Task.FromResult(antwort switch
        {
            System.Windows.MessageBoxResult.Yes => Schliessfrage.Speichern,
            System.Windows.MessageBoxResult.No => Schliessfrage.Verwerfen,
            _ => Schliessfrage.Abbrechen,
        });
    }

    /// <summary>Schließt einen Tab — bei ungespeicherten Editor-Tabs mit Speichern-Rückfrage.</summary>
    public Task<bool> TabSchliessenAsync(Tab tab) => Tabliste.SchliessenAsync(tab, Frage);

    public async Task SchliessenAsync(object inhalt)
    {
        // Matches content by reference; does nothing if the content is not open in any tab.
        var tab = Tabs.FirstOrDefault(t => t.Inhalt == inhalt);
        if (tab != null) await TabSchliessenAsync(tab);
    }

    /// <summary>
    /// Belegbestand hat sich geändert: der aktive Bereich (Belege, Mahnwesen, Projekte, Offene Posten) lädt sofort neu,
    /// die übrigen beim nächsten Aktivieren. Der Tab des Auslösers bleibt unberührt.
    /// </summary>
    public void BelegeGeaendert(object? ausloeser = null)
    {
        // The triggering view model's own tab is skipped; for example, when Belege triggers, an
        // inactive Mahnwesen tab is marked stale and reloads through AktivGewechselt when it is
        // activated.
        foreach (var tab in Tabs.Where(t =>
            t.IstBereich && !ReferenceEquals(t.Inhalt, ausloeser) &&
            t.Inhalt is BelegeViewModel or MahnwesenViewModel or ProjekteViewModel or OffenePostenViewModel))
        {
            // Only the active tab reloads now, so inactive areas cost no load until they are
            // shown.
            if (ReferenceEquals(tab, AktiverTab) && tab.Inhalt is ISeite s)
                _ = Meldung.SicherAsync(s.LadenAsync);
            else
                tab.Veraltet = true;
        }
    }

    /// <summary>Offener Editor-Tab für eine Beleg-Id (oder null).</summary>
    public BelegEditorViewModel? OffenerEditor(int belegId) =>
        Tabliste.Finde("Beleg:" + belegId)?.Inhalt as BelegEditorViewModel;

    /// <summary>Offenen Editor-Tab eines Belegs neu laden.</summary>
    public Task BelegNeuLadenAsync(int belegId) => OffenerEditor(belegId)?.NeuLadenAsync() ?? Task.CompletedTask;

    /// <summary>Editor-Tab eines Belegs ohne Rückfrage entfernen.</summary>
    public void BelegTabEntfernen(int belegId)
    {
        // Removes directly through Tabliste.Entfernen, with no save question.
        var tab = Tabliste.Finde("Beleg:" + belegId);
        if (tab != null) Tabliste.Entfernen(tab);
    }

    /// <summary>Neuen Beleg anlegen: Bereich „Belege“ öffnen und dessen Neu-Befehl ausführen.</summary>
    public async Task NeuerBelegAsync()
    {
        var tab = await BereichOeffnenAsync(Navigation[0]);   // Navigation[0] ist „Belege“
        // Runs the new-receipt command only if the tab really holds the receipts view model; an
        // already open area is not reloaded first.
        if (tab.Inhalt is BelegeViewModel vm) await vm.NeuCommand.ExecuteAsync(null);
    }

    /// <summary>In den Belege-Bereich wechseln und einen Beleg zeigen.</summary>
    public async Task InBelegeZeigenAsync(BelegEditorViewModel editor)
    {
        var tab = await BereichOeffnenAsync(Navigation[0]);   // Navigation[0] ist „Belege“
        // Hands over id and number of the editor's receipt to the receipts area.
        if (tab.Inhalt is BelegeViewModel vm) await vm.ZeigenAsync(editor.Beleg.Id, editor.Beleg.Nummer);
    }
}
