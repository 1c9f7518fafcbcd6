/*
 * Checks the mail-program path: the mailto link drops a body that would make it too long, and
 * attachments are saved into a dated folder per message with unique file names. Old folders are
 * removed by age.
 */
using ERechnung.Mail;
using Xunit;

namespace ERechnung.Tests.Mail;

public sealed class MailprogrammTests
{
    [Theory]
    [InlineData(20, true)]
    [InlineData(3000, false)]
    public void Mailto_Link_laesst_zu_langen_Text_weg(int textlaenge, bool mitText)
    {
        // A 20-character body fits. A 3000-character body exceeds MaxLinkLaenge, so it is left out
        // and the flag is false.
        var text = "Guten Tag,\n" + new string('x', textlaenge);
        var n = new Nachricht(["kunde@example.de"], ["buchhaltung@example.de"], [], "Rechnung RE-1", text, []);

        var (link, textMitgegeben) = Mailprogramm.MailtoLink(n);

        Assert.StartsWith("mailto:kunde%40example.de?cc=buchhaltung%40example.de&subject=Rechnung%20RE-1", link);
        Assert.Equal(mitText, textMitgegeben);
        // The body is URL-encoded with the newline as CRLF (%0D%0A) and the comma as %2C.
        Assert.Equal(mitText, link.Contains("&body=Guten%20Tag%2C%0D%0Axx"));
        // Even without the body, the link stays within the maximum length.
        Assert.True(link.Length <= Mailprogramm.MaxLinkLaenge);
    }

    [Fact]
    public void Legt_Anhaenge_ab_und_raeumt_alte_Ordner_weg()
    {
        var basis = Path.Combine(Path.GetTempPath(), "ERechnung.Tests", Guid.NewGuid().ToString("N"));
        try
        {
            var zeit = new DateTime(2025, 3, 1, 9, 30, 0);
            // The two names differ only in case, so the second file gets " (2)": file names are
            // compared without regard to case.
            var anhaenge = new[] { new Anhang("RE-1.pdf", [1, 2], "application/pdf"), new Anhang("re-1.pdf", [3], "application/pdf") };

            var erste = Mailprogramm.AnhaengeAblegen(anhaenge, "Rechnung RE/1", basis, zeit);
            var zweite = Mailprogramm.AnhaengeAblegen(anhaenge[..1], "Rechnung RE/1", basis, zeit);

            // The folder name is the subject with "/" replaced by "_", plus the time as
            // yyyyMMdd-HHmmss. A second call with the same subject and time gets the suffix "-2".
            var alt = Path.Combine(basis, "Rechnung RE_1_20250301-093000");
            Assert.Equal([Path.Combine(alt, "RE-1.pdf"), Path.Combine(alt, "re-1 (2).pdf")], erste);
            Assert.Equal([3], File.ReadAllBytes(erste[1]));
            var neu = Path.GetDirectoryName(Assert.Single(zweite))!;
            Assert.Equal(alt + "-2", neu);

            // At cleanup time the first folder is 8 days old and is removed, while the second is 3
            // days old and stays. The call returns the count removed, 1.
            Directory.SetLastWriteTime(alt, zeit);
            Directory.SetLastWriteTime(neu, zeit.AddDays(5));
            Assert.Equal(1, Mailprogramm.Aufraeumen(basis, jetzt: zeit.AddDays(8)));
            Assert.False(Directory.Exists(alt));
            Assert.True(Directory.Exists(neu));
        }
        finally
        {
            if (Directory.Exists(basis)) Directory.Delete(basis, true);
        }
    }
}
