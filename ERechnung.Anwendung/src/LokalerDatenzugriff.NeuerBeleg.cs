/*
 * Builds a new, unsaved Beleg filled with defaults after checking the edit right. One short-lived
 * context reads the company record, the customer, active bank accounts, active payment terms and
 * standard text blocks, all without tracking. For invoices other than credit notes, the customer's
 * latest non-cancelled proposal invoice supplies the next service period. The Beleg is returned
 * without being added to the context.
 */
using ERechnung.Core.Belege;
using ERechnung.Core.Model;
using ERechnung.Core.Sicherheit;
using ERechnung.Core.Texte;
using ERechnung.Data;
using Microsoft.EntityFrameworkCore;

namespace ERechnung.Anwendung;

/// <summary>
/// Die Datenzugriffsschnittstelle, die jede Oberfläche nutzt. Geprüft wird je Aufruf, nicht pro
/// Sitzung: Rechte können sich im Lauf des Arbeitstags ändern.
/// </summary>
public sealed partial class LokalerDatenzugriff : IDatenzugriff
{
    public async Task<Beleg> NeuerBelegAsync(
        Belegart art,
        int? kundeId,
        CancellationToken ct)
    {
        // The right is checked before any database access, so a refused call touches no data.
        Pruefe(Recht.BelegeBearbeiten);

        await using ERechnungDbContext db = await _factory.CreateDbContextAsync(ct);
        // Only the first company row is used; without one, every draft fails here.
        Firma firma = await db.Firmen.AsNoTracking().FirstOrDefaultAsync(ct)
            ?? throw new InvalidOperationException("Bitte zuerst die Firmendaten erfassen.");

        Beleg beleg = new()
        {
            Art = art,
            Datum = Heute,
            IstMuster = await MusterFuerAsync(kundeId, ct)
        };

        // SingleAsync throws if the given id matches no customer, so a stale id aborts instead of
        // yielding a draft without customer data.
        Kunde? kunde = kundeId is null
            ? null
            : await db.Kunden.AsNoTracking()
                .Include(k => k.Ansprechpartner)
                .Include(k => k.Anschriften)
                .SingleAsync(k => k.Id == kundeId, ct);

        if (kunde is not null)
        {
            Belegvorlage.KundeUebernehmen(beleg, kunde);

            // Bei wiederkehrenden Rechnungen schlägt die letzte Rechnung mit Vorschlagszeitraum den
            // Folgezeitraum vor.
            if (beleg.IstRechnungsbeleg && art != Belegart.Gutschrift)
            {
                // Sorting by period end and then by Id picks the latest period, with the highest
                // Id winning ties.
                Beleg? letzter = await db.Belege.AsNoTracking()
                    .Where(x => x.KundeId == kundeId
                        && x.Art == Belegart.Rechnung
                        && x.Status != Belegstatus.Storniert
                        && (x.Leistungsangabe == Leistungsangabe.Monat
                            || x.Leistungsangabe == Leistungsangabe.Kalenderwoche))
                    .OrderByDescending(x => x.LeistungsdatumBis)
                    .ThenByDescending(x => x.Id)
                    .FirstOrDefaultAsync(ct);
                // The pattern binds the nullable follow-up period; when none can be derived, the
                // period fields keep whatever the customer takeover set.
                if (letzter is not null
                    && Leistungszeitraum.Folgezeitraum(letzter) is var folge and not null)
                {
                    beleg.Leistungsangabe = folge.Value.Art;
                    beleg.LeistungsdatumVon = folge.Value.Von;
                    beleg.LeistungsdatumBis = folge.Value.Bis;
                }
            }
        }

        List<Bankkonto> konten = await db.Bankkonten.AsNoTracking().Where(k => k.Aktiv).ToListAsync(ct);
        // The customer's own account counts only if it is active; otherwise the active standard
        // account is used, and null is passed on if neither exists.
        Bankkonto? konto = konten.FirstOrDefault(k => k.Id == kunde?.BankkontoId)
            ?? konten.FirstOrDefault(k => k.Standard);
        Belegvorlage.ZahlungskontoUebernehmen(beleg, konto);

        // Zahlungsbedingung und Zahlungsziel; ein Stornobeleg trägt keinen eigenen Zahlungstext.
        if (art != Belegart.Rechnungskorrektur)
        {
            List<Zahlungsbedingung> vorlagen = await db.Zahlungsbedingungen.AsNoTracking().Where(z => z.Aktiv).ToListAsync(ct);
            Zahlungsbedingung? bedingung = vorlagen.FirstOrDefault(x => x.Id == kunde?.ZahlungsbedingungId)
                ?? vorlagen.FirstOrDefault(x => x.Standard);
            if (bedingung is not null)
            {
                Zahlungstexte.UebernehmeIn(bedingung, beleg);
                // Ein am Kunden hinterlegtes Zahlungsziel ohne eigene Zahlungsbedingung geht der Vorlage vor.
                if (kunde is not null && kunde.ZahlungsbedingungId is null && kunde.ZahlungszielTage is int tage && tage != bedingung.ZielTage)
                {
                    beleg.ZahlungszielTage = tage;
                    // The text is rebuilt so that it names the changed day count instead of the
                    // template's.
                    beleg.Zahlungstext = Zahlungstexte.Standardvorlage(beleg);
                }
            }
            else
            {
                // Without any active condition, the customer's days win, then the company default.
                beleg.ZahlungszielTage = kunde?.ZahlungszielTage ?? firma.StandardZahlungszielTage;
            }
        }

        // Kopf- und Fußtext aus den Standard-Textbausteinen.
        List<Textbaustein> bausteine = await db.Textbausteine.AsNoTracking()
            .Where(t => t.Aktiv && t.Standard).ToListAsync(ct);
        beleg.Kopftext = Baustein(Textbausteinart.Kopftext);
        beleg.Fusstext = Baustein(Textbausteinart.Fusstext);

        // Ein Angebot gilt 30 Tage.
        if (art == Belegart.Angebot)
        {
            beleg.GueltigBis = Heute.AddDays(30);
        }

        return beleg;

        // The standard block for this document type wins over one for all types; none gives null.
        string? Baustein(Textbausteinart bausteinart) =>
            bausteine.Where(t => t.Art == bausteinart && (t.Belegart == art || t.Belegart == null)).OrderBy(t => t.Belegart == null).FirstOrDefault()?.Text;
    }
}
