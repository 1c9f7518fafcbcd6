/*
 * Loads the license state through the main view model's data access and turns it into display
 * texts: status, details, a module list and an online note. LadenAsync does the loading and also
 * hands the state to the main view model. The commands for a manual online sync, for releasing the
 * license on this computer and for importing a key each run inside Meldung.SicherAsync and call
 * LadenAsync again. When SicherAsync returns true, every tab whose content is not a
 * LizenzViewModel is marked outdated.
 */
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ERechnung.Anwendung;
using ERechnung.App.Infrastruktur;
using ERechnung.Core.Lizenzierung;
using ERechnung.Core.Sicherheit;
using Microsoft.Win32;

namespace ERechnung.App.ViewModels;

/// <summary>Eine Zeile der Modulübersicht.</summary>
public sealed record Modulzeile(string Name, string Inhalt, bool Frei)
{
    /// <summary>Der Freischaltzustand als Text.</summary>
    public string Status => Frei ? "freigeschaltet" : "nicht enthalten";
}

/// <summary>Lizenz anzeigen und Schlüssel einspielen.</summary>
public partial class LizenzViewModel : ObservableObject, ISeite
{
    private HauptViewModel haupt;

    public LizenzViewModel(HauptViewModel haupt)
    {
        this.haupt = haupt;
        // Every text and list starts out empty, not null, so bindings have values before
        // LadenAsync first runs.
        Zustand = "";
        Details = "";
        Schluessel = "";
        Module = [];
        Online = "";
        Installationsnummer = "";
    }

    /// <summary>
    /// Read from haupt on every access, so if haupt swaps its data access, this view model uses the
    /// new one.
    /// </summary>
    private IDatenzugriff Daten => haupt.Daten;

    /// <summary>
    /// Depends on the role of the current user, so it is worked out again each time it is read.
    /// </summary>
    public bool DarfVerwalten => Rechte.Darf(Daten.Benutzer.Rolle, Recht.Verwaltung);

    /// <summary>Lizenzstand neu holen und anzeigen.</summary>
    public async Task LadenAsync()
    {
        Lizenzstand s = await Daten.LizenzstandAsync();
        Zustand = s.Zustand switch
        {
            Lizenzzustand.Lizenziert => "Lizenziert",
            Lizenzzustand.Testphase => "Testphase",
            Lizenzzustand.Abgelaufen => "Abgelaufen",
            Lizenzzustand.AndereFirma => "Lizenz gilt für eine andere Firma",
            Lizenzzustand.OnlineGesperrt => s.Onlinegrund == Onlinegrund.AnderswoAktiviert
                ? "Auf einem anderen Rechner aktiviert"
                : "Lizenz online nicht freigegeben",
            _ => $"Beta bis {s.Probeende:dd.MM.yyyy}"
        };
        // The renewal hint is added only for null-free values of 30 or below. For example, 12 adds
        // "Noch 12 Tag(e) …", while 45 or null adds nothing.
        Details = s.Text
                  + (s.TageBisAblauf is null or > 30 ? ""
                     : $"\nNoch {s.TageBisAblauf} Tag(e) – bitte rechtzeitig verlängern.");

        // A missing license gives an empty list, so the filters below still work.
        List<string> lizenziert = s.Lizenz?.Zusatzmodule.ToList() ?? [];
        // The Basis row comes first and counts as unlocked when s.Nutzbar is true. Next come
        // catalog modules that are public or listed among the license's add-on modules; those in
        // Lizenz.Module take their name from Modulkatalog.Name. Last come licensed keys the
        // catalog does not know, always shown as not unlocked.
        Module =
        [
            new Modulzeile("Basis",
                "E-Rechnung (XRechnung/ZUGFeRD), Angebote, Aufträge, Lieferscheine, Gutschriften, "
                + "Abschlags- und Schlussrechnungen, Formular-Designer (freie Gestaltung, mehrere Formulare), "
                + "DATEV-/Simba-Export, E-Mail-Versand", s.Nutzbar),
            .. Modulkatalog.Alle
                .Where(m => m.Typ == Modultyp.Public || lizenziert.Contains(m.Kennung))
                .Select(m => new Modulzeile(s.Lizenz is { } x && x.Module.Contains(m.Kennung)
                    ? Modulkatalog.Name(m.Kennung) : m.Name,
                    m.Inhalt, s.Hat(m.Kennung))),
            .. lizenziert.Where(k => Modulkatalog.Finden(k) is null).Select(k =>
                new Modulzeile(Modulkatalog.Name(k),
                    "für Sie entwickeltes Zusatzmodul (in dieser Programmversion noch nicht enthalten – bitte aktualisieren)",
                    false))
        ];

        // Freigeben nur im Online-Betrieb.
        Installationsnummer = s.Installationsnummer ?? "";
        // Online mode means a default online license exists, or the data access is anything other
        // than LokalerDatenzugriff.
        OnlineAktiv = Onlinelizenz.Standard is not null || haupt.Daten is not LokalerDatenzugriff;
        // Release needs the admin right, online mode, and either a licensed or an online-blocked
        // state.
        FreigebenMoeglich = DarfVerwalten && OnlineAktiv
                            && s.Zustand is Lizenzzustand.Lizenziert or Lizenzzustand.OnlineGesperrt;
        // A non-null Onlinehinweis overrides every other case. For a licensed state with a known
        // count, 0 gives "heute" and 3 gives "vor 3 Tag(en)", with the 7-day limit fixed in the
        // text.
        Online = s.Zustand switch
        {
            _ when s.Onlinehinweis is not null => s.Onlinehinweis,
            Lizenzzustand.Lizenziert when s.TageOhneAbgleich is { } tage =>
                tage == 0 ? "Online geprüft: heute."
                : $"Zuletzt online geprüft vor {tage} Tag(en) – ohne Abgleich höchstens {7} Tage.",
            Lizenzzustand.OnlineGesperrt => s.Text,
            _ => "Online-Abgleich beim Start, höchstens einmal täglich."
        };

        // Passes the same state to the main view model so its own license hint matches this page.
        haupt.LizenzhinweisSetzen(s);
    }

    /// <summary>Den Lizenzabgleich manuell aufrufen.</summary>
    [RelayCommand]
    private async Task AbgleichenAsync()
    {
        // The other tabs are marked outdated only when SicherAsync returns true.
        if (await Meldung.SicherAsync(async () =>
            {
                Lizenzstand s = await Daten.LizenzOnlineAbgleichenAsync();
                // Reloads after the sync so the page shows the new state, then reports the result
                // of the sync.
                await LadenAsync();
                Meldung.Info(s.Onlinehinweis ??
                    (s.Zustand == Lizenzzustand.OnlineGesperrt
                        ? s.Text
                        : "Online-Abgleich erfolgreich.\n" + s.Text));
            }))
            haupt.Tabliste.BereicheVeraltet(t => t.Inhalt is not LizenzViewModel);
    }

    /// <summary>Die Lizenz auf DIESEM Rechner freigeben – zum Umzug auf einen anderen.
    /// Erst nach ausdrücklicher Bestätigung.</summary>
    [RelayCommand]
    private async Task FreigebenAsync()
    {
        // Declining the question ends the command before any network call.
        if (!Meldung.Frage(
            "Lizenz auf diesem Rechner freigeben?\n\nDanach sind hier keine neuen Belege mehr möglich "
            + "(das Archiv bleibt lesbar). Auf dem neuen Rechner wird die Lizenz beim ersten Start "
            + "aktiviert. Zum Zurückwechseln hier später „Jetzt online abgleichen“ wählen.\n\n"
            + "Bitte das Programm auf diesem Rechner danach schließen."))
            return;
        if (await Meldung.SicherAsync(async () =>
            {
                // This is the same sync call as in AbgleichenAsync, except that it passes the
                // argument true.
                Lizenzstand s = await Daten.LizenzOnlineAbgleichenAsync(true);
                await LadenAsync();
                Meldung.Info(s.Onlinehinweis ?? "Die Lizenz ist auf diesem Rechner freigegeben.");
            }))
            haupt.Tabliste.BereicheVeraltet(t => t.Inhalt is not LizenzViewModel);
    }

    /// <summary>Das Kundencenter im Browser öffnen.</summary>
    [RelayCommand]
    private static void KundencenterOeffnen() =>
        Process.Start(new ProcessStartInfo("https://kundencenter.example/") { UseShellExecute = true });

    /// <summary>Der eingefügte (oder per Dateiwahl gelesene) Lizenzschlüssel wird eingespielt.</summary>
    [RelayCommand]
    private async Task EinspielenAsync()
    {
        // A blank or whitespace-only key stops here with a hint and is never sent.
        if (string.IsNullOrWhiteSpace(Schluessel))
        {
            Meldung.Info("Bitte den Lizenzschlüssel einfügen oder die Lizenzdatei wählen.");
            return;
        }
        if (await Meldung.SicherAsync(async () =>
            {
                // The key is trimmed before the import. If the import throws, the field below is
                // not cleared, so the key stays for another try.
                Lizenzstand s = await Daten.LizenzEinspielenAsync(Schluessel.Trim());
                Schluessel = "";
                await LadenAsync();
                Meldung.Info("Lizenz eingespielt:\n" + s.Text);
            }))
            haupt.Tabliste.BereicheVeraltet(t => t.Inhalt is not LizenzViewModel);
    }

    [RelayCommand]
    private void DateiWaehlen()
    {
        // Offers license files and .txt files, with a fallback to all files.
        OpenFileDialog d = new()
        {
            Title = "Lizenzdatei wählen",
            Filter = "Lizenzdatei (*.avolizenz;*.txt)|*.avolizenz;*.txt|Alle Dateien (*.*)|*.*"
        };
        // ShowDialog returns a nullable bool, and only true means a file was chosen. The trimmed
        // file content only fills Schluessel; EinspielenAsync still has to import it.
        if (d.ShowDialog() == true)
            Schluessel = File.ReadAllText(d.FileName).Trim();
    }

    /// <summary>
    /// The toolkit generates a public property with change notification for each of these fields,
    /// and those properties are what the code above assigns.
    /// </summary>
    [ObservableProperty] private string _zustand;
    [ObservableProperty] private string _details;
    [ObservableProperty] private string _schluessel;
    [ObservableProperty] private IReadOnlyList<Modulzeile> _module;
    [ObservableProperty] private string _online;
    [ObservableProperty] private string _installationsnummer;
    [ObservableProperty] private bool _onlineAktiv;
    /// <summary>„Auf diesem Rechner freigeben“ ist möglich.</summary>
    [ObservableProperty] private bool _freigebenMoeglich;
}
