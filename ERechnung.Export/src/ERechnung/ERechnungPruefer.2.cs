/*
 * Collects validation messages for an e-invoice in two stages. PruefeVorErzeugung checks the
 * document, the company master data and the options before any XML exists. PruefeXml reads the
 * generated XML back through the ZUGFeRD library and recalculates its totals. Both build a fresh
 * list: the local Fehler helper adds error-severity entries and notes are added directly as
 * Hinweis. Content problems are reported, not thrown, so callers decide from the severities
 * whether to go on.
 */
using ERechnung.Core.Berechnung;
using ERechnung.Core.Model;

namespace ERechnung.Export.ERechnung;

/// <summary>
/// Prüft, ob ein Beleg und seine Stammdaten die Pflichtangaben einer E-Rechnung
/// (§ 14 Abs. 4 UStG) erfüllen – <i>vor</i> Erzeugung und Validierung. So erhält der
/// Nutzer eine verständliche Rückmeldung, z.B.
/// „Telefonnummer des Verkäufers fehlt (BR-DE-6)".
/// </summary>
public static class ERechnungPruefer
{
    /// <summary>
    /// Every check runs on its own and appends to the list, so one call reports all problems found
    /// instead of stopping at the first, and an empty list means nothing was found.
    /// </summary>
    public static IReadOnlyList<Pruefmeldung> PruefeVorErzeugung(Beleg b, Firma f, ERechnungOptionen o)
    {
        var m = new List<Pruefmeldung>();
        void Fehler(string t) => m.Add(new Pruefmeldung(Schwere.Fehler, t));

        if (!b.IstRechnungsbeleg)
            Fehler($"{b.Art} ist keine Rechnung – es wird keine E-Rechnung erzeugt.");
        if (string.IsNullOrWhiteSpace(b.Nummer))
            Fehler("Rechnungsnummer fehlt (BT-1, § 14 Abs. 4 Nr. 4 UStG).");

        // Each finding from the company's own mandatory-data check is taken over as an error,
        // whatever its wording.
        foreach (var mf in f.PruefePflichtangaben())
            Fehler(mf);

        // A company name or a personal name is enough; the check fails only when both are blank.
        if (string.IsNullOrWhiteSpace(b.EmpfaengerFirma) && string.IsNullOrWhiteSpace(b.EmpfaengerName))
            Fehler("Name des Leistungsempfängers fehlt (BT-44, § 14 Abs. 4 Nr. 1 UStG).");
        if (string.IsNullOrWhiteSpace(b.EmpfaengerStrasse) || string.IsNullOrWhiteSpace(b.EmpfaengerPlz)
            || string.IsNullOrWhiteSpace(b.EmpfaengerOrt))
            Fehler("Vollständige Anschrift des Leistungsempfängers fehlt (BG-8, § 14 Abs. 4 Nr. 1 UStG).");
        // Besides a missing value, any code that is not exactly two characters long, such as
        // "DEU", is reported with the same message.
        if (string.IsNullOrWhiteSpace(b.EmpfaengerLand) || b.EmpfaengerLand.Length != 2)
            Fehler("Land des Leistungsempfängers fehlt (BT-55).");

        if (!b.Positionen.Any(p => p.Art == Positionsart.Position))
            Fehler("Mindestens eine Rechnungsposition ist erforderlich (BR-16).");

        // Only entries of kind Position are checked here and counted above; other kinds are
        // neither counted nor checked for designation or quantity.
        foreach (var p in b.Positionen.Where(p => p.Art == Positionsart.Position))
        {
            if (string.IsNullOrWhiteSpace(p.Bezeichnung))
                Fehler($"Position {p.Reihenfolge}: Bezeichnung fehlt (BT-153, § 14 Abs. 4 Nr. 5 UStG).");
            // Only exactly zero is rejected; negative quantities pass this check.
            if (p.Menge == 0)
                Fehler($"Position {p.Reihenfolge}: Menge 0 ist unzulässig.");
        }

        // The referenced original invoices come from the options, not from the document, so a
        // correction fails unless the caller supplied at least one reference.
        if (b.Art == Belegart.Rechnungskorrektur && o.Verweise.Count == 0)
            Fehler("Rechnungskorrektur ohne Bezug auf die Originalrechnung (BG-3).");

        if (b.Art is Belegart.Schlussrechnung or Belegart.Teilschlussrechnung)
        {
            // Adds up the gross amounts of only those references that are advance invoices; other
            // referenced kinds are ignored.
            var abgezogen = o.Verweise.Where(v => v.Art == Belegart.Abschlagsrechnung).Sum(v => v.Brutto);
            // Allows half a cent of difference: deductions of 1190.00 against a prepayment of
            // 1190.004 pass, but 1190.00 against 1190.01 is an error.
            if (Math.Abs(abgezogen - b.Vorauszahlung) > 0.005m)
                Fehler($"Der Abzug der Abschlagsrechnungen ({abgezogen:N2} €) stimmt nicht mit der Vorauszahlung des Belegs ({b.Vorauszahlung:N2} €) überein.");
            // With no deductions this note is added, and if the prepayment is not zero the error
            // above is reported as well.
            if (abgezogen == 0)
                m.Add(new Pruefmeldung(Schwere.Hinweis, "Schlussrechnung ohne abgezogene Abschlagsrechnungen."));
        }
        if (b.Art == Belegart.Abschlagsrechnung && b.ProjektId == null)
            m.Add(new Pruefmeldung(Schwere.Hinweis, "Abschlagsrechnung ohne Auftrag – sie kann später keiner Schlussrechnung zugeordnet werden."));

        // Steuerberechnung nach den BR-CO-Regeln
        m.AddRange(Steuerpruefung.PruefeBeleg(b, f));

        // XRechnung-spezifisch (BR-DE)
        if (o.Format == ERechnungsformat.XRechnungCii)
        {
            // A missing Leitweg-ID is only a note on its own, but it becomes an error below when
            // the buyer e-mail is also blank.
            if (string.IsNullOrWhiteSpace(b.EmpfaengerLeitwegId))
                m.Add(new Pruefmeldung(Schwere.Hinweis, "XRechnung ohne Leitweg-ID: Als Käuferreferenz (BT-10, BR-DE-15) wird die Bestell- bzw. Kundennummer verwendet."));
            if (string.IsNullOrWhiteSpace(f.Telefon))
                Fehler("XRechnung: Telefonnummer des Verkäufers fehlt (BR-DE-6).");
            if (string.IsNullOrWhiteSpace(f.Email))
                Fehler("XRechnung: E-Mail-Adresse des Verkäufers fehlt (BR-DE-7, BT-34).");
            if (string.IsNullOrWhiteSpace(b.EmpfaengerLeitwegId) && string.IsNullOrWhiteSpace(b.EmpfaengerEmail))
                Fehler("XRechnung: Elektronische Adresse des Käufers fehlt (BT-49) – Leitweg-ID oder E-Mail angeben.");
            if (string.IsNullOrWhiteSpace(f.Iban))
                Fehler("XRechnung: Zahlungsanweisungen fehlen (BR-DE-1) – IBAN der Firma hinterlegen.");
        }

        return m;
    }

    /// <summary>
    /// Prüft das erzeugte XML zusätzlich inhaltlich: Pflichtangaben sowie die
    /// Summen- und Steuerregeln (BR-CO-10 bis BR-CO-17).
    /// </summary>
    public static IReadOnlyList<Pruefmeldung> PruefeXml(byte[] xml)
    {
        var m = new List<Pruefmeldung>();
        void Fehler(string t) => m.Add(new Pruefmeldung(Schwere.Fehler, t));

        s2industries.ZUGFeRD.InvoiceDescriptor doc;
        // If the bytes cannot be parsed, only that one error is returned, because none of the
        // later checks can run without a loaded document.
        try
        {
            using var ms = new System.IO.MemoryStream(xml);
            doc = s2industries.ZUGFeRD.InvoiceDescriptor.Load(ms);
        }
        catch (Exception ex)
        {
            Fehler("XML kann nicht gelesen werden: " + ex.Message);
            return m;
        }

        if (doc.Profile is s2industries.ZUGFeRD.Profile.Minimum or s2industries.ZUGFeRD.Profile.BasicWL)
            Fehler("Profil MINIMUM/BASIC WL ist keine E-Rechnung im Sinne des § 14 UStG.");
        if (string.IsNullOrWhiteSpace(doc.InvoiceNo)) Fehler("BT-1 Rechnungsnummer fehlt.");
        if (doc.InvoiceDate == null) Fehler("BT-2 Rechnungsdatum fehlt.");
        if (doc.Seller == null || string.IsNullOrWhiteSpace(doc.Seller.Name)) Fehler("BT-27 Verkäufername fehlt (BR-6).");
        if (doc.Buyer == null || string.IsNullOrWhiteSpace(doc.Buyer.Name)) Fehler("BT-44 Käufername fehlt (BR-7).");
        if (doc.SellerTaxRegistration.Count == 0) Fehler("Steuernummer/USt-IdNr. des Verkäufers fehlt (BR-CO-26).");
        if (doc.TradeLineItems.Count == 0) Fehler("Keine Rechnungsposition (BR-16).");

        // BR-CO-10/13/14/15/16: Summen nachrechnen
        var posSumme = doc.TradeLineItems.Sum(i => i.LineTotalAmount ?? 0);
        // Missing line totals count as zero, and the sums are compared exactly, with no rounding
        // tolerance.
        if (posSumme != (doc.LineTotalAmount ?? 0))
            Fehler($"BR-CO-10: Summe der Positionen {posSumme} ≠ BT-106 {doc.LineTotalAmount}.");

        // For example, line total 1000, allowances 50 and charges 20 require a tax basis of 970.
        var basis = (doc.LineTotalAmount ?? 0) - (doc.AllowanceTotalAmount ?? 0) + (doc.ChargeTotalAmount ?? 0);
        if ((doc.TaxBasisAmount ?? 0) != basis)
            Fehler("BR-CO-13: BT-109 ≠ BT-106 − BT-107 + BT-108.");
        var steuer = doc.Taxes.Sum(t => t.TaxAmount);
        if (steuer != (doc.TaxTotalAmount ?? 0))
            Fehler($"BR-CO-14: Summe der Steuerbeträge {steuer} ≠ BT-110 {doc.TaxTotalAmount}.");
        if ((doc.GrandTotalAmount ?? 0) != (doc.TaxBasisAmount ?? 0) + (doc.TaxTotalAmount ?? 0))
            Fehler("BR-CO-15: BT-112 ≠ BT-109 + BT-110.");
        if ((doc.DuePayableAmount ?? 0) != (doc.GrandTotalAmount ?? 0) - (doc.TotalPrepaidAmount ?? 0) + (doc.RoundingAmount ?? 0))
            Fehler("BR-CO-16: BT-115 ≠ BT-112 − BT-113 + BT-114.");

        foreach (var tax in doc.Taxes)
        {
            // The expected tax is basis × rate / 100, passed through the shared rounding helper;
            // for example, 100.00 at 19 % gives 19.00, and any other stored amount is an error.
            var erwartet = Belegrechner.Runden(tax.BasisAmount * tax.Percent / 100M);
            if (tax.TaxAmount != erwartet)
                Fehler($"BR-CO-17: Steuer {tax.CategoryCode} {tax.Percent} % = {tax.TaxAmount}, erwartet {erwartet}.");
            // Recomputes each tax entry's basis from the lines that have the same category code
            // and rate, so a line with a different rate does not count here.
            var zeilenBasis = doc.TradeLineItems
                .Where(i => i.TaxCategoryCode == tax.CategoryCode && i.TaxPercent == tax.Percent)
                .Sum(i => i.LineTotalAmount ?? 0);
            if (zeilenBasis != tax.BasisAmount)
                Fehler($"BR-{tax.CategoryCode}-08: Basis {tax.BasisAmount} ≠ Summe der Positionen {zeilenBasis}.");
        }
        if (doc.Taxes.Sum(t => t.BasisAmount) != (doc.TaxBasisAmount ?? 0))
            Fehler("Summe der Steuerbasen ≠ BT-109.");

        return m;
    }

    internal static decimal Wert(decimal? x) => x.GetValueOrDefault();
}
