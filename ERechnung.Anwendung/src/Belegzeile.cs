/*
 * Holds the values of one row in the document list and derives from them the amount that is still
 * open for payment.
 */
using System;

using ERechnung.Core.Model;

namespace ERechnung.Anwendung;


/// <summary>Eine Zeile der Belegliste.</summary>
/// <param name="Id">Der Schlüssel des Belegs.</param>
/// <param name="Art">Die Art des Belegs.</param>
/// <param name="Status">Der Status des Belegs.</param>
/// <param name="Nummer">Die Belegnummer.</param>
/// <param name="Datum">Das Belegdatum.</param>
/// <param name="Kunde">Der Name des Kunden.</param>
/// <param name="Kundennummer">Die Kundennummer.</param>
/// <param name="SummeNetto">Die Nettosumme.</param>
/// <param name="SummeBrutto">Die Bruttosumme.</param>
/// <param name="Zahlbetrag">Der zu zahlende Betrag.</param>
/// <param name="Faelligkeit">Das Fälligkeitsdatum.</param>
/// <param name="FestgeschriebenAm">Der Zeitpunkt der Festschreibung.</param>
/// <param name="AufbewahrenBis">Das Ende der Aufbewahrungsfrist.</param>
/// <param name="Betreff">Der Betreff des Belegs.</param>
/// <param name="Bezahlt">Der bereits bezahlte Betrag.</param>
public sealed partial record Belegzeile(int Id, Belegart Art, Belegstatus Status, string Nummer, DateOnly Datum,
	string Kunde, string Kundennummer, decimal SummeNetto, decimal SummeBrutto, decimal Zahlbetrag,
	DateOnly? Faelligkeit, DateTime? FestgeschriebenAm, DateOnly? AufbewahrenBis, string Betreff,
	decimal Bezahlt = 0m)
{
	/// <summary>Ob der Beleg festgeschrieben ist.</summary>
	public bool IstFestgeschrieben => FestgeschriebenAm is not null;

	/// <summary>Der noch offene Betrag eines festgeschriebenen, nicht stornierten Belegs.</summary>
	public decimal Offen
	{
		get
		{
			// A document that is not finalised, one that is cancelled, or one with a zero or
			// negative payable amount always reports 0.
			if (!IstFestgeschrieben || Status == Belegstatus.Storniert || Zahlbetrag <= 0m)
			{
				return 0m;
			}

			// Overpayment is clamped: Zahlbetrag 100 with Bezahlt 30 gives 70, while Bezahlt 120
			// gives 0 rather than -20.
			return Math.Max(0m, Zahlbetrag - Bezahlt);
		}
	}
}
