/*
 * Creates a numbered Abschlagsrechnung for a project and lists filtered documents as display rows.
 * Creation checks the right and licence, reads a project snapshot and the count of its
 * non-discarded Abschlagsrechnungen, derives the net amount, then builds a document with at most
 * one lump-sum line and saves it. The listing filters in the database, fetches only the displayed
 * columns, and flags each row against a separately computed set of document ids.
 */
using System.Linq.Expressions;
using ERechnung.Core.Belege;
using ERechnung.Core.Berechnung;
using ERechnung.Core.Model;
using ERechnung.Core.Sicherheit;
using ERechnung.Data;
using Microsoft.EntityFrameworkCore;

namespace ERechnung.Anwendung;

public sealed partial class LokalerDatenzugriff : IDatenzugriff
{
    public async Task<Beleg> AbschlagsrechnungErstellenAsync(
        Abschlagauftrag auftrag,
        CancellationToken ct = default)
    {
        Pruefe(Recht.BelegBearbeiten);

        var (immerPruefen, muster) = await ProjektMusterAsync(auftrag.ProjektId, ct);
        await LizenzPruefenAsync(immerPruefen, muster, null, ct);

        Projekt projekt;
        int nummer;
        // The context only lives for this read, so the project is an untracked snapshot and saving
        // goes through BelegSpeichernAsync.
        await using (var daten = await _factory.CreateDbContextAsync(ct))
        {
            projekt = await daten.Projekte.AsNoTracking()
                .SingleAsync(p => p.Id == auftrag.ProjektId, ct);
            if (projekt.Schlussgerechnet)
                throw new InvalidOperationException(
                    $"Der Auftrag {projekt.Nummer} ist bereits schlussgerechnet.");

            // Discarded ones are not counted: two earlier Abschlagsrechnungen, one of them
            // Verworfen, give count 1 and number 2.
            nummer = await daten.Belege.CountAsync(
                b => b.ProjektId == projekt.Id
                  && b.Art == Belegart.Abschlagsrechnung
                  && b.Status != Belegstatus.Verworfen,
                ct) + 1;
        }

        decimal? betrag = auftrag.BetragNetto;
        string? erlaeuterung = null;
        // A percentage replaces any BetragNetto. Zero is rejected, 100 is allowed.
        if (auftrag.Prozent is { } prozent)
        {
            var summe = projekt.AuftragssummeNetto;
            if (summe is null or <= 0m)
                throw new EingabeFehlerException(
                    "Für einen prozentualen Abschlag muss im Auftrag eine Auftragssumme hinterlegt sein.");
            if (prozent <= 0m || prozent > 100m)
                throw new EingabeFehlerException(
                    "Der Prozentsatz muss zwischen 0 und 100 liegen.");
            // Example: order sum 10,000 at 12.5 % gives 1,250 before Belegrechner.Runden.
            betrag = Belegrechner.Runden(summe.Value * prozent / 100m);
            // The leading space lets this be appended directly after "n. Abschlag" in the line
            // text. The De culture prints 12.5 as "12,5".
            erlaeuterung = $" ({prozent.ToString("0.##", De)} % der Auftragssumme von {Euro(summe.Value)} netto)";
        }
        // A null amount passes this check and yields a document with no positions.
        if (betrag is { } netto && netto <= 0m)
            throw new EingabeFehlerException(
                "Der Abschlagsbetrag muss größer als 0 sein.");

        var beleg = await NeuerBelegAsync(Belegart.Abschlagsrechnung, projekt.KundeId, ct);
        beleg.ProjektId = projekt.Id;
        beleg.AbschlagNummer = nummer;
        beleg.Betreff = projekt.Bezeichnung;
        beleg.Auftragsnummer = projekt.Nummer;
        // Keeps the cost centre set by NeuerBelegAsync when the project has none.
        beleg.Kostenstelle = projekt.Kostenstelle ?? beleg.Kostenstelle;
        beleg.Kopftext = $"{nummer}. Abschlagsrechnung zum Auftrag {projekt.Nummer} „{projekt.Bezeichnung}“.\n"
            + "Die Leistung ist noch nicht vollständig erbracht; diese Abschlagsrechnung wird mit der Schlussrechnung verrechnet.";

        if (betrag is { } abschlag)
        {
            // Ohne im Auftrag gewählten Steuersatz greift der Standardsteuersatz.
            var saetze = await ListeAsync<Steuersatz>(ct);
            var vorschlag = await FirmaAsync(ct);
            // The standard rate is looked up for the document date set by NeuerBelegAsync.
            var steuersatz = saetze.FirstOrDefault(s => s.Id == auftrag.SteuersatzId)
                ?? Belegvorlage.StandardSteuersatz(saetze, vorschlag, beleg.Datum)
                ?? throw new InvalidOperationException("Es ist kein Steuersatz vorhanden.");

            var position = new Belegposition
            {
                Bezeichnung = $"{nummer}. Abschlag{erlaeuterung}",
                Menge = 1m,
                Einheit = "LS",
                EinzelpreisNetto = abschlag,
            };
            // The chosen rate is applied together with the company's Kontenrahmen.
            position.UebernehmeSteuersatz(steuersatz, vorschlag.Kontenrahmen);
            beleg.Positionen.Add(position);
        }

        return await BelegSpeichernAsync(beleg, ct);
    }

    public async Task<List<Belegzeile>> BelegePruefenAsync(
        Belegfilter filter,
        CancellationToken ct = default)
    {
        Pruefe(Recht.BelegXml);
        await using var daten = await _factory.CreateDbContextAsync(ct);
        var firma = await FirmaAsync(ct);
        var heute = Haertung.GeschaeftstagJetzt(firma.Zeitzone);
        // The filter's notion of today is the business day in the company's time zone.
        var ladeNur = BelegfilterSql.Filtern(daten.Belege.AsNoTracking(), filter, heute);
        // Uses the same filter so the flag below matches the loaded rows.
        var kuendbar = await AbrechenbareBelege(daten, filter, ct);
        var belege = await ladeNur.Select(b => new
        {
            b.Id,
            b.Art,
            b.Status,
            b.Nummer,
            b.Datum,
            Kunde = daten.Kunden
                .Where(k => k.Id == b.KundeId)
                .Select(k => k.Name)
                .FirstOrDefault(),
            b.Projekt,
            b.Auftragsnummer,
            b.Netto,
            b.Steuer,
            b.Brutto,
            b.Leistungsdatum,
            b.Erstellt,
            b.ArtPraesentation,
        }).ToListAsync(ct);

        // After loading, the flag is a membership test on the id set. Every row gets the same
        // status text, the enum name of Pruefung.
        return belege.Select(b => new Belegzeile(
            b.Id, b.Art, b.Status, b.Nummer, b.Datum, b.Kunde, b.Projekt,
            b.Auftragsnummer, b.Netto, b.Steuer, b.Brutto, b.Leistungsdatum, b.Erstellt,
            kuendbar.Contains(b.Id),
            Belegstatus.Pruefung.ToString("g"),
            b.ArtPraesentation)).ToList();
    }
}
