/*
 * Nummernformat inserts date tokens and a zero-padded running number into a pattern. PruefeMuster
 * returns one hint per problem, such as a missing number block or a character DATEV does not
 * accept.
 */
using ERechnung.Core.Nummern;

namespace ERechnung.Tests.Core;

public class NummernformatTests
{
    /// <summary>
    /// Both parentheses and braces delimit tokens. The padding width follows the count of # signs,
    /// so 42 with ### becomes 042.
    /// </summary>
    [Theory]
    [InlineData("RE-(JJJJ)-(####)", 7, "RE-2026-0007")]
    [InlineData("{JJ}{MM}/{###}", 42, "2603/042")]
    public void Formatiere_setzt_Datum_und_laufende_Nummer_ein(string muster, long nummer, string erwartet)
        => Assert.Equal(erwartet, Nummernformat.Formatiere(muster, nummer, new DateOnly(2026, 3, 15)));

    [Theory]
    [InlineData("RE-(JJJJ)-(####)", 0)]
    [InlineData("RE_(####)", 1)]
    [InlineData("RE-(JJJJ)", 1)]
    [InlineData("", 1)]
    public void PruefeMuster_meldet_fehlende_Nummer_und_DATEV_fremde_Zeichen(string muster, int hinweise)
        => Assert.Equal(hinweise, Nummernformat.PruefeMuster(muster).Count);
}
