/*
 * Tests the Microsoft Graph and Gmail senders through a handler that records each request and
 * answers with a fixed status. The checks cover method, address, bearer token and body format.
 * Attachment size limits are enforced before any request, and rejections are turned into
 * VersandFehlerException with readable messages. A fixed token provider stands in for sign-in.
 */
using System.Net;
using System.Text.Json;
using ERechnung.Mail;
using MimeKit;
using Xunit;

namespace ERechnung.Tests.Mail;

/// <summary>Versand über Microsoft Graph und die Gmail-Schnittstelle; die Gegenseite ist ein übergebener Handler.</summary>
public sealed class RestVersandTests
{
    /// <summary>
    /// The attachment content is a short byte string, so its Base64 form can be compared exactly.
    /// </summary>
    private static readonly byte[] Pdf = "%PDF-1.7 Rechnung RE-1"u8.ToArray();

    /// <summary>
    /// A positive groesse swaps the attachment for a zero-filled array of that length, to probe the
    /// size limits.
    /// </summary>
    private static Nachricht Rechnung(int groesse = 0) => new(["kunde@example.de"], [], [], "Rechnung RE-1", "Guten Tag",
        [new Anhang("RE-1.pdf", groesse > 0 ? new byte[groesse] : Pdf, "application/pdf")]);

    /// <summary>
    /// The token provider ignores account and cancellation and always returns "zugriff-1", which
    /// the requests must carry as "Bearer zugriff-1".
    /// </summary>
    private static readonly Func<MailKonto, CancellationToken, Task<string>> Token = (_, _) => Task.FromResult("zugriff-1");

    private static IMailVersand Versand(Versandart art, Mitschnitt h) =>
        art == Versandart.Microsoft ? new GraphMailVersand(Token, h) : new GmailVersand(Token, h);

    [Fact]
    public async Task Graph_sendet_JSON_mit_Anhang_als_Base64()
    {
        var h = new Mitschnitt(HttpStatusCode.Accepted);
        // BccKopie must show up in bccRecipients even though the message itself has no BCC.
        var konto = new MailKonto { Art = Versandart.Microsoft, BccKopie = "ablage@muster.de" };

        await new GraphMailVersand(Token, h).SendenAsync(konto, Rechnung());

        Assert.Equal((HttpMethod.Post, GraphMailVersand.Adresse, "Bearer zugriff-1"), (h.Methode, h.Adresse, h.Anmeldung));
        // Graph expects the mail wrapped in a "message" object, with each attachment's bytes as
        // Base64 in contentBytes.
        var m = JsonDocument.Parse(h.Inhalt!).RootElement.GetProperty("message");
        Assert.Equal("Rechnung RE-1", m.GetProperty("subject").GetString());
        Assert.Equal("kunde@example.de", m.GetProperty("toRecipients")[0].GetProperty("emailAddress").GetProperty("address").GetString());
        Assert.Equal("ablage@muster.de", m.GetProperty("bccRecipients")[0].GetProperty("emailAddress").GetProperty("address").GetString());
        var a = m.GetProperty("attachments")[0];
        Assert.Equal(("RE-1.pdf", Convert.ToBase64String(Pdf)), (a.GetProperty("name").GetString(), a.GetProperty("contentBytes").GetString()));
    }

    [Fact]
    public async Task Gmail_sendet_Rohmail_mit_Google_Adresse_als_Absender()
    {
        var h = new Mitschnitt(HttpStatusCode.OK);
        var konto = new MailKonto { Art = Versandart.Google, GoogleKonto = "firma@gmail.com" };

        // Gmail gets the raw MIME message as message/rfc822. The returned id must equal that
        // message's Message-ID, and the sender comes from GoogleKonto.
        var id = await new GmailVersand(Token, h).SendenAsync(konto, Rechnung());

        Assert.Equal((HttpMethod.Post, GmailVersand.Adresse, "Bearer zugriff-1", "message/rfc822"),
            (h.Methode, h.Adresse, h.Anmeldung, h.Inhaltstyp));
        var mail = MimeMessage.Load(new MemoryStream(h.Roh!));
        Assert.Equal(id, mail.MessageId);
        Assert.Equal("firma@gmail.com", Assert.Single(mail.From.Mailboxes).Address);
        Assert.Equal("RE-1.pdf", Assert.Single(mail.Attachments).ContentDisposition!.FileName);
    }

    [Theory]
    [InlineData(Versandart.Microsoft, GraphMailVersand.MaxAnhangBytes, "größer als 3 MB")]
    [InlineData(Versandart.Google, GmailVersand.MaxAnhangBytes, "größer als 25 MB")]
    public async Task Zu_grosse_Anhaenge_werden_nicht_gesendet(Versandart art, int grenze, string meldung)
    {
        var h = new Mitschnitt(HttpStatusCode.OK);
        // An attachment exactly at the limit is sent. One byte more must throw, even though this
        // account sets no GoogleKonto, and the size message is what is reported.
        await Versand(art, h).SendenAsync(new MailKonto { Art = art, GoogleKonto = "firma@gmail.com" }, Rechnung(grenze));

        var fehler = await Assert.ThrowsAsync<VersandFehlerException>(() =>
            Versand(art, h).SendenAsync(new MailKonto { Art = art }, Rechnung(grenze + 1)));

        Assert.Contains(meldung, fehler.Message);
        // Only the first call reached the handler, so the oversized message caused no HTTP
        // request.
        Assert.Equal(1, h.Anfragen);
    }

    [Theory]
    [InlineData(Versandart.Microsoft, HttpStatusCode.Unauthorized, "Microsoft-Anmeldung ist abgelaufen")]
    [InlineData(Versandart.Google, HttpStatusCode.Unauthorized, "Google-Anmeldung ist abgelaufen")]
    [InlineData(Versandart.Google, HttpStatusCode.BadRequest, "Google hat den Versand abgelehnt (400): kaputt")]
    public async Task Ablehnung_wird_als_VersandFehler_gemeldet(Versandart art, HttpStatusCode status, string meldung)
    {
        // 401 turns into an "expired sign-in" message. Another status is reported with its code
        // and the response body, here "kaputt".
        var fehler = await Assert.ThrowsAsync<VersandFehlerException>(() =>
            Versand(art, new Mitschnitt(status)).SendenAsync(new MailKonto { Art = art, GoogleKonto = "firma@gmail.com" }, Rechnung()));

        Assert.Contains(meldung, fehler.Message);
    }

    /// <summary>Hält die Anfrage fest und antwortet mit dem vorgegebenen Status.</summary>
    private sealed class Mitschnitt(HttpStatusCode status) : HttpMessageHandler
    {
        /// <summary>
        /// Plain public fields are written by SendAsync and read by the test after the send
        /// completes.
        /// </summary>
        public int Anfragen;
        public HttpMethod? Methode;
        public string? Adresse, Anmeldung, Inhaltstyp, Inhalt;
        public byte[]? Roh;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct)
        {
            Anfragen++;
            (Methode, Adresse, Anmeldung) = (r.Method, r.RequestUri!.ToString(), r.Headers.Authorization!.ToString());
            Inhaltstyp = r.Content!.Headers.ContentType!.MediaType;
            // The body is kept raw for MIME parsing and decoded as UTF-8 for the JSON checks.
            Roh = await r.Content.ReadAsByteArrayAsync(ct);
            Inhalt = System.Text.Encoding.UTF8.GetString(Roh);
            // Every answer carries the body "kaputt", which the Gmail 400 message has to quote.
            return new HttpResponseMessage(status) { Content = new StringContent("kaputt") };
        }
    }
}
