/*
 * Builds the labelled list of documents linked to one stored document. It loads the document and
 * gathers the ids it points to. A single query then fetches those documents plus every document
 * whose origin, reference or settlement field points back at it. Outgoing links come first, then
 * incoming ones, each labelled by a local function that reads only the fetched rows.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using ERechnung.Core.Model;
using ERechnung.Core.Sicherheit;
using ERechnung.Data;
using ERechnung.Export;
using ERechnung.Mail;

namespace ERechnung.Anwendung;

public sealed partial class LokalerDatenzugriff : IDatenzugriff
{
    /// <inheritdoc />
    public async Task<List<Belegverweis>> VerknuepfungenAsync(int belegId, CancellationToken ct = default)
    {
        Pruefe(Recht.Lesen);
        await using var db = await _factory.CreateDbContextAsync(ct);
        // SingleAsync throws when no document has this id.
        var beleg = await db.Belege.AsNoTracking().SingleAsync(x => x.Id == belegId, ct);
        // OfType<int> keeps only the link ids that are set; for example, origin 3 with the others
        // null gives [3].
        var ids = new[] { beleg.HerkunftBelegId, beleg.StorniertDurchBelegId, beleg.BezugBelegId, beleg.VerrechnetInBelegId }
            .OfType<int>().ToList();
        // Fetching both directions at once lets Bezeichnung label every link without further
        // queries.
        var andere = await db.Belege.AsNoTracking()
            .Where(x => ids.Contains(x.Id) || x.HerkunftBelegId == belegId || x.BezugBelegId == belegId || x.VerrechnetInBelegId == belegId)
            .Select(x => new { x.Id, x.Art, x.Nummer, x.Datum, x.HerkunftBelegId, x.BezugBelegId, x.VerrechnetInBelegId })
            .ToListAsync(ct);
        var ergebnis = new List<Belegverweis>();
        if (beleg.HerkunftBelegId is int herkunft)
            ergebnis.Add(new Belegverweis(herkunft, $"erstellt aus {Bezeichnung(herkunft)}"));
        if (beleg.BezugBelegId is int bezug)
            ergebnis.Add(new Belegverweis(bezug, $"Korrektur/Storno zu {Bezeichnung(bezug)}"));
        if (beleg.StorniertDurchBelegId is int storno)
            ergebnis.Add(new Belegverweis(storno, $"storniert durch {Bezeichnung(storno)}"));
        if (beleg.VerrechnetInBelegId is int verrechnetIn)
            ergebnis.Add(new Belegverweis(verrechnetIn, $"verrechnet in {Bezeichnung(verrechnetIn)}"));
        // Incoming links follow in a fixed order: corrections, then down-payments settled here,
        // then follow-up documents.
        foreach (var referenz in andere.Where(x => x.BezugBelegId == belegId))
            ergebnis.Add(new Belegverweis(referenz.Id, $"Korrekturbeleg {Bezeichnung(referenz.Id)}"));
        foreach (var abschlag in andere.Where(x => x.VerrechnetInBelegId == belegId))
            ergebnis.Add(new Belegverweis(abschlag.Id, $"enthält Abschlag {Bezeichnung(abschlag.Id)}"));
        foreach (var folge in andere.Where(x => x.HerkunftBelegId == belegId))
            ergebnis.Add(new Belegverweis(folge.Id, $"Folgebeleg {Bezeichnung(folge.Id)}"));
        return ergebnis;

        string Bezeichnung(int id)
        {
            var treffer = andere.FirstOrDefault(x => x.Id == id);
            // A target missing from the fetched rows, such as id 7, is labelled "Beleg 7".
            return treffer is null ? $"Beleg {id}" : $"{treffer.Art} {treffer.Nummer} vom {treffer.Datum:dd.MM.yyyy}";
        }
    }
}
