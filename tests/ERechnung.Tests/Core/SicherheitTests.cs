/*
 * Covers password hashing, recovery keys and role rights. Hashes carry a version prefix and differ
 * on every call, and verification accepts only the exact password. Recovery keys tolerate
 * formatting differences. Each role holds its own rights plus all rights of lower roles.
 */
using ERechnung.Core.Model;
using ERechnung.Core.Sicherheit;

namespace ERechnung.Tests.Core;

public class SicherheitTests
{
    [Fact]
    public void Passwort_wird_gesalzen_gehasht_und_nur_das_richtige_passt()
    {
        var hash = PasswortHasher.Hash("Geheim!2026");
        // The stored form is v1, 210000 and two further dollar-separated fields. Hashing the same
        // password twice gives different strings, so a salt is included.
        Assert.Matches(@"^v1\$210000\$[^$]+\$[^$]+$", hash);
        Assert.NotEqual(hash, PasswortHasher.Hash("Geheim!2026"));
        Assert.True(PasswortHasher.Pruefe("Geheim!2026", hash));
        Assert.False(PasswortHasher.Pruefe("geheim!2026", hash));
    }

    [Fact]
    public void Fremde_Hashform_passt_nie()
        => Assert.False(PasswortHasher.Pruefe("x", "v2$1000$AAAA$AAAA"));

    [Fact]
    public void Wiederherstellungsschluessel_passt_auch_klein_und_ohne_Bindestriche()
    {
        var schluessel = Wiederherstellungsschluessel.Erzeugen();
        // The key is six groups of four characters from an alphabet without 0, 1, I, L and O.
        Assert.Matches("^([A-HJKMNP-Z2-9]{4}-){5}[A-HJKMNP-Z2-9]{4}$", schluessel);
        var hash = Wiederherstellungsschluessel.Hash(schluessel);

        // Spaces instead of dashes, leading whitespace and lowercase are all accepted. A key
        // missing its last character, or a null hash, never matches.
        Assert.True(Wiederherstellungsschluessel.Pruefe(" " + schluessel.Replace("-", " ").ToLowerInvariant(), hash));
        Assert.False(Wiederherstellungsschluessel.Pruefe(schluessel[..^1], hash));
        Assert.False(Wiederherstellungsschluessel.Pruefe(schluessel, null));
    }

    [Theory]
    [InlineData(Benutzerrolle.NurLesen, "Lesen")]
    [InlineData(Benutzerrolle.Sachbearbeitung, "Lesen BelegeBearbeiten Stammdaten")]
    [InlineData(Benutzerrolle.Buchhaltung, "Lesen BelegeBearbeiten Stammdaten Buchhaltung")]
    [InlineData(Benutzerrolle.Administrator, "Lesen BelegeBearbeiten Stammdaten Buchhaltung Verwaltung")]
    public void Rolle_darf_ihre_Rechte_und_die_darunter(Benutzerrolle rolle, string rechte)
    {
        // Rights are listed in enum order, and each role grants a leading run of that order.
        Assert.Equal(rechte, string.Join(' ', Enum.GetValues<Recht>().Where(r => Rechte.Darf(rolle, r))));
        if (rolle != Benutzerrolle.Administrator)
            Assert.Throws<KeineBerechtigungException>(() => Rechte.Pruefe(rolle, Recht.Verwaltung));
    }
}
