/*
 * Picks the start mode from the command-line arguments: running headless as a Windows service,
 * installing or removing that service, building a test package, opening demo data, or the normal
 * interactive start. The normal start sets German culture and error handling. StartenAsync then
 * loops until the user is signed in, either to a remote main instance or to a local database file.
 * Each step that needs another choice re-shows the start window. HauptfensterZeigen shows the main
 * window, and when that window closes after a sign-out it calls StartenAsync again, so sign-in and
 * main window alternate until the user quits.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Markup;
using ERechnung.Anwendung;
using ERechnung.App.Fenster;
using ERechnung.App.Infrastruktur;
using ERechnung.Client;
using ERechnung.Mail;
using ERechnung.Server;
using Microsoft.EntityFrameworkCore;

namespace ERechnung.App;

public partial class App : Application
{
    /// <summary>Wahr, wenn OBVOLIN-Kontor als Windows-Dienst läuft.</summary>
    public static bool Dienstmodus { get; private set; }

    /// <summary>
    /// The argument checks run in a fixed order. Service mode, service set-up and service removal
    /// all finish before any culture, error dialog or license setup. Test package and demo come
    /// after the culture is set but before the license check.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Als Windows-Dienst startet OBVOLIN-Kontor ohne Fenster.
        if (e.Args.Contains("--dienst", StringComparer.OrdinalIgnoreCase))
        {
            Dienstmodus = true;
            // With no window in service mode, dispatcher exceptions are only logged and marked
            // handled, so they never open a dialog.
            DispatcherUnhandledException += (_, a) =>
            {
                Fehlerprotokoll.Schreiben(a.Exception);
                a.Handled = true;
            };
            int code;
            try
            {
                // The exit code of the service run becomes the process exit code, and any
                // exception maps to 1.
                code = await Dienstbetrieb.AusfuehrenAsync(e.Args);
            }
            catch (Exception ausnahme)
            {
                Fehlerprotokoll.Schreiben(ausnahme);
                code = 1;
            }
            Shutdown(code);
            return;
        }

        var einrichten = Array.FindIndex(e.Args, a => a.Equals("--dienst-einrichten", StringComparison.OrdinalIgnoreCase));
        if (einrichten >= 0)
        {
            try
            {
                // Expects a name right after --dienst-einrichten and an optional port after it:
                // "--dienst-einrichten X 5000" gives port 5000, while a missing or non-numeric
                // third value falls back to Rpc.StandardPort. A missing name makes the index
                // access throw, which the catch reports before exiting with 1.
                var port = einrichten + 2 < e.Args.Length && int.TryParse(e.Args[einrichten + 2], out var p) ? p : Anwendung.Netz.Rpc.StandardPort;
                // Environment.ProcessPath passes the path of the running executable.
                Dienstbetrieb.Einrichten(Environment.ProcessPath!, e.Args[einrichten + 1], port);
                Shutdown(0);
            }
            catch (Exception ex)
            {
                Meldung.Fehler(ex);
                Shutdown(1);
            }
            return;
        }

        if (e.Args.Contains("--dienst-entfernen", StringComparer.OrdinalIgnoreCase))
        {
            var index = Array.FindIndex(e.Args, a => a.Equals("--dienst-entfernen", StringComparison.OrdinalIgnoreCase));
            try
            {
                // The value after --dienst-entfernen is optional; without it, null is passed.
                Dienstbetrieb.Entfernen(index + 1 < e.Args.Length ? e.Args[index + 1] : null);
                Shutdown(0);
            }
            catch (Exception ex)
            {
                Meldung.Fehler(ex);
                Shutdown(1);
            }
            return;
        }

        // Only interactive starts remain from here. Unhandled UI exceptions go to Unbehandelt.
        Zeitmarke.Einschalten();
        DispatcherUnhandledException += Unbehandelt;
        Bildschirm.Einschalten();

        // Das Hauptprogramm räumt liegengebliebene Mailversuche weg.
        Task.Run(() => Mailprogramm.Aufraeumen());

        // Deutsche Zeit- und Datumsangaben in der gesamten Oberfläche,
        // unabhängig von den Einstellungen des Windows-Kontos.
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = Anzeige.De;
        System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = Anzeige.De;
        // The culture defaults apply to threads, but WPF elements take their formatting language
        // from LanguageProperty, so that is overridden too for bindings to format as de-DE.
        FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement),
            new FrameworkPropertyMetadata(XmlLanguage.GetLanguage("de-DE")));

        // --pruefpaket takes an optional folder argument; without one, PruefpaketAsync builds a
        // timestamped folder under Documents.
        var pruefpaket = Array.FindIndex(e.Args, a => a.Equals("--pruefpaket", StringComparison.OrdinalIgnoreCase));
        if (pruefpaket >= 0)
        {
            await PruefpaketAsync(pruefpaket + 1 < e.Args.Length ? e.Args[pruefpaket + 1] : null);
            return;
        }

        if (e.Args.Contains("--demo", StringComparer.OrdinalIgnoreCase))
        {
            await DemoStartenAsync();
            return;
        }

        // Prüfpaket und Demo kommen ohne Lizenzprüfung aus.
        Onlinelizenz.Einschalten();
        // With auswahlErzwingen false, StartenAsync may reopen the last database or network host
        // without showing the start window.
        await StartenAsync(auswahlErzwingen: false);
    }

    private async Task DemoStartenAsync()
    {
        // The demo database uses a fixed path under the temp folder, so every demo start works
        // with the same file path.
        var pfad = Path.Combine(Path.GetTempPath(), "OBVOLIN-Kontor-Demo", "demo.avokontor");
        IDatenzugriff zugriff;
        try
        {
            zugriff = await Demodaten.AnlegenAsync(pfad);
        }
        catch (Exception ausnahme)
        {
            Meldung.Fehler(ausnahme);
            Shutdown();
            return;
        }
        var factory = await Arbeitsbereich.OeffnenAsync(pfad);
        var netz = new Netzsteuerung(factory, "Demo");
        var haupt = new HauptFenster(zugriff, pfad, netz);
        MainWindow = haupt;
        // Closing the demo window disposes network control and ends the application; unlike
        // HauptfensterZeigen, it never returns to sign-in.
        haupt.Closed += async (_, _) => { await netz.DisposeAsync(); Shutdown(); };
        haupt.Show();
    }

    /// <summary>
    /// Set while an error dialog is open so nested errors do not stack dialogs; the finally resets
    /// it, so the next error after the dialog closes is shown again.
    /// </summary>
    private static bool _zeigtFehler;

    private static void Unbehandelt(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        // Marking the exception handled keeps the application running after any UI-thread
        // exception, and each one is logged before the dialog check.
        e.Handled = true;
        Fehlerprotokoll.Schreiben(e.Exception);

        // Mehrere Fehler in Folge dürfen nicht mehrere Fenster überlagern.
        if (_zeigtFehler) return;
        _zeigtFehler = true;
        try { Meldung.Fehler(e.Exception); }
        finally { _zeigtFehler = false; }
    }

    /// <summary>
    /// Startet je nach gespeichertem Zustand. <paramref name="auswahlErzwingen"/> öffnet stattdessen
    /// das Startfenster, etwa nach „Andere Datenbank“ auf der Anmeldung.
    /// </summary>
    public async Task StartenAsync(bool auswahlErzwingen)
    {
        var konfig = StartKonfig.Laden();
        var auswahl = auswahlErzwingen;

        // Each pass picks a target. Setting auswahl to true and continuing forces the start window
        // on the next pass, which is how every "choose again" path returns.
        while (true)
        {
            string? pfad = null;
            // Network mode is used only when no choice is forced and the saved config has the
            // last-used flag, host and fingerprint all set.
            var netzwerk = !auswahl && konfig is { NetzwerkZuletzt: true, NetzwerkHost: not null, NetzwerkFingerabdruck: not null };
            if (!netzwerk && !auswahl)
            {
                var letzte = konfig.LetzteDatenbank;
                // The last local database is used only if its file still exists; otherwise the
                // start window opens.
                if (letzte != null && File.Exists(letzte)) pfad = letzte;
            }
            if (!netzwerk && pfad == null)
            {
                var startfenster = new StartFenster(konfig);
                // Cancelling the start window, or confirming it with neither network mode nor a
                // file, ends the application.
                if (startfenster.ShowDialog() != true) { Shutdown(); return; }
                netzwerk = startfenster.Netzwerkbetrieb;
                pfad = startfenster.GewaehlteDatenbank;
                if (!netzwerk && pfad == null) { Shutdown(); return; }
            }

            if (netzwerk)
            {
                string host = konfig!.NetzwerkHost!;
                int port = konfig.NetzwerkPort;
                string fp = konfig.NetzwerkFingerabdruck!;
                // On a local host, a registered but stopped service leaves sign-in without a
                // counterpart. "Yes" returns to the start window, while "No" attempts the sign-in
                // anyway.
                if (host is "localhost" or "127.0.0.1")
                {
                    var dienst = Dienstbetrieb.Status();
                    if (dienst.registriert && !dienst.laeuft
                        && Meldung.Frage("Der Windows-Dienst „OBVOLIN-Kontor Hauptinstanz“ läuft auf diesem Rechner nicht (oder startet noch). "
                            + "Ohne ihn ist keine Anmeldung möglich. Die Ursache steht im Protokoll "
                            + @"%ProgramData%\AVO-Kontor\dienst.log." + "\n\nZum Startfenster wechseln? Dort lässt sich der Dienst entfernen; danach öffnet OBVOLIN-Kontor die Datenbank wieder direkt.\n\n(„Nein“: trotzdem anmelden, z. B. wenn der Dienst gerade erst startet.)"))
                    {
                        auswahl = true;
                        continue;
                    }
                }
                // The sign-in callback connects with the saved host, port and fingerprint.
                var anmeldung = new AnmeldeFenster($"Hauptinstanz: {host}:{port} (Netzwerk)", konfig,
                    (b, pw) => Fernverbindung.AnmeldenAsync(host, port, fp, b, pw));
                var ergebnis = anmeldung.ShowDialog();
                if (anmeldung.AndereDatenbank) { auswahl = true; continue; }
                if (ergebnis != true) { Shutdown(); return; }
                // Die Prüfpflichtabfrage steht auf dem Arbeitsplatz, nicht in der Hauptinstanz.
                if (!await Pruefpflichtabfrage.SicherstellenAsync(anmeldung.Ergebnis!))
                {
                    // The remote session is signed out before looping. Because auswahl and konfig
                    // are unchanged, the next pass tries the same host again.
                    if (anmeldung.Ergebnis is ERechnung.Client.Fernzugriff fern) await fern.Verbindung.AbmeldenAsync();
                    continue;
                }
                // Remote sessions pass no network control; only local databases start it below.
                HauptfensterZeigen(anmeldung.Ergebnis!, $"{host}:{port} (Netzwerk)", null);
                return;
            }

            IDbContextFactory<ERechnung.Data.ERechnungDbContext> factory;
            try
            {
                // If opening fails, the path and reason are reported and the loop returns to the
                // start window.
                factory = await Arbeitsbereich.OeffnenAsync(pfad!);
            }
            catch (Exception ausnahme)
            {
                Meldung.Fehler(new InvalidOperationException(
                    $"Die Datenbank „{pfad}“ konnte nicht geöffnet werden:\n{ausnahme.Message}", ausnahme));
                auswahl = true;
                continue;
            }

            // Ist die Datenbank für den Windows-Dienst umgezogen worden, ist diese Kopie alt.
            await using (var pruef = await factory.CreateDbContextAsync())
            {
                // A non-empty "Datenbank.VerschobenNach" setting marks this file as a stale copy.
                // SingleOrDefaultAsync yields null when the key is absent and throws if it occurs
                // more than once.
                var verschoben = await pruef.Einstellungen.Where(x => x.Schluessel == "Datenbank.VerschobenNach")
                    .Select(x => x.Wert).SingleOrDefaultAsync();
                if (!string.IsNullOrEmpty(verschoben)
                    && !Meldung.Frage("Diese Datenbank wurde für den Windows-Dienst nach\n" + verschoben
                        + "\numgezogen und wird nicht mehr verwendet. Änderungen in dieser alten Kopie gehen nicht in die Hauptinstanz über."
                        + "\n\nTrotzdem öffnen? (Empfohlen: „Nein“ und mit der Hauptinstanz verbinden.)"))
                {
                    auswahl = true;
                    continue;
                }
            }

            // The path is remembered only after the file opened and was not rejected as a moved
            // copy.
            konfig.DatenbankMerken(pfad!);

            IDatenzugriff zugriff;
            // A database that is not yet set up runs first-time setup instead of sign-in, and
            // cancelling setup returns to the start window.
            if (!await Arbeitsbereich.IstEingerichtetAsync(factory))
            {
                var ersteinrichtung = new ErsteinrichtungFenster(factory);
                if (ersteinrichtung.ShowDialog() != true) { auswahl = true; continue; }
                zugriff = ersteinrichtung.Ergebnis!;
                // The recovery key is generated and shown only after a completed setup.
                if (zugriff != null)
                    await Meldung.SicherAsync(async () =>
                        new SchluesselFenster(await zugriff.WiederherstellungsschluesselNeuAsync(), pfad!).ShowDialog());
            }
            else
            {
                var anmeldung = new AnmeldeFenster("Datenbank: " + pfad, konfig,
                    (b, pw) => Arbeitsbereich.AnmeldenAsync(factory, b, pw),
                    () => new PasswortVergessenFenster(factory, pfad!));
                var ergebnis = anmeldung.ShowDialog();
                if (anmeldung.AndereDatenbank) { auswahl = true; continue; }
                if (ergebnis != true) { Shutdown(); return; }
                zugriff = anmeldung.Ergebnis!;
            }

            // If this check fails, auswahl keeps its value. The loop then either reopens the
            // remembered database or shows the start window again.
            if (await Pruefpflichtabfrage.SicherstellenAsync(zugriff))
            {
                // Network control is named after the company and started automatically. A returned
                // error text is only shown, and the application still opens.
                Netzsteuerung? netzsteuerung = new(factory, (await zugriff.FirmaAsync()).Name);
                var fehler = await netzsteuerung.AutostartAsync();
                if (fehler != null)
                    Meldung.Info("Der Netzwerkdienst für die Arbeitsplätze konnte nicht gestartet werden:\n\n" + fehler);

                // Berechtigte werden an eine fällige Datensicherung erinnert.
                await SicherungErinnernAsync(zugriff, factory);

                HauptfensterZeigen(zugriff, pfad!, netzsteuerung);
                return;
            }
        }
    }

    /// <summary>
    /// Meldet sich, wenn festgeschriebene Belege im Archiv liegen und die letzte Sicherung älter als
    /// eine Woche ist – oder noch nie erstellt wurde. Nur für den Berechtigten, nur einmal je Start.
    /// </summary>
    private static async Task SicherungErinnernAsync(IDatenzugriff zugriff,
        IDbContextFactory<ERechnung.Data.ERechnungDbContext> factory)
    {
        if (!ERechnung.Core.Sicherheit.Rechte.Darf(zugriff.Benutzer.Rolle, ERechnung.Core.Sicherheit.Recht.Verwaltung))
            return;

        try
        {
            // Ohne festgeschriebene Belege braucht niemand eine Datensicherung.
            await using (var db = await factory.CreateDbContextAsync())
            {
                if (!await db.Belege.AnyAsync(b => b.FestgeschriebenAm != null)) return;
            }

            var letzte = await Datensicherung.LetzteAsync(factory);
            // Example: a backup three days old returns here, while one eight days old, or none at
            // all, leads on to the question.
            if (letzte is { } l && DateTime.Now - l.Zeit < TimeSpan.FromDays(7)) return;

            var meldung = letzte == null
                ? "Es wurde noch keine Datensicherung erstellt."
                : $"Die letzte Datensicherung ist {(DateTime.Now - letzte.Value.Zeit).Days} Tage alt.";
            if (!Meldung.Frage(meldung + "\n\nJetzt eine Sicherung erstellen?")) return;

            // Ohne eingestellten Ordner gilt der Standardordner.
            var ordner = await zugriff.EinstellungAsync("Sicherung.Ordner") ?? ViewModels.DatensicherungViewModel.Standardordner;

            // Runs on the thread pool so the UI stays responsive, and the returned file path is
            // shown afterwards.
            var datei = await Task.Run(() => Datensicherung.ErstellenAsync(factory, ordner, zugriff.Benutzer.Anmeldename));
            Meldung.Info("Sicherung erstellt:\n" + datei);
        }
        catch (Exception ausnahme)
        {
            // Die Erinnerung darf das Öffnen der Anwendung nicht verhindern.
            Fehlerprotokoll.Schreiben(ausnahme);
            Meldung.Info("Die Datensicherung ist fehlgeschlagen:\n" + ausnahme.Message);
        }
    }

    /// <summary>
    /// Erzeugt ein Prüfpaket im angegebenen Ordner und zeigt diesen an.
    /// </summary>
    private async Task PruefpaketAsync(string? ordner)
    {
        // Without a folder argument, a new folder named with the current date and time under
        // Documents is used.
        ordner ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            $"OBVOLIN-Kontor-Pruefpaket_{DateTime.Now:yyyy-MM-dd_HHmmss}");
        try
        {
            var testfaelle = await Pruefpaket.ErzeugenAsync(ordner);
            Meldung.Info($"Prüfpaket mit {testfaelle.Count} Fällen erzeugt:\n{ordner}\n\nAnleitung: Pruefanleitung.md");
            // The folder is quoted so a path with spaces reaches Explorer as one argument.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{ordner}\"") { UseShellExecute = true });
        }
        catch (Exception ausnahme)
        {
            Fehlerprotokoll.Schreiben(ausnahme);
            Meldung.Fehler(ausnahme);
        }
        // Reached after success and failure alike, so a test-package run always ends the
        // application.
        Shutdown();
    }

    private void HauptfensterZeigen(IDatenzugriff zugriff, string ort, Netzsteuerung? netz)
    {
        var haupt = new HauptFenster(zugriff, ort, netz);
        MainWindow = haupt;
        // On close, network control and any remote session are released first. Only then does the
        // handler decide between restarting the sign-in loop and shutting down.
        haupt.Closed += async (_, _) =>
        {
            if (netz != null) await netz.DisposeAsync();
            if (zugriff is ERechnung.Client.Fernzugriff fern) await fern.Verbindung.AbmeldenAsync();
            // Anderer Benutzer oder andere Datenbank: zurück zur Anmeldung. Anderenfalls endet die App.
            if (haupt.Abgemeldet)
                await StartenAsync(haupt.AndereDatenbank);
            else
                Shutdown();
        };
        haupt.Show();
    }
}
