/*
 * Builds an unsaved draft document of the given kind, prefilled from the company record, an
 * optional customer, active bank accounts, payment terms and standard text blocks. All of these
 * are read without tracking from one short-lived database context. Company data must exist, and
 * the draft is returned without being stored.
 */
using ERechnung.Core.Belege;
using ERechnung.Core.Model;
using ERechnung.Core.Rechnungsnummer;
using ERechnung.Core.Sicherheit;
using ERechnung.Core.Texte;
using ERechnung.Core.Waehrung;
using ERechnung.Data;
using Microsoft.EntityFrameworkCore;

namespace ERechnung.Anwendung;

public sealed partial class LokalerDatenzugriff : IDatenzugriff
{
	public async Task<Beleg> FolgebelegEntwerfenAsync(Belegart art, int? kundeId, CancellationToken ct = default)
	{
		Pruefe(Recht.Bearbeiten);

		await using var db = await _factory.CreateDbContextAsync(ct);
		// Without a company record no draft can be built, so the call ends with an
		// InvalidOperationException.
		var firma = await db.Firmen.AsNoTracking().FirstOrDefaultAsync(ct)
			?? throw new InvalidOperationException("Bitte zuerst die Firmendaten erfassen.");

		var beleg = new Beleg
		{
			Art = art,
			Datum = Heute,
			IstMuster = await MusterFuerAsync(kundeId, ct),
		};

		Kunde? kunde = null;
		if (kundeId is int id)
		{
			// SingleAsync fails for an unknown customer id instead of yielding a draft without a
			// customer.
			kunde = await db.Kunden.AsNoTracking()
				.Include(k => k.Ansprechpartner).Include(k => k.Anschriften)
				.SingleAsync(k => k.Id == id, ct);
			Belegvorlage.KundeUebernehmen(beleg, kunde);

			// Bei Rechnungsbelegen an den Leistungszeitraum der letzten
			// Rechnung des Kunden anschließen.
			if (beleg.IstRechnungsbeleg && art != Belegart.Teilrechnung)
			{
				// The latest non-cancelled invoice with a service or project period is taken, with
				// the highest id breaking ties on equal end dates.
				var vorlage = await db.Belege.AsNoTracking()
					.Where(x => x.KundeId == id
						&& x.Art == Belegart.Rechnung
						&& x.Status != Belegstatus.Storniert
						&& (x.Leistungsangabe == Leistungsangabe.Leistungszeitraum
							|| x.Leistungsangabe == Leistungsangabe.Projektzeitraum))
					.OrderByDescending(x => x.LeistungsdatumBis)
					.ThenByDescending(x => x.Id)
					.FirstOrDefaultAsync(ct);
				// When Folgezeitraum yields null, the period fields keep the values set so far.
				if (vorlage is not null && Leistungszeitraum.Folgezeitraum(vorlage) is var folge && folge is { } z)
				{
					beleg.Leistungsangabe = z.Item1;
					beleg.LeistungsdatumVon = z.Item2;
					beleg.LeistungsdatumBis = z.Item3;
				}
			}
		}

		var banken = await db.Bankkonten.AsNoTracking().Where(k => k.Aktiv).ToListAsync(ct);
		// The customer's own account wins if it is active, else the account flagged Standard; with
		// neither, null is passed.
		Belegvorlage.ZahlungskontoUebernehmen(
			beleg,
			banken.FirstOrDefault(k => k.Id == kunde?.BankkontoId) ?? banken.FirstOrDefault(k => k.Standard));

		// Credit notes receive no payment terms or payment target.
		if (art != Belegart.Gutschrift)
		{
			var bedingungen = await db.Zahlungsbedingungen.AsNoTracking().Where(z => z.Aktiv).ToListAsync(ct);
			var bedingung = bedingungen.FirstOrDefault(x => x.Id == kunde?.ZahlungsbedingungId)
				?? bedingungen.FirstOrDefault(x => x.Standard);

			if (bedingung is not null)
			{
				Zahlungstexte.UebernehmeIn(bedingung, beleg);
				// Ein am Kunden hinterlegtes Zahlungsziel ohne eigene Zahlungsbedingung hat Vorrang.
				if (kunde?.ZahlungsbedingungId is null && kunde?.ZahlungszielTage is int z
					&& z != bedingung.ZielTage)
				{
					// Example: default terms of 14 days and a customer with 30 days but no own
					// terms give 30 days, and the text is rebuilt so it states 30.
					beleg.ZahlungszielTage = z;
					beleg.Zahlungstext = Zahlungstexte.Standardvorlage(beleg);
				}
			}
			else
				beleg.ZahlungszielTage = kunde?.ZahlungszielTage ?? firma.StandardZahlungszielTage;
		}

		var bausteine = await db.Textbausteine.AsNoTracking().Where(t => t.Aktiv && t.Standard).ToListAsync(ct);

		string? Text(Textbausteinart bausteinart) => Belegvorlage.WaehlenText(bausteine, art, bausteinart);

		beleg.Kopftext = Text(Textbausteinart.Kopftext);
		beleg.Fusstext = Text(Textbausteinart.Fusstext);

		// Standard-Geltungsdauer des Angebots: 30 Tage ab heute.
		if (art == Belegart.Angebot)
			beleg.GueltigBis = Heute.AddDays(30);

		return beleg;
	}
}
