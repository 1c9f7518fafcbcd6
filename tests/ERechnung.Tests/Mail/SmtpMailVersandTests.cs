/*
 * Runs a real SMTP server from the SmtpServer library on loopback, started and stopped by xUnit's
 * IAsyncLifetime around each test. Empfang stores the received mails and accepts only one login.
 * The tests send with SmtpMailVersand without encryption and inspect the stored MIME messages, or
 * expect VersandFehlerException for a wrong password or a port nobody listens on.
 */
using System.Buffers;
using System.Net;
using System.Net.Sockets;
using ERechnung.Mail;
using MimeKit;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.ComponentModel;
using SmtpServer.Protocol;
using SmtpServer.Storage;
using Xunit;

namespace ERechnung.Tests.Mail;

/// <summary>Versand über SMTP an einen Empfangsserver auf 127.0.0.1 (Port zur Laufzeit frei gewählt).</summary>
public sealed class SmtpMailVersandTests : IAsyncLifetime
{
    /// <summary>
    /// Cancelled in DisposeAsync to end the server loop.
    /// </summary>
    private readonly CancellationTokenSource _stopp = new();
    private readonly Empfang _empfang = new();
    /// <summary>
    /// The port is chosen once per test instance, before the server starts.
    /// </summary>
    private readonly int _port = FreierPort();
    /// <summary>
    /// Holds the running server task so DisposeAsync can wait for it to finish.
    /// </summary>
    private Task _lauf = Task.CompletedTask;

    public Task InitializeAsync()
    {
        var optionen = new SmtpServerOptionsBuilder().ServerName("localhost")
            .Endpoint(e => e.Endpoint(new IPEndPoint(IPAddress.Loopback, _port)).AllowUnsecureAuthentication(true))
            .Build();
        var dienste = new ServiceProvider();
        // The same object serves as message store and authenticator, so mails and logins land in
        // one place.
        dienste.Add((IMessageStore)_empfang);
        dienste.Add((IUserAuthenticator)_empfang);
        // The server task is kept, not awaited, so it runs until cancellation while
        // InitializeAsync returns at once.
        _lauf = new SmtpServer.SmtpServer(optionen, dienste).StartAsync(_stopp.Token);
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        _stopp.Cancel();
        // Stopping by cancellation ends the task with OperationCanceledException, which is
        // expected and ignored.
        try { await _lauf; } catch (OperationCanceledException) { }
    }

    /// <summary>
    /// port overrides the server port so a test can point at a closed one.
    /// </summary>
    private MailKonto Konto(string? benutzer = null, string? passwort = null, int? port = null) => new()
    {
        AbsenderName = "Muster GmbH", AbsenderAdresse = "rechnung@muster.de",
        Server = "127.0.0.1", Port = port ?? _port, Verschluesselung = Verschluesselung.Keine,
        Benutzer = benutzer, Passwort = passwort,
    };

    private static readonly byte[] Pdf = "%PDF-1.7 Rechnung RE-1"u8.ToArray();

    private static Nachricht Rechnung() => new(["kunde@example.de"], [], [], "Rechnung RE-1", "Guten Tag,\nanbei die Rechnung.",
        [new Anhang("RE-1.pdf", Pdf, "application/pdf")]);

    [Theory]
    [InlineData(null, null)]
    [InlineData("rechnung", "geheim")]
    public async Task Stellt_Rechnung_mit_PDF_zu(string? benutzer, string? passwort)
    {
        var id = await new SmtpMailVersand().SendenAsync(Konto(benutzer, passwort), Rechnung());

        var mail = Assert.Single(_empfang.Nachrichten);
        Assert.Equal(id, mail.MessageId);
        Assert.Equal("Rechnung RE-1", mail.Subject);
        Assert.Equal("kunde@example.de", Assert.Single(mail.To.Mailboxes).Address);
        var anhang = Assert.IsType<MimePart>(Assert.Single(mail.Attachments));
        Assert.Equal(("RE-1.pdf", "application/pdf"), (anhang.FileName, anhang.ContentType.MimeType));
        using var inhalt = new MemoryStream();
        anhang.Content!.DecodeTo(inhalt);
        Assert.Equal(Pdf, inhalt.ToArray());
        // Without a user no login is recorded. With "rechnung"/"geheim" exactly one successful
        // login is recorded.
        Assert.Equal(benutzer is null ? [] : ["rechnung"], _empfang.Angemeldet);
    }

    [Theory]
    [InlineData(false, "Die Anmeldung am Mailserver ist fehlgeschlagen")]
    [InlineData(true, "ist nicht erreichbar")]
    public async Task Fehler_werden_als_VersandFehler_gemeldet(bool geschlossenerPort, string meldung)
    {
        // false keeps the live server and fails on the password "falsch". true uses a newly freed
        // port with no listener, so the connection fails.
        var konto = Konto("rechnung", "falsch", geschlossenerPort ? FreierPort() : null);

        var fehler = await Assert.ThrowsAsync<VersandFehlerException>(() => new SmtpMailVersand().SendenAsync(konto, Rechnung()));

        Assert.Contains(meldung, fehler.Message);
        // In both cases nothing may be delivered.
        Assert.Empty(_empfang.Nachrichten);
    }

    private static int FreierPort()
    {
        // Port 0 lets the system pick a free port. The listener is stopped at once so the port can
        // be bound again.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        try { return ((IPEndPoint)l.LocalEndpoint).Port; }
        finally { l.Stop(); }
    }

    /// <summary>Nimmt die Mails entgegen und lässt nur „rechnung“/„geheim“ anmelden.</summary>
    private sealed class Empfang : MessageStore, IUserAuthenticator
    {
        public List<MimeMessage> Nachrichten { get; } = [];
        public List<string> Angemeldet { get; } = [];

        public override Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction,
            ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
        {
            // Sessions may run concurrently, hence the lock. The buffer is copied and parsed as a
            // MIME message.
            lock (Nachrichten) Nachrichten.Add(MimeMessage.Load(new MemoryStream(buffer.ToArray())));
            return Task.FromResult(SmtpResponse.Ok);
        }

        public Task<bool> AuthenticateAsync(ISessionContext context, string user, string password, CancellationToken cancellationToken)
        {
            // Only this one user and password pair is accepted, and only successful logins are
            // recorded.
            var ok = user == "rechnung" && password == "geheim";
            if (ok) lock (Angemeldet) Angemeldet.Add(user);
            return Task.FromResult(ok);
        }
    }
}
