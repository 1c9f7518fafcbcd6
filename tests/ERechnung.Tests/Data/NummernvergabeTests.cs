/*
 * Tests the local number allocator against a freshly initialised database in the test folder.
 * Numbers count up per document kind and per counting period, the reset setting of a number range
 * decides that period, sample documents draw from their own series, and a document kind without a
 * number range gets no number. Each test first calls VergabeAsync, then may change the
 * Nummernkreise table through a separate context before it requests numbers.
 */
using ERechnung.Core.Model;
using ERechnung.Data;
using ERechnung.Data.Dienste;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace ERechnung.Tests.Data;

public class NummernvergabeTests : Datenordner
{
    /// <summary>
    /// Initialises the database at Pfad before the allocator is built, so the number ranges the
    /// tests rely on exist. The allocator gets a pooled context factory over the same options, so
    /// its writes and the tests' direct edits reach the same database.
    /// </summary>
    private async Task<LokaleNummernvergabe> VergabeAsync()
    {
        await Datenbank.InitialisierenAsync(Pfad);
        return new LokaleNummernvergabe(new PooledDbContextFactory<ERechnungDbContext>(Datenbank.Optionen(Pfad)));
    }

    [Fact]
    public async Task Nummern_laufen_je_Nummernkreis_und_Jahr_fortlaufend()
    {
        var vergabe = await VergabeAsync();
        // The two dates lie in different years, which lets one test cover both the year change and
        // the return to an earlier year.
        DateOnly maerz = new(2026, 3, 1), januar = new(2027, 1, 5);

        string[] nummern =
        [
            await vergabe.NaechsteNummerAsync(Belegart.Rechnung, maerz),
            await vergabe.NaechsteNummerAsync(Belegart.Rechnung, maerz),
            await vergabe.NaechsteNummerAsync(Belegart.Angebot, maerz),
            await vergabe.NaechsteNummerAsync(Belegart.Rechnung, januar),
            await vergabe.NaechsteNummerAsync(Belegart.Rechnung, maerz.AddMonths(9)),
        ];

        // January 2027 opens a new count at 0001, while March plus nine months (December 2026)
        // continues 2026 at 0003. The counter is therefore keyed by the year of the document date,
        // not by the order of the calls.
        Assert.Equal(["RE-2026-0001", "RE-2026-0002", "AN-2026-0001", "RE-2027-0001", "RE-2026-0003"], nummern);
    }

    [Theory]
    [InlineData(Nummernruecksetzung.Nie, "R(####)", "R0002")]
    [InlineData(Nummernruecksetzung.Monatlich, "R(JJ)(MM)(###)", "R2602001")]
    public async Task Die_Ruecksetzung_bestimmt_den_Zaehlzeitraum(Nummernruecksetzung ruecksetzung, string muster, string zweite)
    {
        var vergabe = await VergabeAsync();
        // Changes reset rule and pattern of the Rechnung range with a set-based update and
        // disposes the context before any number is drawn.
        await using (var db = new ERechnungDbContext(Datenbank.Optionen(Pfad)))
            await db.Nummernkreise.Where(n => n.Belegart == Belegart.Rechnung).ExecuteUpdateAsync(u => u
                .SetProperty(n => n.Ruecksetzung, ruecksetzung).SetProperty(n => n.Muster, muster));

        // The first number is dated January 2025 and the second February 2026. With Nie the count
        // carries over to R0002; with Monatlich the new month restarts, giving R + 26 + 02 + 001.
        await vergabe.NaechsteNummerAsync(Belegart.Rechnung, new DateOnly(2025, 1, 31));
        Assert.Equal(zweite, await vergabe.NaechsteNummerAsync(Belegart.Rechnung, new DateOnly(2026, 2, 1)));
    }

    [Fact]
    public async Task Musterbelege_bekommen_eigene_Nummern_und_verbrauchen_keine_echte()
    {
        var vergabe = await VergabeAsync();
        DateOnly tag = new(2026, 5, 4);
        await using (var db = new ERechnungDbContext(Datenbank.Optionen(Pfad)))
        {
            db.Belege.Add(new Beleg { Art = Belegart.Rechnung, Nummer = await vergabe.NaechsteNummerAsync(Belegart.Rechnung, tag, muster: true), Datum = tag });
            await db.SaveChangesAsync();
        }

        // A sample number is already stored, so the next sample number continues at 0002, while
        // the real series still starts at 0001.
        Assert.Equal("MUSTER-RE-2026-0002", await vergabe.NaechsteNummerAsync(Belegart.Rechnung, tag, muster: true));
        Assert.Equal("RE-2026-0001", await vergabe.NaechsteNummerAsync(Belegart.Rechnung, tag));
    }

    [Fact]
    public async Task Ohne_Nummernkreis_der_Belegart_wird_keine_Nummer_vergeben()
    {
        var vergabe = await VergabeAsync();
        await using (var db = new ERechnungDbContext(Datenbank.Optionen(Pfad)))
            await db.Nummernkreise.Where(n => n.Belegart == Belegart.Gutschrift).ExecuteDeleteAsync();

        await Assert.ThrowsAsync<InvalidOperationException>(
            () => vergabe.NaechsteNummerAsync(Belegart.Gutschrift, new DateOnly(2026, 1, 1)));
    }
}
