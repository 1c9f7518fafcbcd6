/*
 * Checks invoices for completeness in two stages and collects the results in a list instead of
 * stopping at the first problem. PruefeVorErzeugung works on the document, the company data and
 * the export options before any XML exists. PruefeXml reloads a finished XML through the ZUGFeRD
 * library and recomputes its totals. Errors and notes differ only by their Schwere, and messages
 * appear in the order the checks run; an empty list means nothing was found.
 */
using System.Linq;
using ERechnung.Core.Berechnung;
using ERechnung.Core.Model;
using s2industries.ZUGFeRD;

namespace ERechnung.Export.ERechnung;

/// <summary>Prüft, ob ein Beleg als E-Rechnung im Sinne des § 14 UStG taugt – bevor eine XML
/// erzeugt wird und erst recht bevor sie in den Ausgangsordner gelegt wird.</summary>
/// <remarks>An dieser Stelle wird bewusst nur auf Vollständigkeit geprüft, nicht auf
/// Schema-Konformität. Letztere prüft ein <see cref="IExternerValidator"/>.</remarks>
public static class ERechnungPruefer
{
    /// <summary>Alle Fehler und Hinweise zu einem Beleg, in der Reihenfolge der Pflichtangaben
    /// des § 14 Abs. 4 UStG.</summary>
    public static IReadOnlyList<Pruefmeldung> PruefeVorErzeugung(Beleg b, Firma f, ERechnungOptionen o)
    {
        // Collects every message for this document; errors go through the local Fehler, while
        // notes are added directly with Schwere.Hinweis.
        var m = new List<Pruefmeldung>();
        void Fehler(string t) => m.Add(new Pruefmeldung(Schwere.Fehler, t));

        // A document that is not an invoice still runs through all later checks, so the result can
        // hold more than this one error.
        if (!b.IstRechnungsbeleg)
            Fehler($"{b.Art} ist keine Rechnung – es wird keine E-Rechnung erzeugt.");

        if (string.IsNullOrWhiteSpace(b.Nummer))
            Fehler("Rechnungsnummer fehlt (BT-1, § 14 Abs. 4 Nr. 4 UStG).");

        // Each text the company returns for its own missing mandatory details becomes a separate
        // error.
        foreach (string mh in f.PruefePflichtangaben())
            Fehler(mh);

        // Either a company name or a person name is enough.
        if (string.IsNullOrWhiteSpace(b.EmpfaengerFirma) &&
            string.IsNullOrWhiteSpace(b.EmpfaengerName))
            Fehler("Name des Leistungsempfängers fehlt (BT-44, § 14 Abs. 4 Nr. 1 UStG).");

        if (string.IsNullOrWhiteSpace(b.EmpfaengerStrasse)
         || string.IsNullOrWhiteSpace(b.EmpfaengerPlz)
         || string.IsNullOrWhiteSpace(b.EmpfaengerOrt))
            Fehler("Vollständige Anschrift des Leistungsempfängers fehlt (BG-8, § 14 Abs. 4 Nr. 1 UStG).");

        // Only the length is checked, so "DE" passes and "Deutschland" fails, but any other two
        // characters also pass.
        if (string.IsNullOrWhiteSpace(b.EmpfaengerLand) || b.EmpfaengerLand.Length != 2)
            Fehler("Land des Leistungsempfängers fehlt (BT-55).");

        // Only positions of type Leistung count here and in the loop below, so other position
        // types are neither required nor checked for name or quantity.
        if (!b.Positionen.Any(p => p.Art == Positionsart.Leistung))
            Fehler("Mindestens eine Rechnungsposition ist erforderlich (BR-16).");

        foreach (Belegposition p in b.Positionen.Where(p => p.Art == Positionsart.Leistung))
        {
            if (string.IsNullOrWhiteSpace(p.Bezeichnung))
                Fehler($"Position {p.Reihenfolge}: Bezeichnung fehlt (BT-153, § 14 Abs. 4 Nr. 5 UStG).");
            // Only exactly zero is rejected; negative quantities pass.
            if (p.Menge == 0m)
                Fehler($"Position {p.Reihenfolge}: Menge 0 ist unzulässig.");
        }

        // Korrekturen / Schluss mit Bezug / Auftrag
        if (b.Art == Belegart.Rechnungskorrektur && o.Verweise.Count == 0)
            Fehler("Rechnungskorrektur ohne Bezug auf die Originalrechnung (BG-3).");

        if (b.Art is Belegart.Schlussrechnung or Belegart.Teilschlussrechnung)
        {
            // Adds up the gross amounts of the referenced down-payment invoices; other kinds of
            // reference are ignored.
            decimal abgezogen = o.Verweise
                .Where(v => v.Art == Belegart.Abschlagsrechnung)
                .Sum(v => v.Brutto);

            // Allows half a cent of difference: references of 1000.00 and 500.00 give 1500.00, so
            // a Vorauszahlung of 1500.004 passes and one of 1499.99 is an error.
            if (Math.Abs(abgezogen - b.Vorauszahlung) > 0.005m)
                Fehler($"Der Abzug der Abschlagsrechnungen ({abgezogen:N2} €) stimmt nicht mit der " +
                       $"Vorauszahlung des Belegs ({b.Vorauszahlung:N2} €) überein.");

            // With no referenced down payments and a Vorauszahlung of 0 only this note appears;
            // with a non-zero Vorauszahlung the error above is added as well.
            if (abgezogen == 0m)
                m.Add(new Pruefmeldung(Schwere.Hinweis,
                    "Schlussrechnung ohne abgezogene Abschlagsrechnungen."));
        }

        if (b.Art == Belegart.Abschlagsrechnung && b.ProjektId is null)
            m.Add(new Pruefmeldung(Schwere.Hinweis,
                "Abschlagsrechnung ohne Auftrag – sie kann später keiner Schlussrechnung zugeordnet werden."));

        // Tax findings are appended after the structural checks with whatever severity they carry.
        m.AddRange(Steuerpruefung.PruefeBeleg(b, f));

        // Profilspezifisches
        if (o.Format == ERechnungsformat.XRechnungCii)
        {
            // A missing Leitweg-ID alone is only a note; the check below turns it into an error
            // when the buyer's email is also missing.
            if (string.IsNullOrWhiteSpace(b.EmpfaengerLeitwegId))
                m.Add(new Pruefmeldung(Schwere.Hinweis,
                    "XRechnung ohne Leitweg-ID: Als Käuferreferenz (BT-10, BR-DE-15) wird die " +
                    "Bestell- bzw. Kundennummer verwendet."));
            if (string.IsNullOrWhiteSpace(f.Telefon))
                Fehler("XRechnung: Telefonnummer des Verkäufers fehlt (BR-DE-6).");
            if (string.IsNullOrWhiteSpace(f.Email))
                Fehler("XRechnung: E-Mail-Adresse des Verkäufers fehlt (BR-DE-7, BT-34).");
            if (string.IsNullOrWhiteSpace(b.EmpfaengerLeitwegId) &&
                string.IsNullOrWhiteSpace(b.EmpfaengerEmail))
                Fehler("XRechnung: Elektronische Adresse des Käufers fehlt (BT-49) – Leitweg-ID oder E-Mail angeben.");
            if (string.IsNullOrWhiteSpace(f.Iban))
                Fehler("XRechnung: Zahlungsanweisungen fehlen (BR-DE-1) – IBAN der Firma hinterlegen.");
        }

        return m;
    }

    /// <summary>Prüft bereits erzeugte XML-Dokumente auf die auffälligsten
    /// Konsistenzpflichten.</summary>
    public static IReadOnlyList<Pruefmeldung> PruefeXml(byte[] xml)
    {
        var m = new List<Pruefmeldung>();
        void Fehler(string w) => m.Add(new Pruefmeldung(Schwere.Fehler, w));

        InvoiceDescriptor inv;
        try
        {
            using var ms = new MemoryStream(xml);
            // Any exception while loading produces one error and an immediate return, so the
            // checks below never see a document that was only partly read.
            inv = InvoiceDescriptor.Load(ms);
        }
        catch (Exception ex)
        {
            Fehler("XML kann nicht gelesen werden: " + ex.Message);
            return m;
        }

        // These two profiles are rejected, but all other checks still run, so the list can hold
        // further errors.
        if (inv.Profile is Profile.Minimum or Profile.BasicWL)
            Fehler("Profil MINIMUM/BASIC WL ist keine E-Rechnung im Sinne des § 14 UStG.");

        if (string.IsNullOrWhiteSpace(inv.InvoiceNo))
            Fehler("BT-1 Rechnungsnummer fehlt.");
        if (inv.InvoiceDate is null)
            Fehler("BT-2 Rechnungsdatum fehlt.");
        if (inv.Seller is null || string.IsNullOrWhiteSpace(inv.Seller.Name))
            Fehler("BT-27 Verkäufername fehlt (BR-6).");
        if (inv.Buyer is null || string.IsNullOrWhiteSpace(inv.Buyer.Name))
            Fehler("BT-44 Käufername fehlt (BR-7).");
        if (inv.SellerTaxRegistration.Count == 0)
            Fehler("Steuernummer/USt-IdNr. des Verkäufers fehlt (BR-CO-26).");
        if (inv.TradeLineItems.Count == 0)
            Fehler("Keine Rechnungsposition (BR-16).");

        // Missing amounts count as zero on both sides, so a document without any totals passes the
        // sum checks.
        decimal summe = inv.TradeLineItems.Sum(i => i.LineTotalAmount ?? 0m);
        // The comparison is exact, with no tolerance: line totals of 100.00 and 19.99 require
        // BT-106 to be exactly 119.99.
        if (summe != (inv.LineTotalAmount ?? 0m))
            Fehler($"BR-CO-10: Summe der Positionen {summe} ≠ BT-106 {inv.LineTotalAmount}.");

        if ((inv.TaxBasisAmount ?? 0m) !=
            (inv.LineTotalAmount ?? 0m) - (inv.AllowanceTotalAmount ?? 0m) +
            (inv.ChargeTotalAmount ?? 0m))
            Fehler("BR-CO-13: BT-109 ≠ BT-106 − BT-107 + BT-108.");

        decimal steuer = inv.Taxes.Sum(t => t.TaxAmount);
        if (steuer != (inv.TaxTotalAmount ?? 0m))
            Fehler($"BR-CO-14: Summe der Steuerbeträge {steuer} ≠ BT-110 {inv.TaxTotalAmount}.");

        if ((inv.GrandTotalAmount ?? 0m) != (inv.TaxBasisAmount ?? 0m) + (inv.TaxTotalAmount ?? 0m))
            Fehler("BR-CO-15: BT-112 ≠ BT-109 + BT-110.");

        // Example: grand total 1190.00, prepaid 500.00 and rounding 0.01 require an amount due of
        // 690.01.
        if ((inv.DuePayableAmount ?? 0m) !=
            (inv.GrandTotalAmount ?? 0m) - (inv.TotalPrepaidAmount ?? 0m) +
            (inv.RoundingAmount ?? 0m))
            Fehler("BR-CO-16: BT-115 ≠ BT-112 − BT-113 + BT-114.");

        // Steuergruppen: Basis muss aus den Positionen summierbar sein (BR-x-08)
        foreach (Tax t in inv.Taxes)
        {
            // Recomputes each group's tax from its basis and rate, e.g. 970.00 × 19 / 100 =
            // 184.30, and rounds it with Belegrechner.Runden before the exact comparison.
            decimal erwartet = Belegrechner.Runden(t.BasisAmount * t.Percent / 100m);
            if (t.TaxAmount != erwartet)
                Fehler($"BR-CO-17: Steuer {t.CategoryCode} {t.Percent} % = {t.TaxAmount}, erwartet {erwartet}.");

            // A line belongs to a group only when both category code and rate match, so equal
            // rates under different categories are summed separately.
            decimal basis = inv.TradeLineItems
                .Where(i => i.TaxCategoryCode == t.CategoryCode && i.TaxPercent == t.Percent)
                .Sum(i => i.LineTotalAmount ?? 0m);
            if (basis != t.BasisAmount)
                Fehler($"BR-{t.CategoryCode}-08: Basis {t.BasisAmount} ≠ Summe der Positionen {basis}.");
        }

        // The group bases together must equal BT-109 exactly, so a line that fits no group shows
        // up here.
        decimal basisGesamt = inv.Taxes.Sum(t => t.BasisAmount);
        if (basisGesamt != (inv.TaxBasisAmount ?? 0m))
            Fehler("Summe der Steuerbasen ≠ BT-109.");

        return m;
    }

    internal static decimal Wert(decimal? x) => x.GetValueOrDefault();
}
