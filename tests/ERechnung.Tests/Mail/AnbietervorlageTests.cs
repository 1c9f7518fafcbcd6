/*
 * Checks that a mail server name leads to a provider template with suggested settings and a
 * sign-in hint, and that an unknown server yields no template and an empty hint.
 */
using ERechnung.Mail;
using Xunit;

namespace ERechnung.Tests.Mail;

public sealed class AnbietervorlageTests
{
    [Theory]
    [InlineData(" SMTP.Strato.de ", "STRATO", "smtp.strato.de", 465, Verschluesselung.SslTls)]
    [InlineData("w0123456.kasserver.com", "ALL-INKL.COM", "", 465, Verschluesselung.SslTls)]
    [InlineData("mail.example.org", null, null, 0, Verschluesselung.Automatisch)]
    public void Schlaegt_Servereinstellungen_zum_Server_vor(string server, string? name, string? smtp, int port, Verschluesselung v)
    {
        var vorlage = Anbietervorlage.ZumServer(server);

        Assert.Equal((name, smtp, port, v), (vorlage?.Name, vorlage?.Server, vorlage?.Port ?? 0, vorlage?.Verschluesselung ?? 0));
        // A known provider's hint is prefixed by two line breaks so it can be appended to other
        // text.
        Assert.Equal(name is null ? "" : $"\n\nHinweis für {name}: {vorlage!.Hinweis}", Anbietervorlage.AnmeldeHinweis(server));
    }
}
