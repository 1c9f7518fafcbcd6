/*
 * Supplies shared fixtures: the issuing firm, a two-rate invoice computed and finalised at a fixed
 * time, and its export bookings. Every call builds new objects, so tests may change them freely.
 */
using ERechnung.Core.Berechnung;
using ERechnung.Core.Export;
using ERechnung.Core.Model;

namespace ERechnung.Tests.Export;

/// <summary>Eine kleine Rechnung mit zwei Steuersätzen (19 % und 7 %) und die Firma, die sie ausstellt.</summary>
internal static class Testbeleg
{
    /// <summary>
    /// One fixed time serves as finalisation time and export creation time, keeping the generated
    /// files comparable across runs.
    /// </summary>
    public static readonly DateTime Zeitpunkt = new(2026, 3, 2, 10, 0, 0);

    public static Firma Firma() => new()
    {
        Name = "Muster Handwerk GmbH", Strasse = "Hauptstraße 1", Plz = "10115", Ort = "Berlin",
        Telefon = "030 123456", Email = "rechnung@muster-handwerk.de",
        UStIdNr = "DE123456789", Steuernummer = "27/123/45678",
        Bankname = "Testbank", Iban = "DE02120300000000202051", Bic = "BYLADEM1001",
        DatevBeraternummer = 1001, DatevMandantennummer = 1,
    };

    /// <summary>Netto 700,00 (500,00 zu 19 %, 200,00 zu 7 %), Steuer 109,00, brutto 809,00.</summary>
    public static Beleg Rechnung(string nummer = "RE-2026-0001", DateOnly? datum = null, long debitor = 10001)
    {
        // nummer, datum and debitor let tests make distinct invoices. The customer number follows
        // the debtor, for example K-10001.
        var b = new Beleg
        {
            Art = Belegart.Rechnung, Nummer = nummer, Datum = datum ?? new DateOnly(2026, 3, 2),
            KundeKundennummer = "K-" + debitor, KundeDebitorennummer = debitor,
            EmpfaengerFirma = "Beispiel AG", EmpfaengerName = "Erika Mustermann", EmpfaengerStrasse = "Ringweg 5",
            EmpfaengerPlz = "80331", EmpfaengerOrt = "München", EmpfaengerEmail = "einkauf@beispiel.de",
            ZahlungszielTage = 14,
            Positionen =
            [
                new() { Reihenfolge = 1, Bezeichnung = "Montage", Menge = 10, Einheit = "HUR", EinzelpreisNetto = 50m,
                    SteuerProzent = 19m, SteuerKategorie = Steuerkategorie.S },
                new() { Reihenfolge = 2, Bezeichnung = "Fachbuch", Menge = 2, EinzelpreisNetto = 100m,
                    SteuerProzent = 7m, SteuerKategorie = Steuerkategorie.S },
            ],
        };
        // Must run after Positionen is filled, so the totals stored on the document come from
        // these two lines.
        Belegrechner.BerechneUndUebernehme(b, 0m);
        // Every fixture invoice is marked finalised at Zeitpunkt.
        b.FestgeschriebenAm = Zeitpunkt;
        return b;
    }

    /// <summary>Die Buchungszeilen eines Belegs, wie der Export sie ermittelt.</summary>
    public static Exportbeleg Export(Beleg b) => Buchungsermittlung.Ermitteln(b, Firma(), new Exporteinstellungen());
}
