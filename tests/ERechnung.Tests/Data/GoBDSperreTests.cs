/*
 * Tests the lock on finalised documents. Once a Beleg is Festgeschrieben, SaveChangesAsync rejects
 * changes to it, its positions, payments and send logs, and to the audit log, by throwing
 * GoBDVerletzungException. Status, dunning level and the storno flag of a payment remain
 * changeable.
 */
using ERechnung.Core.Model;
using ERechnung.Data;
using Microsoft.EntityFrameworkCore;

namespace ERechnung.Tests.Data;

public class GoBDSperreTests : Datenordner
{
    /// <summary>
    /// Creates a fresh workspace and saves one finalised invoice with a position, a payment, a send
    /// log and a log entry in a single save. It returns the id so that each test can reload the
    /// invoice in a new context.
    /// </summary>
    private async Task<int> FestgeschriebenerBelegAsync()
    {
        await Datenbank.InitialisierenAsync(Pfad);
        await using var db = new ERechnungDbContext(Datenbank.Optionen(Pfad));
        var beleg = new Beleg
        {
            Art = Belegart.Rechnung, Nummer = "RE-2026-0001", Datum = new DateOnly(2026, 1, 2),
            Status = Belegstatus.Festgeschrieben, FestgeschriebenAm = new DateTime(2026, 1, 2, 10, 0, 0),
            Positionen = { new Belegposition { Bezeichnung = "Beratung", EinzelpreisNetto = 100 } },
            Zahlungen = { new Zahlung { Datum = new DateOnly(2026, 1, 20), Betrag = 119 } },
            Versandprotokolle = { new Versandprotokoll { An = "kunde@example.org", Erfolgreich = true } },
        };
        db.Belege.Add(beleg);
        db.Protokoll.Add(new Protokolleintrag { Entitaet = "Beleg", Aktion = Protokollaktion.Festgeschrieben });
        await db.SaveChangesAsync();
        return beleg.Id;
    }

    [Theory]
    [InlineData("Beleg ändern")]
    [InlineData("Beleg löschen")]
    [InlineData("Protokoll ändern")]
    [InlineData("Versandprotokoll löschen")]
    [InlineData("Zahlung ändern")]
    [InlineData("Position hinzufügen")]
    [InlineData("Position in einen offenen Beleg verschieben")]
    public async Task Festgeschriebener_Beleg_und_seine_Protokolle_sind_gesperrt(string vorgang)
    {
        int id = await FestgeschriebenerBelegAsync();
        // A separate context loads the entities from the file, so change tracking sees only the
        // test's own modification.
        await using var db = new ERechnungDbContext(Datenbank.Optionen(Pfad));
        var beleg = await db.Belege.Include(b => b.Positionen).Include(b => b.Zahlungen).SingleAsync(b => b.Id == id);
        var eintrag = await db.Protokoll.SingleAsync();
        switch (vorgang)
        {
            case "Beleg ändern": beleg.EmpfaengerFirma = "Andere GmbH"; break;
            case "Beleg löschen": db.Belege.Remove(beleg); break;
            case "Protokoll ändern": eintrag.Details = "nachträglich"; break;
            case "Versandprotokoll löschen": db.Versandprotokolle.Remove(await db.Versandprotokolle.SingleAsync()); break;
            case "Zahlung ändern": beleg.Zahlungen[0].Betrag = 1; break;
            case "Position hinzufügen": beleg.Positionen.Add(new Belegposition { Bezeichnung = "Nachtrag" }); break;
            // The open document is saved first so that it has an id. Moving the position out of
            // the finalised document is still rejected.
            case "Position in einen offenen Beleg verschieben":
                var offen = new Beleg { Art = Belegart.Rechnung, Datum = new DateOnly(2026, 1, 3) };
                db.Belege.Add(offen);
                await db.SaveChangesAsync();
                beleg.Positionen[0].BelegId = offen.Id;
                break;
        }

        // The exception is expected from the save, not from the modification itself.
        await Assert.ThrowsAsync<GoBDVerletzungException>(() => db.SaveChangesAsync());
    }

    [Fact]
    public async Task Status_Mahnung_und_Zahlungsstorno_bleiben_nach_der_Festschreibung_zulaessig()
    {
        int id = await FestgeschriebenerBelegAsync();
        await using var db = new ERechnungDbContext(Datenbank.Optionen(Pfad));
        var beleg = await db.Belege.Include(b => b.Zahlungen).SingleAsync(b => b.Id == id);
        beleg.Status = Belegstatus.Bezahlt;
        beleg.Mahnstufe = 1;
        beleg.Zahlungen[0].Storniert = true;

        // The save succeeds, so these fields stay outside the lock.
        await db.SaveChangesAsync();

        // After the permitted changes are saved, the document's Version reads 1.
        Assert.Equal(1, beleg.Version);
    }
}
