/*
 * Drives mail settings, templates, test mail and invoice sending against a real SMTP server on a
 * loopback port, with Empfang collecting each accepted message. InitializeAsync starts the server
 * before setting up data access, and DisposeAsync cancels it and waits for its loop. RechnungAsync
 * yields a locked invoice to the sample customer, which tests prepare with VersandVorbereitenAsync
 * and turn into an order with Auftrag. Received mails, send logs and document status are checked
 * together; rejected sends must leave no mail.
 */
using System.Buffers;
using System.Net;
using System.Net.Sockets;
using ERechnung.Anwendung;
using ERechnung.Core.Belege;
using ERechnung.Core.Model;
using ERechnung.Mail;
using MimeKit;
using SmtpServer;
using SmtpServer.ComponentModel;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace ERechnung.Tests.Anwendung.Versand;

/// <summary>
/// E-Mail wie die Seite „E-Mail“ und das Versandfenster sie nutzen: Konto, Weg, Vorlagen, Testmail und der Versand
/// einer festgeschriebenen Rechnung an den Musterkunden – direkt an einen SMTP-Empfänger auf 127.0.0.1 (Port frei
/// gewählt, ohne Anmeldung und Verschlüsselung) oder über das E-Mail-Programm.
/// </summary>
public sealed class VersandTests : Arbeitsplatz, IAsyncLifetime
{
    /// <summary>
    /// Cancelled in DisposeAsync to end the server loop started with this token.
    /// </summary>
    private readonly CancellationTokenSource _stopp = new();
    private readonly Empfang _empfang = new();
    /// <summary>
    /// Chosen once per test instance; Konto() uses it unless another port is passed.
    /// </summary>
    private readonly int _port = FreierPort();
    /// <summary>
    /// Starts completed so DisposeAsync can await it even if InitializeAsync never reached the
    /// server start.
    /// </summary>
    private Task _lauf = Task.CompletedTask;
    private IDatenzugriff _daten = null!;

    public async Task InitializeAsync()
    {
        // Listens on loopback only, on the chosen port, with no authentication or TLS configured,
        // matching Verschluesselung.Keine in Konto().
        var optionen = new SmtpServerOptionsBuilder().ServerName("localhost")
            .Endpoint(e => e.Endpoint(new IPEndPoint(IPAddress.Loopback, _port))).Build();
        var dienste = new ServiceProvider();
        // Registered as the message store, so every accepted mail ends up in _empfang.
        dienste.Add((IMessageStore)_empfang);
        // The returned task runs until the token is cancelled; it is kept rather than awaited so
        // the tests run while the server listens.
        _lauf = new SmtpServer.SmtpServer(optionen, dienste).StartAsync(_stopp.Token);
        (_, _daten) = await EinrichtenAsync();
    }

    public async Task DisposeAsync()
    {
        _stopp.Cancel();
        // Cancellation ends the loop with OperationCanceledException, which is expected here; any
        // other failure still surfaces.
        try { await _lauf; } catch (OperationCanceledException) { }
    }

    /// <summary>
    /// A direct SMTP account aimed at the local server; the failure test passes a port on which
    /// nothing listens.
    /// </summary>
    private MailKonto Konto(int? port = null) => new()
    {
        Weg = Versandweg.Direkt, Art = Versandart.Smtp, AbsenderName = "Muster GmbH", AbsenderAdresse = "rechnung@muster.de",
        Server = "127.0.0.1", Port = port ?? _port, Verschluesselung = Verschluesselung.Keine,
    };

    /// <summary>Eine Rechnung an den Musterkunden, festgeschrieben (Musterbelege gehen mit und ohne Lizenz).</summary>
    private async Task<Beleg> RechnungAsync()
    {
        // Sample documents work with and without a licence, so the single sample customer is used.
        var muster = (await _daten.ListeAsync<Kunde>()).Single(k => k.IstMuster);
        var beleg = await _daten.NeuerBelegAsync(Belegart.Rechnung, muster.Id);
        var satz = (await _daten.ListeAsync<Steuersatz>()).First(s => s.Standard);
        // One item of 100,00 net at the standard rate; the sending test expects 119,00 € in the
        // text, which needs that rate to be 19 %.
        beleg.Positionen.Add(Belegvorlage.PositionAusArtikel(
            new Artikel { Bezeichnung = "Wartung", Einheit = "LS", PreisNetto = 100m }, satz, Kontenrahmen.SKR03));
        beleg.LeistungsdatumVon = beleg.Datum;
        // The document is saved first, and the saved Id is then locked; the locked Beleg is
        // returned.
        return await _daten.FestschreibenAsync((await _daten.BelegSpeichernAsync(beleg)).Id);
    }

    /// <summary>
    /// Copies the draft's Cc, Bcc, subject and text, always with XML and no extra attachments; only
    /// the recipient can be overridden.
    /// </summary>
    private static Versandauftrag Auftrag(Versandentwurf e, string an = "kunde@example.de") =>
        new(an, e.Cc, e.Bcc, e.Betreff, e.Text, MitXml: true, []);

    [Fact]
    public async Task Konto_Weg_und_Testmail()
    {
        await _daten.MailEinstellungenSpeichernAsync(Konto(), neuesPasswort: null);
        await _daten.MailwegSpeichernAsync(Versandweg.Mailprogramm);
        Assert.Equal(Versandweg.Mailprogramm, (await _daten.MailEinstellungenAsync()).Konto.Weg);
        // Switched back to Direkt because the test mail below must reach the local SMTP server.
        await _daten.MailwegSpeichernAsync(Versandweg.Direkt);

        var einstellungen = await _daten.MailEinstellungenAsync();
        // The three client fields are cleared on the loaded account, so only the fields Konto()
        // sets have to round-trip; no password was given, hence HatPasswort is false.
        Assert.Equal(Konto(), einstellungen.Konto with { MicrosoftClientId = null, GoogleClientId = null, GoogleClientSecret = null });
        Assert.False(einstellungen.HatPasswort);

        await _daten.TestmailAsync("pruefer@example.de");
        var mail = Assert.Single(_empfang.Nachrichten);
        Assert.Equal(("OBVOLIN-Kontor – Testmail", "pruefer@example.de", "rechnung@muster.de"),
            (mail.Subject, mail.To.Mailboxes.Single().Address, mail.From.Mailboxes.Single().Address));
    }

    [Fact]
    public async Task Vorlage_speichern_und_auf_Standard_zuruecksetzen()
    {
        var eigene = new Mailvorlage("Ihre Rechnung {Beleg.Nummer}", "Guten Tag,\nanbei {Beleg.Art} {Beleg.Nummer}.");
        await _daten.MailvorlageSpeichernAsync(Belegart.Rechnung, eigene);
        Assert.Equal(eigene, await _daten.MailvorlageAsync(Belegart.Rechnung));
        Assert.Equal(Standardvorlagen.Fuer(Belegart.Angebot), await _daten.MailvorlageAsync(Belegart.Angebot));

        // Saving the standard text again is how a template is reset.
        await _daten.MailvorlageSpeichernAsync(Belegart.Rechnung, Standardvorlagen.Fuer(Belegart.Rechnung));
        Assert.Equal(Standardvorlagen.Fuer(Belegart.Rechnung), await _daten.MailvorlageAsync(Belegart.Rechnung));
    }

    [Fact]
    public async Task Rechnung_direkt_mit_PDF_und_XML_senden()
    {
        // The account's BccKopie must appear as the draft's Bcc.
        await _daten.MailEinstellungenSpeichernAsync(Konto() with { BccKopie = "ablage@muster.de" }, null);
        var beleg = await RechnungAsync();

        var entwurf = await _daten.VersandVorbereitenAsync(beleg.Id);
        Assert.Equal(($"Rechnung {beleg.Nummer}", "ablage@muster.de"), (entwurf.Betreff, entwurf.Bcc));
        // 100,00 net plus 19 % gives the 119,00 € named in the mail text.
        Assert.Contains("über 119,00 €", entwurf.Text);
        Assert.Equal(["PDF", "XML"], entwurf.Anhaenge.Select(a => a.Typ));
        Assert.All(entwurf.Anhaenge, a => Assert.True(a.Groesse > 0));
        var ergebnis = await _daten.VersendenAsync(beleg.Id, Auftrag(entwurf));

        var mail = Assert.Single(_empfang.Nachrichten);
        Assert.Equal(entwurf.Betreff, mail.Subject);
        // Names and order of the MIME attachments match the draft's list.
        Assert.Equal(entwurf.Anhaenge.Select(a => a.Dateiname), mail.Attachments.OfType<MimePart>().Select(a => a.FileName));
        // Inhalt decodes the attachment: the PDF starts with %PDF, and the XML names the CII root
        // element.
        Assert.StartsWith("%PDF", Inhalt(mail, "application/pdf"));
        Assert.Contains("CrossIndustryInvoice", Inhalt(mail, "application/xml"));
        var protokoll = Assert.Single(await _daten.VersandprotokollAsync(beleg.Id));
        Assert.Equal((ergebnis.Protokoll.Id, true, "kunde@example.de", "ablage@muster.de"),
            (protokoll.Id, protokoll.Erfolgreich, protokoll.An, protokoll.Bcc));
        // The log keeps the attachment names joined by comma and space.
        Assert.Equal(string.Join(", ", entwurf.Anhaenge.Select(a => a.Dateiname)), protokoll.Anhaenge);
        Assert.Equal(Belegstatus.Versendet, (await _daten.BelegLadenAsync(beleg.Id)).Status);
    }

    [Fact]
    public async Task Uebergabe_an_das_Mailprogramm_und_Bestaetigung()
    {
        await _daten.MailwegSpeichernAsync(Versandweg.Mailprogramm);
        var beleg = await RechnungAsync();
        var entwurf = await _daten.VersandVorbereitenAsync(beleg.Id);

        // An empty recipient is accepted on the mail program route, unlike VersendenAsync in the
        // theory below.
        var uebergabe = await _daten.VersandUebergebenAsync(beleg.Id, Auftrag(entwurf, an: ""));
        Assert.Equal(["application/pdf", "application/xml"], uebergabe.Anhaenge.Select(a => a.MimeTyp));
        // A handover logs an unconfirmed entry and leaves the document locked rather than sent.
        Assert.False(uebergabe.Protokoll.Erfolgreich);
        Assert.Equal(Belegstatus.Festgeschrieben, (await _daten.BelegLadenAsync(beleg.Id)).Status);

        var bestaetigt = await _daten.VersandBestaetigenAsync(uebergabe.Protokoll.Id, versendet: true);
        Assert.True(bestaetigt.Erfolgreich);
        Assert.Equal(Belegstatus.Versendet, (await _daten.BelegLadenAsync(beleg.Id)).Status);
        // Confirmation adds a second log entry instead of changing the first.
        Assert.Equal(2, (await _daten.VersandprotokollAsync(beleg.Id)).Count);
        // Neither the handover entry can be confirmed twice, nor can the confirmation entry itself
        // be confirmed.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _daten.VersandBestaetigenAsync(uebergabe.Protokoll.Id, false));
        await Assert.ThrowsAsync<InvalidOperationException>(() => _daten.VersandBestaetigenAsync(bestaetigt.Id, true));
        // The mail program route never reaches the SMTP server.
        Assert.Empty(_empfang.Nachrichten);
    }

    [Theory]
    [InlineData("", "Bitte mindestens einen Empfänger")]
    [InlineData("kunde@example.de; kein-empfaenger", "„kein-empfaenger“ ist keine gültige E-Mail-Adresse.")]
    public async Task Versand_ohne_gueltigen_Empfaenger_wird_abgewiesen(string an, string meldung)
    {
        await _daten.MailEinstellungenSpeichernAsync(Konto(), null);
        var beleg = await RechnungAsync();

        var fehler = await Assert.ThrowsAsync<EingabeFehlerException>(
            async () => await _daten.VersendenAsync(beleg.Id, Auftrag(await _daten.VersandVorbereitenAsync(beleg.Id), an)));

        Assert.Contains(meldung, fehler.Message);
        Assert.Empty(_empfang.Nachrichten);
        // Recipient errors stop sending before any log entry is written, unlike the connection
        // failure below.
        Assert.Empty(await _daten.VersandprotokollAsync(beleg.Id));
    }

    [Fact]
    public async Task Fehlversuch_steht_im_Versandprotokoll_und_der_Beleg_bleibt_festgeschrieben()
    {
        // A port whose listener FreierPort has already stopped, so the connection is expected to
        // fail.
        await _daten.MailEinstellungenSpeichernAsync(Konto(port: FreierPort()), null);
        var beleg = await RechnungAsync();

        await Assert.ThrowsAsync<VersandFehlerException>(
            async () => await _daten.VersendenAsync(beleg.Id, Auftrag(await _daten.VersandVorbereitenAsync(beleg.Id))));

        var protokoll = Assert.Single(await _daten.VersandprotokollAsync(beleg.Id));
        Assert.False(protokoll.Erfolgreich);
        // The failure is logged with its message, and the status stays Festgeschrieben instead of
        // Versendet.
        Assert.Contains("nicht erreichbar", protokoll.Fehlermeldung);
        Assert.Equal(Belegstatus.Festgeschrieben, (await _daten.BelegLadenAsync(beleg.Id)).Status);
    }

    [Fact]
    public async Task Nicht_festgeschriebener_Beleg_wird_nicht_versendet()
    {
        await _daten.MailEinstellungenSpeichernAsync(Konto(), null);
        var muster = (await _daten.ListeAsync<Kunde>()).Single(k => k.IstMuster);
        // Saved but not locked, so sending must be refused.
        var entwurf = await _daten.BelegSpeichernAsync(await _daten.NeuerBelegAsync(Belegart.Rechnung, muster.Id));

        var fehler = await Assert.ThrowsAsync<InvalidOperationException>(() => _daten.VersendenAsync(entwurf.Id,
            new Versandauftrag("kunde@example.de", "", "", "Rechnung", "Text", true, [])));

        Assert.StartsWith("Nur festgeschriebene Belege", fehler.Message);
        Assert.Empty(_empfang.Nachrichten);
    }

    [Fact]
    public async Task Falsche_Eingaben_in_Konto_Vorlage_und_Testmail_werden_abgewiesen()
    {
        var konto = await Assert.ThrowsAsync<EingabeFehlerException>(() => _daten.MailEinstellungenSpeichernAsync(
            Konto() with { Server = "", AbsenderAdresse = "rechnung" }, null));
        // Both problems appear in one message, so account validation reports its errors together.
        Assert.Contains("SMTP-Server fehlt.", konto.Message);
        Assert.Contains("Die Absenderadresse ist ungültig.", konto.Message);

        var vorlage = await Assert.ThrowsAsync<EingabeFehlerException>(() => _daten.MailvorlageSpeichernAsync(
            Belegart.Rechnung, new Mailvorlage("{Beleg.Nummer}", "Gruß {Unbekannt}")));
        // {Beleg.Nummer} is accepted, while the unknown placeholder is named in the error.
        Assert.Contains("Unbekannter Platzhalter {Unbekannt}.", vorlage.Message);

        await Assert.ThrowsAsync<EingabeFehlerException>(() => _daten.TestmailAsync("keine-adresse"));
        Assert.Empty(_empfang.Nachrichten);
    }

    private static string Inhalt(MimeMessage mail, string typ)
    {
        using var inhalt = new MemoryStream();
        // Exactly one attachment must have the MIME type; DecodeTo undoes its transfer encoding
        // into the stream.
        mail.Attachments.OfType<MimePart>().Single(a => a.ContentType.MimeType == typ).Content!.DecodeTo(inhalt);
        // Decoded as UTF-8; for the PDF only its ASCII start is checked.
        return System.Text.Encoding.UTF8.GetString(inhalt.ToArray());
    }

    private static int FreierPort()
    {
        // Port 0 lets the operating system assign a free loopback port.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        // The listener is stopped in finally, so the returned port is released again.
        try { return ((IPEndPoint)l.LocalEndpoint).Port; }
        finally { l.Stop(); }
    }

    /// <summary>Nimmt die Mails entgegen.</summary>
    private sealed class Empfang : MessageStore
    {
        /// <summary>
        /// Also serves as the lock object in SaveAsync.
        /// </summary>
        public List<MimeMessage> Nachrichten { get; } = [];

        public override Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction,
            ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
        {
            // The raw message is copied out of the buffer and parsed with MimeKit; the lock
            // serializes additions from server sessions.
            lock (Nachrichten) Nachrichten.Add(MimeMessage.Load(new MemoryStream(buffer.ToArray())));
            // Ok tells the sending client the message was accepted.
            return Task.FromResult(SmtpResponse.Ok);
        }
    }
}
