/*
 * Loads the mail settings from the data access into bindable properties, lets the user edit them
 * and writes them back as one MailKonto. LadenAsync fills every field and then loads the template
 * for the selected document type. SpeichernAsync builds the account from the current fields, saves
 * it and reloads. Toggling UeberMailprogramm saves only the delivery route, straight away. The
 * _laedt flag blocks that save whenever code sets the toggle itself. The Microsoft and Google
 * sign-in commands store the returned account, switch Art and save the whole account.
 */
using System.IO;
using System.Text;
using ERechnung.Anwendung;
using ERechnung.App.Infrastruktur;
using ERechnung.Core.Model;
using ERechnung.Core.Sicherheit;
using ERechnung.Core.Texte;
using ERechnung.Mail;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ERechnung.App.ViewModels;

/// <summary>
/// E-Mail-Versand der Belege: Konto, Versandweg und Vorlagen.
/// </summary>
public partial class EmailViewModel : ObservableObject, ISeite
{
    /// <summary>
    /// Every load, save, test mail and template call goes through this data access, and its user's
    /// role decides DarfAendern.
    /// </summary>
    private readonly IDatenzugriff _daten;

    [ObservableProperty]
    private string _absenderName;

    [ObservableProperty]
    private string _absenderAdresse;

    [ObservableProperty]
    private string _antwortadresse;

    [ObservableProperty]
    private string _server;

    [ObservableProperty]
    private int _port;

    [ObservableProperty]
    private Verschluesselung _verschluesselung;

    [ObservableProperty]
    private string _benutzer;

    [ObservableProperty]
    private string _bccKopie;

    [ObservableProperty]
    private bool _imapAblegen;

    [ObservableProperty]
    private string _imapServer;

    [ObservableProperty]
    private int _imapPort;

    [ObservableProperty]
    private bool _hatPasswort;

    [ObservableProperty]
    private string _testAdresse;

    [ObservableProperty]
    private string _status;

    [ObservableProperty]
    private bool _beschaeftigt;

    /// <summary>
    /// Held as object rather than Versandart; IstSmtp, IstMicrosoft and IstGoogle test it by
    /// pattern, and Konto() stores Smtp when it holds no Versandart.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IstSmtp), nameof(IstMicrosoft), nameof(IstGoogle))]
    private object? _art;

    /// <summary>
    /// Picking a template runs OnAnbieterwahlChanged, which copies its server data into the fields;
    /// picking null changes nothing.
    /// </summary>
    [ObservableProperty]
    private Anbietervorlage? _anbieterwahl;

    [ObservableProperty]
    private string _anbieterHinweis;

    [ObservableProperty]
    private string _microsoftClientId;

    /// <summary>
    /// A non-empty value counts as signed in for MicrosoftStatus; signing out sets it to "" and
    /// saves.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MicrosoftStatus))]
    private string _microsoftKonto;

    [ObservableProperty]
    private string _googleClientId;

    [ObservableProperty]
    private string _googleClientSecret;

    /// <summary>
    /// Same rule as MicrosoftKonto: an empty string means GoogleStatus shows not signed in.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(GoogleStatus))]
    private string _googleKonto;

    /// <summary>
    /// A change made outside loading is saved at once through OnUeberMailprogrammChanged; Direkt is
    /// always its negation.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Direkt))]
    private bool _ueberMailprogramm;

    /// <summary>
    /// True only while code sets UeberMailprogramm itself (loading or reverting), so the change
    /// handler skips its immediate save. Every use resets it in a finally block, so an exception
    /// cannot leave later user toggles unsaved.
    /// </summary>
    private bool _laedt;

    /// <summary>
    /// Every change reloads the template for the new type; it is set to null when that load fails.
    /// </summary>
    [ObservableProperty]
    private object? _vorlageArt;

    [ObservableProperty]
    private string _vorlageBetreff;

    [ObservableProperty]
    private string _vorlageText;

    public EmailViewModel(IDatenzugriff daten)
    {
        _daten = daten;
        // Computed once from the role, so a role change needs a new view model.
        DarfAendern = Rechte.Darf(_daten.Benutzer.Rolle, Recht.Verwaltung);
        Verschluesselungen = Enum.GetValues<Verschluesselung>();
        // Pairs each Belegart value with its display text for the template selection.
        Belegarten = Enum.GetValues<Belegart>().Select(a => new Auswahlwert(a, Anzeige.Text(a))).ToList();
        Platzhalter = ERechnung.Core.Texte.Platzhalter.Verzeichnis;
        Versandarten =
        [
            new Auswahlwert(Versandart.Smtp, "Eigener Mailserver / Webhoster (SMTP)"),
            new Auswahlwert(Versandart.Microsoft, "Microsoft 365 / Outlook.com (Anmeldung über den Browser)"),
            new Auswahlwert(Versandart.Google, "Gmail / Google Workspace (Anmeldung über den Browser)"),
        ];
        Anbieter = Anbietervorlage.Alle;
        // True only when the data access is the local implementation.
        AnmeldungHierMoeglich = _daten is LokalerDatenzugriff;
        _absenderName = "";
        _absenderAdresse = "";
        _antwortadresse = "";
        _server = "";
        // Defaults (SMTP 587, IMAP 993) stand until LadenAsync replaces them with the stored
        // values.
        _port = 587;
        _benutzer = "";
        _bccKopie = "";
        _imapServer = "";
        _imapPort = 993;
        _testAdresse = "";
        _status = "";
        _art = Versandart.Smtp;
        _anbieterHinweis = "";
        _microsoftClientId = "";
        _microsoftKonto = "";
        _googleClientId = "";
        _googleClientSecret = "";
        _googleKonto = "";
        // Detected once at construction; it is not refreshed later.
        ProgrammText = Mailprogrammuebergabe.Erkennen().Text;
        // Assigned to the field, not the property, so OnVorlageArtChanged does not start a
        // template load before LadenAsync.
        _vorlageArt = Belegart.Rechnung;
        _vorlageBetreff = "";
        _vorlageText = "";
    }

    public bool DarfAendern { get; }
    public IReadOnlyList<Verschluesselung> Verschluesselungen { get; }
    public IReadOnlyList<Auswahlwert> Belegarten { get; }
    public IReadOnlyList<PlatzhalterInfo> Platzhalter { get; }

    public IReadOnlyList<Auswahlwert> Versandarten { get; }
    public IReadOnlyList<Anbietervorlage> Anbieter { get; }

    /// <summary>Die Anmeldung im Browser ist nur im lokalen Betrieb möglich.</summary>
    public bool AnmeldungHierMoeglich { get; }

    /// <summary>
    /// True for any Art that is neither Microsoft nor Google, including null, which matches the
    /// Smtp fallback in Konto().
    /// </summary>
    public bool IstSmtp => Art is not Versandart.Microsoft and not Versandart.Google;
    public bool IstMicrosoft => Art is Versandart.Microsoft;
    public bool IstGoogle => Art is Versandart.Google;

    public string MicrosoftStatus => MicrosoftKonto.Length > 0 ? "Angemeldet als " + MicrosoftKonto : "Noch nicht angemeldet";

    public string GoogleStatus => GoogleKonto.Length > 0 ? "Angemeldet als " + GoogleKonto : "Noch nicht angemeldet";

    public bool Direkt => !UeberMailprogramm;

    /// <summary>Welches E-Mail-Programm es auf diesem Rechner gibt (zur Hilfestellung).</summary>
    public string ProgrammText { get; }

    /// <summary>
    /// Fetches the settings before touching any field, so a failing fetch leaves the current field
    /// values as they were.
    /// </summary>
    public async Task LadenAsync()
    {
        MailEinstellungen einstellungen = await _daten.MailEinstellungenAsync();
        MailKonto konto = einstellungen.Konto;
        // The stored route is applied under _laedt so that loading does not save the same route
        // straight back.
        _laedt = true;
        try
        {
            UeberMailprogramm = konto.Weg == Versandweg.Mailprogramm;
        }
        finally
        {
            _laedt = false;
        }
        AbsenderName = konto.AbsenderName;
        AbsenderAdresse = konto.AbsenderAdresse;
        // Nullable account fields become "" because the properties are used as non-null: Konto()
        // calls Trim() and the status texts read Length.
        Antwortadresse = konto.Antwortadresse ?? "";
        Server = konto.Server;
        Port = konto.Port;
        Verschluesselung = konto.Verschluesselung;
        Benutzer = konto.Benutzer ?? "";
        BccKopie = konto.BccKopie ?? "";
        ImapAblegen = konto.ImapAblegen;
        ImapServer = konto.ImapServer ?? "";
        ImapPort = konto.ImapPort;
        HatPasswort = einstellungen.HatPasswort;
        // Setting Art also raises IstSmtp, IstMicrosoft and IstGoogle, which switches the visible
        // settings.
        Art = konto.Art;
        MicrosoftClientId = konto.MicrosoftClientId ?? "";
        MicrosoftKonto = konto.MicrosoftKonto ?? "";
        GoogleClientId = konto.GoogleClientId ?? "";
        GoogleClientSecret = konto.GoogleClientSecret ?? "";
        GoogleKonto = konto.GoogleKonto ?? "";
        // Shows the hint of the template whose server matches the stored one, or nothing when none
        // matches.
        AnbieterHinweis = Anbietervorlage.ZumServer(konto.Server)?.Hinweis ?? "";
        // A test address the user already entered survives reloads such as the one after saving;
        // only an empty or blank one is replaced by the sender address.
        TestAdresse = string.IsNullOrWhiteSpace(TestAdresse) ? konto.AbsenderAdresse : TestAdresse;
        // The template follows the account, for whichever Belegart is currently selected.
        await VorlageLadenAsync();
    }

    /// <summary>Lädt die zur gewählten Kategorie gespeicherte Vorlage.</summary>
    private async Task VorlageLadenAsync()
    {
        // With no Belegart selected, for example after a failed load, nothing is fetched and the
        // subject and text keep their old contents.
        if (VorlageArt is not Belegart art)
        {
            return;
        }
        Mailvorlage vorlage = await _daten.MailvorlageAsync(art);
        VorlageBetreff = vorlage.Betreff;
        VorlageText = vorlage.Text;
    }

    /// <summary>
    /// Builds the account to save. Sender name, sender address, server and the client IDs and
    /// secret are trimmed, and the other strings are kept as entered. Weg comes from the toggle,
    /// and Art falls back to Smtp.
    /// </summary>
    private MailKonto Konto() => new()
    {
        AbsenderName = AbsenderName.Trim(),
        AbsenderAdresse = AbsenderAdresse.Trim(),
        Antwortadresse = Antwortadresse,
        Server = Server.Trim(),
        Port = Port,
        Verschluesselung = Verschluesselung,
        Benutzer = Benutzer,
        BccKopie = BccKopie,
        ImapAblegen = ImapAblegen,
        ImapServer = ImapServer,
        ImapPort = ImapPort,
        Weg = UeberMailprogramm ? Versandweg.Mailprogramm : Versandweg.Direkt,
        Art = Art is Versandart a ? a : Versandart.Smtp,
        MicrosoftClientId = MicrosoftClientId.Trim(),
        MicrosoftKonto = MicrosoftKonto,
        GoogleClientId = GoogleClientId.Trim(),
        GoogleClientSecret = GoogleClientSecret.Trim(),
        GoogleKonto = GoogleKonto,
    };

    /// <summary>Die Einstellungen speichern.</summary>
    public async Task SpeichernAsync(string? neuesPasswort)
    {
        // The reload inside the guarded block refreshes HatPasswort and the other fields from what
        // was actually stored. The status is set only when SicherAsync reports success.
        if (await Meldung.SicherAsync(async () =>
        {
            await _daten.MailEinstellungenSpeichernAsync(Konto(), neuesPasswort);
            await LadenAsync();
        }))
        {
            Status = $"Gespeichert ({DateTime.Now:HH:mm:ss}).";
        }
    }

    /// <summary>Speichert sofort, wie die Belege versendet werden; scheitert es, springt der Schalter zurück.</summary>
    private async Task WegSpeichernAsync(bool mailprogramm)
    {
        // Saves only the delivery route, not the other account fields, so unsaved edits elsewhere
        // stay unsaved.
        if (await Meldung.SicherAsync(() => _daten.MailwegSpeichernAsync(mailprogramm ? Versandweg.Mailprogramm : Versandweg.Direkt)))
        {
            Status = mailprogramm
                ? "Belege werden jetzt über das E-Mail-Programm versendet."
                : "Belege werden jetzt direkt aus OBVOLIN-Kontor versendet – bitte Konto prüfen und eine Testmail senden.";
        }
        else
        {
            // On failure the toggle goes back to its earlier value under _laedt; without the flag
            // that revert would start a second save of the opposite route.
            _laedt = true;
            try
            {
                UeberMailprogramm = !mailprogramm;
            }
            finally
            {
                _laedt = false;
            }
        }
    }

    /// <summary>Eine Testnachricht mit einer Textdatei als Anhang öffnen; so wird die Übergabe an das
    /// E-Mail-Programm prüfbar, bevor die erste Rechnung ansteht.</summary>
    [RelayCommand]
    private async Task ProbeOeffnenAsync()
    {
        // Without a valid test address the message has no recipient, and the user fills one in
        // inside the mail program.
        string[] empfaenger = Adressen.IstGueltig(TestAdresse) ? new[] { TestAdresse.Trim() } : Array.Empty<string>();
        var anhang = new Anhang(
            "OBVOLIN-Kontor-Probe.txt",
            Encoding.UTF8.GetBytes($"Probe-Anhang von OBVOLIN-Kontor, erstellt am {DateTime.Now:dd.MM.yyyy} um {DateTime.Now:HH:mm} Uhr.\r\nUmlaute: ÄÖÜ äöü ß €"),
            "text/plain");
        var nachricht = new Nachricht(
            empfaenger,
            Array.Empty<string>(),
            Array.Empty<string>(),
            "OBVOLIN-Kontor – Probe",
            "Diese E-Mail wurde von OBVOLIN-Kontor im E-Mail-Programm geöffnet.\n\nWenn der Anhang „OBVOLIN-Kontor-Probe.txt“ zu sehen ist, funktioniert der Versand von Rechnungen über das E-Mail-Programm.",
            new[] { anhang });
        try
        {
            // The attachment is written out under the name "Probe" before the handover. The
            // returned Uebergabeart picks the status: Mapi, Abgebrochen, or any other value for
            // the fallback way.
            Uebergabeart art = await Mailprogrammuebergabe.OeffnenAsync(
                nachricht, Mailprogramm.AnhaengeAblegen(new[] { anhang }, "Probe"));
            Status = art switch
            {
                Uebergabeart.Mapi => "Probe im E-Mail-Programm geöffnet – der Anhang sollte zu sehen sein.",
                Uebergabeart.Abgebrochen => "Das E-Mail-Programm meldet „abgebrochen“.",
                _ => "Neue E-Mail ohne Anhang geöffnet (Ersatzweg); der Ordner mit der Datei wird angezeigt.",
            };
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Meldung.Info("Die Probe konnte nicht vorbereitet werden: " + e.Message);
        }
    }

    [RelayCommand]
    private async Task MicrosoftAnmeldenAsync()
    {
        // The client ID is checked before Beschaeftigt is set, so a missing ID changes no state.
        if (!MicrosoftAnmeldung.IstEingerichtet(MicrosoftClientId))
        {
            Meldung.Info("Für die Microsoft-Anmeldung fehlt die Anwendungs-ID (Client-ID). Sie wird vom Hersteller bereitgestellt bzw. kann unter „Erweitert“ eingetragen werden.");
            return;
        }
        Beschaeftigt = true;
        Status = "Bitte im Browser bei Microsoft anmelden …";
        try
        {
            string? konto = null;
            // The lambda captures the account name into konto, and both a successful call and a
            // non-null name are needed to count as signed in.
            if (await Meldung.SicherAsync(async () => konto = await MicrosoftAnmeldung.AnmeldenAsync(MicrosoftClientId.Trim(), AbsenderAdresse)) && konto is not null)
            {
                MicrosoftKonto = konto;
                // The signed-in account becomes the sender address only when none is set yet.
                if (string.IsNullOrWhiteSpace(AbsenderAdresse))
                {
                    AbsenderAdresse = konto;
                }
                Art = Versandart.Microsoft;
                // Saves Art and the account name with the other fields; the status SpeichernAsync
                // writes is then replaced by the sign-in message.
                await SpeichernAsync(null);
                Status = "Angemeldet als " + konto + ". Bitte eine Testmail senden.";
            }
            else
            {
                Status = "Anmeldung nicht abgeschlossen.";
            }
        }
        finally
        {
            // Clears the busy state however the block ends, including when saving fails.
            Beschaeftigt = false;
        }
    }

    [RelayCommand]
    private async Task MicrosoftAbmeldenAsync()
    {
        if (!Meldung.Frage("Microsoft-Anmeldung auf diesem Rechner löschen? Danach können keine Mails mehr über Microsoft gesendet werden, bis Sie sich erneut anmelden."))
        {
            return;
        }
        // The result of SicherAsync is not checked, so the local account is cleared and saved even
        // if the sign-out call fails.
        await Meldung.SicherAsync(() => MicrosoftAnmeldung.AbmeldenAsync(MicrosoftClientId.Trim()));
        MicrosoftKonto = "";
        await SpeichernAsync(null);
        Status = "Abgemeldet.";
    }

    [RelayCommand]
    private async Task GoogleAnmeldenAsync()
    {
        if (!GoogleAnmeldung.IstEingerichtet(GoogleClientId))
        {
            Meldung.Info("Für die Google-Anmeldung fehlt die Client-ID. Sie wird vom Hersteller bereitgestellt bzw. kann unter „Erweitert“ eingetragen werden.");
            return;
        }
        Beschaeftigt = true;
        Status = "Bitte im Browser bei Google anmelden …";
        try
        {
            string? konto = null;
            // A login hint is passed only for a valid sender address, trimmed; otherwise null is
            // passed.
            string? hinweis = Adressen.IstGueltig(AbsenderAdresse) ? AbsenderAdresse.Trim() : null;
            if (await Meldung.SicherAsync(async () => konto = await GoogleAnmeldung.Standard.AnmeldenAsync(GoogleClientId.Trim(), GoogleClientSecret, hinweis)) && konto is not null)
            {
                GoogleKonto = konto;
                if (string.IsNullOrWhiteSpace(AbsenderAdresse))
                {
                    AbsenderAdresse = konto;
                }
                Art = Versandart.Google;
                await SpeichernAsync(null);
                Status = "Angemeldet als " + konto + ". Bitte eine Testmail senden.";
            }
            else
            {
                Status = "Anmeldung nicht abgeschlossen.";
            }
        }
        finally
        {
            Beschaeftigt = false;
        }
    }

    [RelayCommand]
    private async Task GoogleAbmeldenAsync()
    {
        if (!Meldung.Frage("Google-Anmeldung auf diesem Rechner löschen und den Zugriff bei Google widerrufen? Danach können keine Mails mehr über Gmail gesendet werden, bis Sie sich erneut anmelden."))
        {
            return;
        }
        // As with Microsoft, the account is cleared and the settings saved whatever the sign-out
        // call returns.
        await Meldung.SicherAsync(() => GoogleAnmeldung.Standard.AbmeldenAsync());
        GoogleKonto = "";
        await SpeichernAsync(null);
        Status = "Abgemeldet.";
    }

    /// <summary>
    /// Maps the encryption to its usual port, for example SslTls to 465; any other value keeps the
    /// current port.
    /// </summary>
    [RelayCommand]
    private void PortVorschlagen() => Port = Verschluesselung switch
    {
        Verschluesselung.SslTls => 465,
        Verschluesselung.StartTls => 587,
        Verschluesselung.Keine => 25,
        _ => Port,
    };

    /// <summary>
    /// Only the trimmed test address is passed, not Konto(), so field edits that have not been
    /// saved are not part of this call.
    /// </summary>
    [RelayCommand]
    private async Task TestmailAsync()
    {
        Beschaeftigt = true;
        Status = "Testmail wird gesendet …";
        if (await Meldung.SicherAsync(() => _daten.TestmailAsync(TestAdresse.Trim())))
            Status = "Testmail an " + TestAdresse + " gesendet. Bitte Posteingang prüfen.";
        else
            Status = "Testmail fehlgeschlagen.";
        // Beschaeftigt is cleared after the call has finished, whether it succeeded or not.
        Beschaeftigt = false;
    }

    /// <summary>
    /// Speichert die Vorlage der gewählten Kategorie; sie gilt ab dem nächsten Versand. „Standard“ setzt
    /// die mitgelieferte Vorlage wieder ein – gespeichert wird erst beim Klick auf „Speichern“.
    /// </summary>
    [RelayCommand]
    private async Task VorlageSpeichernAsync()
    {
        // Saves only the template for the selected type, independently of the account settings.
        if (VorlageArt is not Belegart art)
        {
            return;
        }
        if (await Meldung.SicherAsync(() => _daten.MailvorlageSpeichernAsync(art, new Mailvorlage(VorlageBetreff, VorlageText))))
        {
            Status = "Vorlage für " + Anzeige.Text(art) + " gespeichert.";
        }
    }

    [RelayCommand]
    private void VorlageStandard()
    {
        if (VorlageArt is not Belegart art)
        {
            return;
        }
        // Replaces only the fields; nothing is stored until VorlageSpeichernAsync runs.
        Mailvorlage standard = Standardvorlagen.Fuer(art);
        VorlageBetreff = standard.Betreff;
        VorlageText = standard.Text;
        Status = "Standardvorlage eingesetzt – zum Übernehmen speichern.";
    }

    partial void OnAnbieterwahlChanged(Anbietervorlage? value)
    {
        if (value is null)
        {
            return;
        }
        // Server, port and encryption are always overwritten by the template; IMAP values only
        // when the template names an IMAP server.
        Server = value.Server;
        Port = value.Port;
        Verschluesselung = value.Verschluesselung;
        if (value.ImapServer is not null)
        {
            ImapServer = value.ImapServer;
            ImapPort = value.ImapPort;
        }
        // An empty user name takes the sender address, for example "" becomes the address already
        // entered; a name that is already set stays as it is.
        if (string.IsNullOrWhiteSpace(Benutzer))
        {
            Benutzer = AbsenderAdresse;
        }
        AnbieterHinweis = value.Hinweis;
        Status = "Einstellungen für " + value.Name + " übernommen – Passwort eintragen und speichern.";
    }

    partial void OnUeberMailprogrammChanged(bool value)
    {
        if (_laedt)
        {
            return;
        }
        // Started without awaiting; WegSpeichernAsync handles failure itself by reverting the
        // toggle.
        _ = WegSpeichernAsync(value);
    }

    partial void OnVorlageArtChanged(object? value)
    {
        // Runs on every change, including the reset to null, which returns early in
        // VorlageLadenAsync without loading anything.
        _ = VorlageWechselnAsync();
    }

    /// <summary>Lädt die Vorlage der neuen Kategorie; scheitert es, bleibt keine Kategorie gewählt.</summary>
    private async Task VorlageWechselnAsync()
    {
        if (!await Meldung.SicherAsync(() => VorlageLadenAsync()))
        {
            // Setting null raises OnVorlageArtChanged again; that second pass finds no Belegart
            // and loads nothing.
            VorlageArt = null;
        }
    }
}
