/*
 * Checks that MailVersandWeiche hands a message to the sender that matches the account's
 * Versandart. Each stub sender returns its own name, so the result shows which path ran.
 */
using ERechnung.Mail;
using Xunit;

namespace ERechnung.Tests.Mail;

public sealed class MailVersandWeicheTests
{
    [Theory]
    [InlineData(Versandart.Smtp, "smtp")]
    [InlineData(Versandart.Microsoft, "microsoft")]
    [InlineData(Versandart.Google, "google")]
    public async Task Waehlt_den_Weg_nach_der_Versandart(Versandart art, string weg)
    {
        // The constructor takes the SMTP, Microsoft and Google senders in that order.
        var weiche = new MailVersandWeiche(new Weg("smtp"), new Weg("microsoft"), new Weg("google"));

        Assert.Equal(weg, await weiche.SendenAsync(new MailKonto { Art = art }, new Nachricht(["kunde@example.de"], [], [], "", "", [])));
    }

    /// <summary>
    /// Ignores account and message and only reports its name.
    /// </summary>
    private sealed class Weg(string name) : IMailVersand
    {
        public Task<string> SendenAsync(MailKonto konto, Nachricht nachricht, Action<string>? hinweis = null, CancellationToken ct = default)
            => Task.FromResult(name);
    }
}
