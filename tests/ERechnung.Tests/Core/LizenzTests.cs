/*
 * Tests how the licence state is derived. Lizenzstand.Bestimmen combines an optional licence, the
 * trial start, today's date, the last date seen and the current company name, with a fixed probe
 * end as the cut-off. Lizenzschluessel.Lesen must reject malformed keys and keys signed by any key
 * other than the manufacturer's. Testcode codes are valid only in their own half-year.
 */
using System.Security.Cryptography;
using System.Text;
using ERechnung.Core;
using ERechnung.Core.Lizenzierung;

namespace ERechnung.Tests.Core;

public class LizenzTests
{
    /// <summary>
    /// A fixed probe end passed as probeende, so that the results do not depend on the real current
    /// date.
    /// </summary>
    private static readonly DateOnly Betaende = new(2026, 12, 31);
    private static DateOnly T(string iso) => DateOnly.Parse(iso, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// With no licence and no trial, a date before the probe end gives OhneLizenz. A trial started
    /// on 2026-01-10 is still running on 2026-04-10 but has ended by 2027-01-01. The company name "
    /// muster   gmbh " still matches once spacing and case are normalised. A last-seen date one day
    /// after today is tolerated.
    /// </summary>
    [Theory]
    [InlineData(null, null, "2026-03-01", null, null, Lizenzzustand.OhneLizenz)]         // Beta
    [InlineData(null, "2026-01-10", "2026-04-10", null, null, Lizenzzustand.Testphase)]   // drei Monate ab Beginn
    [InlineData(null, "2026-01-10", "2027-01-01", null, null, Lizenzzustand.Abgelaufen)]
    [InlineData("2027-06-30", null, "2027-03-01", null, " muster   gmbh ", Lizenzzustand.Lizenziert)]
    [InlineData("2027-06-30", null, "2026-03-01", null, "Andere AG", Lizenzzustand.AndereFirma)]
    [InlineData("2027-06-30", null, "2027-07-01", null, "Muster GmbH", Lizenzzustand.Abgelaufen)]
    [InlineData("2027-06-30", null, "2026-03-09", "2026-03-10", "Muster GmbH", Lizenzzustand.Lizenziert)] // ein Tag Toleranz
    public void Bestimmen_leitet_den_Zustand_aus_Lizenz_Testbeginn_und_Datum_ab(
        string? gueltigBis, string? testbeginn, string heute, string? gesehen, string? firma, Lizenzzustand zustand)
    {
        // The licence is always issued to "Muster GmbH", so the firma argument alone decides
        // whether the company matches.
        var lizenz = gueltigBis is null ? null : new Lizenz("L-1", "Muster GmbH", T(gueltigBis), 2, ["abo"], ["Muster GmbH"]);
        var stand = Lizenzstand.Bestimmen(lizenz, testbeginn is null ? null : T(testbeginn), T(heute),
            gesehen is null ? null : T(gesehen), firma, Betaende);
        Assert.Equal(zustand, stand.Zustand);
        // None of these cases may report a turned-back clock, including the case within the
        // one-day tolerance.
        Assert.False(stand.UhrZurueckgestellt);
    }

    [Fact]
    public void Zurueckgestellte_Uhr_sperrt_auch_eine_gueltige_Lizenz()
    {
        var lizenz = new Lizenz("L-1", "Muster GmbH", T("2027-06-30"), 2, []);
        // The last-seen date is four days after today, beyond the tolerance. Even a licence valid
        // until 2027 therefore comes out as Abgelaufen and not usable.
        var stand = Lizenzstand.Bestimmen(lizenz, T("2026-03-01"), T("2026-03-01"), zuletztGesehen: T("2026-03-05"), probeende: Betaende);

        Assert.Equal((Lizenzzustand.Abgelaufen, true, false), (stand.Zustand, stand.UhrZurueckgestellt, stand.Nutzbar));
        Assert.Contains("zurückgestellt", stand.Text);
    }

    /// <summary>
    /// Null, a key with three dot-separated parts, and text outside base64 must all yield null
    /// rather than throw.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("eyJhIjoxfQ==.AAAA.AAAA")]
    [InlineData("!!!.???")]
    public void Lesen_weist_Unsinn_und_falsches_Format_ab(string? schluessel)
        => Assert.Null(Lizenzschluessel.Lesen(schluessel, Produkt.HerstellerSchluessel));

    [Fact]
    public void Lesen_weist_einen_mit_fremdem_Schluessel_signierten_Schluessel_ab()
    {
        // Ein frisch erzeugtes Schlüsselpaar, das nicht das des Herstellers ist.
        using var fremd = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The payload is well-formed and grants a licence until 2099, so only the signature check
        // can make Lesen return null.
        var json = Encoding.UTF8.GetBytes("""{"lizenznummer":"L-9","kunde":"Muster GmbH","gueltigBis":"2099-12-31","arbeitsplaetze":5,"module":[]}""");
        // The signature covers the fixed prefix followed by the JSON bytes. It uses P-256 with
        // SHA-256 in the fixed-width P1363 format.
        var signatur = fremd.SignData([.. Encoding.UTF8.GetBytes("AVO-Kontor|Lizenz|v1|"), .. json],
            HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

        // The key format is the base64 JSON, a dot, then the base64 signature.
        Assert.Null(Lizenzschluessel.Lesen(Convert.ToBase64String(json) + "." + Convert.ToBase64String(signatur), Produkt.HerstellerSchluessel));
    }

    [Theory]
    [InlineData(2026, 1, "2026-06-30", true)]
    [InlineData(2026, 2, "2026-07-01", true)]
    [InlineData(2026, 2, "2026-06-30", false)]
    public void Testcode_gilt_nur_in_seinem_Halbjahr(int jahr, int haelfte, string tag, bool gilt)
    {
        // The first half of 2026 includes 2026-06-30, and the second half starts on 2026-07-01. A
        // second-half code is therefore rejected on 2026-06-30.
        Assert.Equal(gilt, Testcode.Pruefe(Testcode.Fuer(jahr, haelfte), T(tag)));
        // A leading space and lowercase letters must not change the result.
        Assert.Equal(gilt, Testcode.Pruefe(" " + Testcode.Fuer(jahr, haelfte).ToLowerInvariant(), T(tag)));
    }
}
