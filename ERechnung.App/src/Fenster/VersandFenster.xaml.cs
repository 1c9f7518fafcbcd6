/*
 * Code-behind for a WPF window that sends one finalized document by e-mail, either directly
 * through the data layer or by handing it to the desktop mail program. On load it reads the mail
 * settings to pick the route, fills recipients, subject, body and attachment checkboxes from a
 * prepared draft, and shows the send history. Sending builds a Versandauftrag from the fields plus
 * the extra files held in _zusatz. In mail-program mode the returned protocol entry stays in
 * _offen until the user confirms or denies sending, and closing the window while it is set asks
 * that question first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using ERechnung.Anwendung;
using ERechnung.App.Infrastruktur;
using ERechnung.Core.Model;
using ERechnung.Mail;
using Wpf.Ui.Controls;

namespace ERechnung.App.Fenster;

/// <summary>E-Mail-Versand eines festgeschriebenen Belegs. Alles, was gesendet wird, steht hier zur Ansicht oder zur Bearbeitung: Empfänger, Inhalt, Anhänge.</summary>
public partial class VersandFenster : FluentWindow
{
    private readonly IDatenzugriff _daten;
    private readonly Belegzeile _beleg;
    /// <summary>
    /// Set once in LadenAsync and decides whether Senden hands off or sends directly; it stays
    /// false until loading has finished.
    /// </summary>
    private bool _mailprogramm;
    /// <summary>
    /// Protocol entry of a handoff awaiting confirmation: set after a successful handoff, cleared
    /// by a successful BestaetigenAsync, and checked by OnClosing.
    /// </summary>
    private Versandprotokoll? _offen;
    /// <summary>
    /// Extra attachments with their file contents already read into memory; the Zusatz list shows
    /// their names in the same order, so a list index addresses the same item here.
    /// </summary>
    private readonly List<Anhang> _zusatz = [];

    public VersandFenster(IDatenzugriff daten, Belegzeile beleg)
    {
        InitializeComponent();
        _daten = daten;
        _beleg = beleg;
        Title = Titelleiste.Title = "Senden – " + Anzeige.Text(beleg.Art) + " " + beleg.Nummer;
        // Loading waits for Loaded rather than running in the constructor because it awaits data
        // and then fills controls that must already exist.
        Loaded += async (_, _) => await LadenAsync();
    }

    private async Task LadenAsync() => await Meldung.SicherAsync(async () =>
    {
        MailEinstellungen einstellungen = await _daten.MailEinstellungenAsync();
        _mailprogramm = einstellungen.Konto.Weg == Versandweg.Mailprogramm;
        if (_mailprogramm)
        {
            WegHinweis.Text = Mailprogrammuebergabe.Erkennen().Text;
            WegHinweis.Visibility = Visibility.Visible;
        }

        Versandentwurf entwurf = await _daten.VersandVorbereitenAsync(_beleg.Id);
        An.Text = entwurf.An;
        Cc.Text = entwurf.Cc;
        Bcc.Text = entwurf.Bcc;
        Betreff.Text = entwurf.Betreff;
        Text.Text = entwurf.Text;
        KontakteAn.ItemsSource = entwurf.Kontakte;
        KontakteCc.ItemsSource = entwurf.Kontakte;

        // Anhänge: immer PDF, optional XML, Originalrechnungen abhängig vom Format.
        Anhanginfo? pdf = entwurf.Anhaenge.FirstOrDefault(a => a.Pflicht);
        // Only the first mandatory attachment counts as the PDF; without one, the label falls back
        // to "PDF". Sizes are shown in KB rounded by the "0" format, e.g. 153600 bytes / 1024.0 =
        // 150 KB.
        Anhanginfo? xml = entwurf.Anhaenge.FirstOrDefault(a => a.Typ == "XML");
        List<Anhanginfo> originale = [.. entwurf.Anhaenge.Where(a => a.Typ == "Original")];
        Originale.Visibility = originale.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        Originale.Content = "Originalrechnung(en) anhängen: " + string.Join(", ", originale.Select(o => o.Dateiname));
        Pdf.Content = pdf is null ? "PDF" : $"{pdf.Dateiname} ({pdf.Groesse / 1024.0:0} KB)";
        Xml.Content = xml is null ? "XML" : $"{xml.Dateiname} separat ({xml.Groesse / 1024.0:0} KB)";
        Xml.Visibility = xml is null ? Visibility.Collapsed : Visibility.Visible;
        // The XML box is checked by default only when the draft offers XML; otherwise it is hidden
        // and unchecked, so the order carries false.
        Xml.IsChecked = xml is not null;

        IReadOnlyList<Versandprotokoll> verlauf = await _daten.VersandprotokollAsync(_beleg.Id);
        Protokoll.ItemsSource = verlauf;
        Verlauf.Header = verlauf.Count == 0
            ? "Noch nicht versendet"
            : $"Bisherige Versendungen ({verlauf.Count(p => p.Erfolgreich)} erfolgreich, {verlauf.Count} Einträge)";
        Verlauf.IsExpanded = verlauf.Count > 0;
        // In mail-program mode the label is always the handoff text; otherwise one successful
        // earlier send turns it into "Erneut senden".
        SendenKnopf.Content = _mailprogramm ? "Im E-Mail-Programm öffnen"
            : verlauf.Any(p => p.Erfolgreich) ? "Erneut senden" : "Senden";
    });

    /// <summary>Aus der Adressbuchauswahl: die Adresse wird an die vorhandenen Empfänger angehängt.</summary>
    private void KontaktGewaehlt(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (sender is not System.Windows.Controls.ComboBox auswahl || auswahl.SelectedItem is not Kontakt kontakt)
        {
            return;
        }
        // The An picker feeds the An field; any other picker, here KontakteCc, feeds Cc.
        TextBox feld = ReferenceEquals(auswahl, KontakteAn) ? An : Cc;
        List<string> vorhanden = Adressen.Zerlege(feld.Text).ToList();
        if (!vorhanden.Contains(kontakt.Adresse, StringComparer.OrdinalIgnoreCase))
        {
            vorhanden.Add(kontakt.Adresse);
        }
        feld.Text = string.Join("; ", vorhanden);
        // Clearing the selection lets the same contact be picked again; the SelectionChanged this
        // raises hits the early return above because SelectedItem is null.
        auswahl.SelectedItem = null;
    }

    /// <summary>Das archivierte PDF zur Ansicht neben dem Versandfenster.</summary>
    private async void PdfAnsehen(object sender, RoutedEventArgs e) => await Meldung.SicherAsync(async () =>
    {
        ERechnung.Export.Pdf.BelegDateien archiv = await _daten.ArchivAsync(_beleg.Id);
        // Shown without blocking and owned by this window, so the PDF can be viewed next to the
        // open send form.
        Window fenster = new PdfFenster(archiv.Pdf, Title, _daten) { Owner = this };
        fenster.Show();
    });

    /// <summary>Weitere Anhänge dazuladen, höchstens 20 MB je Datei; der Dateityp wird nach Endung vermutet.</summary>
    private void DateiHinzufuegen(object sender, RoutedEventArgs e)
    {
        OpenFileDialog dialog = new() { Multiselect = true };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        foreach (string pfad in dialog.FileNames)
        {
            FileInfo datei = new(pfad);
            // The limit is 20 × 1024 × 1024 = 20,971,520 bytes; a file of exactly that size is
            // accepted. An oversized file is skipped with a message and the remaining selected
            // files are still processed.
            if (datei.Length > 20L * 1024 * 1024)
            {
                Meldung.Info(datei.Name + " ist größer als 20 MB und wird nicht angehängt.");
                continue;
            }
            // Extensions are compared in lower case; anything unlisted is sent as
            // application/octet-stream.
            string typ = Path.GetExtension(pfad).ToLowerInvariant() switch
            {
                ".pdf" => "application/pdf",
                ".xml" => "application/xml",
                ".png" => "image/png",
                ".jpg" or ".jpeg" => "image/jpeg",
                ".txt" => "text/plain",
                ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
                ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                ".zip" => "application/zip",
                _ => "application/octet-stream"
            };
            // Contents are read now, so later changes to the file on disk do not reach the e-mail.
            _zusatz.Add(new Anhang(datei.Name, File.ReadAllBytes(pfad), typ));
        }
        // A fresh list is bound so the control redraws.
        Zusatz.ItemsSource = _zusatz.Select(a => a.Dateiname).ToList();
    }

    private void DateiEntfernen(object sender, RoutedEventArgs e)
    {
        if (Zusatz.SelectedIndex < 0)
        {
            return;
        }
        _zusatz.RemoveAt(Zusatz.SelectedIndex);
        Zusatz.ItemsSource = _zusatz.Select(a => a.Dateiname).ToList();
    }

    private async void Senden(object sender, RoutedEventArgs e)
    {
        if (_mailprogramm)
        {
            await MailprogrammOeffnenAsync();
            return;
        }

        // The button stays disabled while the send is awaited, so a second click cannot start a
        // second send.
        SendenKnopf.IsEnabled = false;
        Status.Text = "Wird gesendet …";
        Versandergebnis? ergebnis = null;
        // SicherAsync reports whether the lambda completed; ergebnis is only assigned inside it.
        bool ok = await Meldung.SicherAsync(async () => ergebnis = await _daten.VersendenAsync(_beleg.Id, new Versandauftrag(
            An.Text, Cc.Text, Bcc.Text, Betreff.Text, Text.Text,
            Xml.IsChecked == true, _zusatz.ToList(), Originale.IsChecked == true)));
        SendenKnopf.IsEnabled = true;

        if (!ok)
        {
            Status.Text = "Nicht gesendet – Angaben prüfen und erneut versuchen.";
            // Reloading the history makes the failed attempt visible.
            await LadenProtokollAsync(); // der Fehlversuch steht im Verlauf
            return;
        }

        string meldung = "Die E-Mail wurde an " + ergebnis!.Protokoll.An + " gesendet.";
        if (ergebnis.Hinweise.Count > 0)
        {
            meldung += "\n\n" + string.Join("\n", ergebnis.Hinweise);
        }
        Meldung.Info(meldung);
        // Setting DialogResult closes the window and reports success to the caller.
        DialogResult = true;
    }

    /// <summary>Systemstandard-Weg: E-Mail-Programm mit allem vorausgefüllt, Versand wird anschließend bestätigt.</summary>
    private async Task MailprogrammOeffnenAsync()
    {
        SendenKnopf.IsEnabled = false;
        Status.Text = "E-Mail wird vorbereitet …";
        Uebergabe? uebergabe = null;
        bool ok = await Meldung.SicherAsync(async () => uebergabe = await _daten.VersandUebergebenAsync(_beleg.Id, new Versandauftrag(
            An.Text, Cc.Text, Bcc.Text, Betreff.Text, Text.Text,
            Xml.IsChecked == true, _zusatz.ToList(), Originale.IsChecked == true)));
        SendenKnopf.IsEnabled = true;

        if (!ok || uebergabe is null)
        {
            Status.Text = "Nicht geöffnet – Angaben prüfen.";
            return;
        }
        // Stored before the files are written, so a later failure or a close can still record the
        // outcome of this handoff.
        _offen = uebergabe.Protokoll;

        // Die Anhänge müssen als echte Dateien vorliegen – das Mailprogramm bindet sie sonst nicht ein.
        IReadOnlyList<string> dateien = [];
        Uebergabeart art;
        try
        {
            // The attachments are written to files, with the document kind and number passed as a
            // label; the mail program gets their paths.
            dateien = Mailprogramm.AnhaengeAblegen(uebergabe.Anhaenge, Anzeige.Text(_beleg.Art) + " " + _beleg.Nummer);
            Nachricht nachricht = new(Adressen.Zerlege(An.Text), Adressen.Zerlege(Cc.Text), Adressen.Zerlege(Bcc.Text),
                Betreff.Text.Trim(), Text.Text, uebergabe.Anhaenge);
            Status.Text = "E-Mail-Programm wird geöffnet …";
            art = await Mailprogrammuebergabe.OeffnenAsync(nachricht, dateien);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Meldung.Info("Die Anhänge konnten nicht abgelegt werden: " + ex.Message);
            await BestaetigenAsync(false);
            return;
        }
        Status.Text = "";
        // The confirmation text depends on how the mail program took the message; every route
        // other than MAPI or cancel leaves the user to attach the files from their folder by hand.
        BestaetigungText.Text = art switch
        {
            Uebergabeart.Mapi =>
                "Die E-Mail ist im E-Mail-Programm geöffnet. Bitte dort prüfen und senden, danach hier bestätigen.",
            Uebergabeart.Abgebrochen =>
                "Das E-Mail-Programm meldet „abgebrochen“. Wurde die E-Mail trotzdem abgeschickt?",
            // Alle Wege, die Anhänge nicht mitgeben; die Datei liegt markiert am Pfad.
            _ => "Eine neue E-Mail wurde geöffnet, aber ohne Anhänge: Bitte die markierten Dateien aus dem Ordner in die E-Mail ziehen (" + Path.GetDirectoryName(dateien.FirstOrDefault() ?? "") + "). Der Text liegt auch in der Zwischenablage (Strg+V). Nach dem Senden hier bestätigen."
        };
        // The send buttons give way to the confirm/deny bar, which calls AlsVersendet or
        // NichtVersendet.
        Knoepfe.Visibility = Visibility.Collapsed;
        Bestaetigung.Visibility = Visibility.Visible;
    }

    private async void AlsVersendet(object sender, RoutedEventArgs e) => await BestaetigenAsync(true);

    private async void NichtVersendet(object sender, RoutedEventArgs e) => await BestaetigenAsync(false);

    private async Task BestaetigenAsync(bool versendet)
    {
        // Without a pending handoff there is nothing to confirm, so a repeated click or a late
        // close does nothing.
        if (_offen is not { } protokoll)
        {
            return;
        }
        // Cleared before the await, because setting DialogResult closes the window and OnClosing
        // must not ask again; restored on failure so the question remains open.
        _offen = null;
        if (!await Meldung.SicherAsync(() => _daten.VersandBestaetigenAsync(protokoll.Id, versendet)))
        {
            _offen = protokoll;
            return;
        }
        DialogResult = versendet;
    }

    /// <summary>Solange der Versand im Mailprogramm aussteht: nicht unbesehen schließen – nachfragen.</summary>
    protected override async void OnClosing(CancelEventArgs e)
    {
        if (_offen is null)
        {
            base.OnClosing(e);
            return;
        }
        // The window stays open here; it closes later through DialogResult in BestaetigenAsync, or
        // stays open if the confirmation cannot be stored.
        e.Cancel = true; // den MessageBox-Aufruf während des Schließens vermeiden
        await Dispatcher.Yield();
        bool versendet = Meldung.Frage("Wurde die E-Mail im E-Mail-Programm abgeschickt?\n\nJa: Der Beleg wird als versendet markiert.\nNein: Er bleibt „festgeschrieben“ und kann erneut gesendet werden.");
        await BestaetigenAsync(versendet);
    }

    /// <summary>
    /// Errors are swallowed: this refresh only adds to the failure status already shown, and a
    /// second message would hide it.
    /// </summary>
    private async Task LadenProtokollAsync()
    {
        try
        {
            Protokoll.ItemsSource = await _daten.VersandprotokollAsync(_beleg.Id);
            Verlauf.IsExpanded = true;
        }
        catch
        {
        }
    }
}
