/*
 * Checks a parsed Invoice for required data and arithmetic consistency, and returns a list of
 * CheckResult entries, each with a CheckLevel and often a rule code. Check runs its sections in a
 * fixed order: required fields, tax identifiers, profile-specific fields, payment accounts, then
 * sums. Every result is appended to one list through local helpers, so the output keeps that
 * order. All amount comparisons share the Tol constant and the local CompareAmounts helper. IbanValid can also
 * be called directly, and Worst reduces any result list to its most severe level.
 */
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;

namespace Pelvonor.ERechnung;

public static class Validator
{
    /// <summary>
    /// Allowed absolute gap between a computed and a stated amount. A one-cent difference passes
    /// (100.00 vs 100.01 is Ok), while two cents (100.00 vs 100.02) is reported.
    /// </summary>
    private static readonly decimal Tol = 0.011m;

    /// <summary>
    /// No check stops the others, so one invoice can produce several errors. inv.Seller, Buyer,
    /// Lines, VatBreakdown, PaymentMeans and AllowanceCharges are dereferenced without null checks
    /// and must be set.
    /// </summary>
    public static List<CheckResult> Check(Invoice inv)
    {
        var r = new List<CheckResult>();
        // Add is the only writer to r. Ok turns a presence test into an Ok "vorhanden" result or a
        // "fehlt" result at level miss. That level defaults to Fehler; the XRechnung contact
        // fields pass Warnung instead.
        void Add(CheckLevel l, string t, string? d = null, string? rule = null) => r.Add(new CheckResult(l, t, d, rule));
        void Ok(bool ok, string title, string? rule = null, CheckLevel miss = CheckLevel.Fehler)
            => Add(ok ? CheckLevel.Ok : miss, ok ? $"{title} vorhanden" : $"{title} fehlt", null, rule);

        // Null becomes empty and the text is lowercased, so the substring tests ignore case and
        // cannot throw. Minimal profiles skip the country, seller address, line and breakdown
        // presence checks.
        var cust = (inv.CustomizationId ?? "").ToLowerInvariant();
        bool minimum = cust.Contains("minimum") || cust.Contains("basicwl"); // weniger Pflichtangaben
        bool xr = Catalogs.IsXRechnung(inv.CustomizationId);

        // --- Pflichtangaben / Pflichtfelder ---
        Ok(!string.IsNullOrWhiteSpace(inv.Number), "Rechnungsnummer", "BR-02");
        Ok(inv.IssueDate != null, "Rechnungsdatum", "BR-03");
        Ok(!string.IsNullOrWhiteSpace(inv.TypeCode), "Rechnungstyp", "BR-04");
        // Currency has three outcomes. Missing is an error. Present but not exactly three
        // uppercase letters (for example "eur") is only a warning. Otherwise it is Ok and the code
        // is shown.
        if (string.IsNullOrWhiteSpace(inv.Currency)) Add(CheckLevel.Fehler, "Währung fehlt", null, "BR-05");
        else if (!Regex.IsMatch(inv.Currency, "^[A-Z]{3}$")) Add(CheckLevel.Warnung, $"Währungscode „{inv.Currency}“ ist kein dreibuchstabiger ISO-Code", null, "BR-05");
        else Add(CheckLevel.Ok, $"Währung vorhanden ({inv.Currency})", null, "BR-05");

        Ok(!string.IsNullOrWhiteSpace(inv.Seller.DisplayName), "Name des Verkäufers", "BR-06");
        Ok(!string.IsNullOrWhiteSpace(inv.Buyer.DisplayName), "Name des Käufers", "BR-07");
        if (!minimum) Ok(!string.IsNullOrWhiteSpace(inv.Seller.CountryCode), "Land des Verkäufers", "BR-09");
        if (!minimum) Ok(!string.IsNullOrWhiteSpace(inv.Buyer.CountryCode), "Land des Käufers", "BR-11");

        // Deutsche Pflichtadresse
        if (!minimum && string.Equals(inv.Seller.CountryCode, "DE", StringComparison.OrdinalIgnoreCase))
        {
            // City and post code are required only when the seller country is DE
            // (case-insensitive) and the profile is not minimal.
            Ok(!string.IsNullOrWhiteSpace(inv.Seller.City), "Ort des Verkäufers", "BR-DE-3");
            Ok(!string.IsNullOrWhiteSpace(inv.Seller.PostCode), "PLZ des Verkäufers", "BR-DE-4");
        }

        if (!minimum)
        {
            Ok(inv.Lines.Count > 0, "Rechnungsposition(en)", "BR-16");
            Ok(inv.VatBreakdown.Count > 0, "USt-Aufschlüsselung", "BR-CO-18");
        }

        // Steuerkennung des Verkäufers bei steuerpflichtigen Umsätzen
        bool hasStd = inv.VatBreakdown.Any(v => v.Category == "S") || inv.Lines.Any(l => l.VatCategory == "S");
        // hasStd is true if category S appears in the breakdown or on any line, so an invoice with
        // lines but no breakdown still gets the seller tax-id check.
        if (hasStd)
        {
            // Any one of seller VAT id, seller tax number or the tax representative's VAT id is
            // enough. Having none of them is only a warning.
            bool vat = !string.IsNullOrWhiteSpace(inv.Seller.VatId) || !string.IsNullOrWhiteSpace(inv.Seller.TaxNumber) || inv.TaxRepresentative?.VatId != null;
            Add(vat ? CheckLevel.Ok : CheckLevel.Warnung, vat ? "Steuerkennung des Verkäufers vorhanden (USt-IdNr. oder Steuernummer)" : "Weder USt-IdNr. noch Steuernummer des Verkäufers angegeben", null, "BR-S-02");
        }
        if (!string.IsNullOrWhiteSpace(inv.Seller.VatId))
        {
            // Spaces are removed before the format test, so "DE 123 456 789" passes as DE plus
            // nine digits. Ids not starting with DE produce no result at all.
            var v = inv.Seller.VatId!.Replace(" ", "");
            if (v.StartsWith("DE", StringComparison.OrdinalIgnoreCase))
                Add(Regex.IsMatch(v, "^DE\\d{9}$") ? CheckLevel.Ok : CheckLevel.Warnung,
                    Regex.IsMatch(v, "^DE\\d{9}$") ? "USt-IdNr. des Verkäufers hat ein gültiges Format" : $"USt-IdNr. „{v}“ hat nicht das Format DE + 9 Ziffern");
        }

        // XRechnung-spezifisch
        if (xr)
        {
            // Applies to XRechnung profiles only. A missing buyer reference or missing payment
            // means is an error. Missing contact name, phone, email or either endpoint id is only
            // a warning.
            Add(!string.IsNullOrWhiteSpace(inv.BuyerReference) ? CheckLevel.Ok : CheckLevel.Fehler,
                !string.IsNullOrWhiteSpace(inv.BuyerReference) ? "Leitweg-ID / Käuferreferenz vorhanden" : "Leitweg-ID / Käuferreferenz fehlt (bei XRechnung Pflicht)",
                null, "BR-DE-15");
            Add(inv.PaymentMeans.Count > 0 ? CheckLevel.Ok : CheckLevel.Fehler,
                inv.PaymentMeans.Count > 0 ? "Zahlungsinformationen vorhanden" : "Zahlungsinformationen fehlen (bei XRechnung Pflicht)", null, "BR-DE-1");
            Ok(!string.IsNullOrWhiteSpace(inv.Seller.ContactName), "Ansprechpartner des Verkäufers", "BR-DE-2", CheckLevel.Warnung);
            Ok(!string.IsNullOrWhiteSpace(inv.Seller.ContactPhone), "Telefon des Verkäufers", "BR-DE-5", CheckLevel.Warnung);
            Ok(!string.IsNullOrWhiteSpace(inv.Seller.ContactEmail), "E-Mail des Verkäufers", "BR-DE-7", CheckLevel.Warnung);
            Ok(!string.IsNullOrWhiteSpace(inv.Seller.EndpointId), "Elektronische Adresse des Verkäufers", "BR-62", CheckLevel.Warnung);
            Ok(!string.IsNullOrWhiteSpace(inv.Buyer.EndpointId), "Elektronische Adresse des Käufers", "BR-63", CheckLevel.Warnung);
        }

        // IBAN
        foreach (var pm in inv.PaymentMeans)
        {
            if (!string.IsNullOrWhiteSpace(pm.Iban))
            {
                // The IBAN is stripped of spaces and uppercased first. A run of three or more X
                // marks it as masked, which gives an Info result instead of a check-digit verdict.
                var iban = pm.Iban!.Replace(" ", "").ToUpperInvariant();
                if (iban.Contains('X') && Regex.IsMatch(iban, "X{3,}"))
                    Add(CheckLevel.Info, "IBAN des Zahlungsempfängers ist maskiert – Prüfziffer nicht prüfbar");
                else
                    Add(IbanValid(iban) ? CheckLevel.Ok : CheckLevel.Warnung,
                        IbanValid(iban) ? $"IBAN-Prüfziffer korrekt ({Fmt.Iban(iban)})" : $"IBAN-Prüfziffer ungültig ({Fmt.Iban(iban)})");
            }
            else
            {
                // Without an IBAN, only the listed payment-means codes produce a warning. Entries
                // with other codes add nothing.
                if (pm.Code is "30" or "58" or "31" or "42")
                    Add(CheckLevel.Warnung, $"Zahlungsart „{Catalogs.PaymentMeansName(pm.Code)}“ ohne IBAN des Zahlungsempfängers", null, "BR-50");
            }
        }

        // --- Summenprüfungen ---
        var lines = inv.Lines.Where(l => string.IsNullOrEmpty(l.ParentId) && !string.Equals(l.Status, "INFORMATION", StringComparison.OrdinalIgnoreCase)).ToList();
        // The list above holds top-level lines that are not INFORMATION, used for line arithmetic
        // and the line sum. parents collects every id that some line names as its ParentId. flat
        // keeps only lines that are nobody's parent, so a parent's amount is not added on top of
        // its sub-lines in the tax-basis check.
        var parents = new HashSet<string>(inv.Lines.Select(l => l.ParentId ?? "").Where(x => x.Length > 0));
        var flat = inv.Lines.Where(l => !parents.Contains(l.Id) && !string.Equals(l.Status, "INFORMATION", StringComparison.OrdinalIgnoreCase)).ToList();
        if (lines.Count > 0)
        {
            // Positionsbetrag = Menge × Preis − Nachlässe
            var posOff = new List<string>();
            int withCalc = 0;
            foreach (var l in lines)
            {
                // Lines missing quantity, price or net are skipped and not counted in withCalc. If
                // every line lacks one of them, no line-amount result is added.
                if (l.Quantity == null || l.UnitPrice == null || l.LineNet == null) continue;
                // A base quantity that is null, zero or negative falls back to 1. Example:
                // quantity 10 × price 25 / base 5 = 50; a line allowance of 5 gives 45. The result
                // is rounded to two places, half away from zero, before it is compared with
                // LineNet.
                decimal bq = (l.PriceBaseQuantity is > 0) ? l.PriceBaseQuantity!.Value : 1m;
                decimal calc = l.Quantity.Value * l.UnitPrice.Value / bq;
                foreach (var a in l.AllowanceCharges) calc += a.IsCharge ? a.Amount : -a.Amount;
                withCalc++;
                // Line-level mismatches only warn, while the sum checks through CompareAmounts report errors.
                if (Math.Abs(Math.Round(calc, 2, MidpointRounding.AwayFromZero) - l.LineNet.Value) > Tol)
                    posOff.Add($"Pos. {l.Id}: berechnet {Fmt.Money(calc)}, angegeben {Fmt.Money(l.LineNet)}");
            }
            if (withCalc > 0)
                Add(posOff.Count == 0 ? CheckLevel.Ok : CheckLevel.Warnung,
                    posOff.Count == 0 ? $"Positionsbeträge stimmen (Menge × Einzelpreis, {withCalc} Position{(withCalc==1?"":"en")})" : "Positionsbetrag ≠ Menge × Einzelpreis (Hinweis)",
                    posOff.Count == 0 ? null : string.Join("\n", posOff), "BR-CO-10");

            // Lines with a null net add nothing. The comparison is made only when the invoice
            // states SumLines.
            var sumLines = lines.Where(l => l.LineNet != null).Sum(l => l.LineNet ?? 0);
            if (inv.SumLines != null) CompareAmounts("Summe der Positionen = Positionssumme der Summenangaben", sumLines, inv.SumLines.Value, "BR-CO-10");
        }

        decimal docAllowance = inv.AllowanceCharges.Where(a => !a.IsCharge).Sum(a => a.Amount);
        decimal docCharge = inv.AllowanceCharges.Where(a => a.IsCharge).Sum(a => a.Amount);
        // Document-level sums are compared only when allowance or charge entries exist, so a
        // stated SumAllowances with no entries goes unchecked.
        if (inv.SumAllowances != null && inv.AllowanceCharges.Count > 0) CompareAmounts("Summe der Nachlässe auf Rechnungsebene", docAllowance, inv.SumAllowances.Value, "BR-CO-11");
        if (inv.SumCharges != null && inv.AllowanceCharges.Count > 0) CompareAmounts("Summe der Zuschläge auf Rechnungsebene", docCharge, inv.SumCharges.Value, "BR-CO-12");
        if (inv.SumLines != null && inv.TotalNet != null)
        {
            // Stated sums take precedence over recomputed ones, so a gap already reported above
            // does not distort this check. Example: 1000 − 50 + 20 = 970 must match TotalNet.
            decimal net = inv.SumLines.Value - (inv.SumAllowances ?? docAllowance) + (inv.SumCharges ?? docCharge);
            CompareAmounts("Nettobetrag = Positionen − Nachlässe + Zuschläge", net, inv.TotalNet.Value, "BR-CO-13");
        }

        // Steuerbemessungsgrundlage je Kategorie vs. Positionen/Nachlässe
        if (inv.VatBreakdown.Count > 0 && flat.Count > 0)
        {
            var offs = new List<string>();
            foreach (var vb in inv.VatBreakdown)
            {
                if (vb.Basis == null) continue;
                decimal onLines = flat.Where(l => l.LineNet != null && Same(l.VatCategory, vb.Category) && Eq(l.VatRate, vb.Rate)).Sum(l => l.LineNet!.Value);
                decimal onDoc = inv.AllowanceCharges.Where(a => Same(a.VatCategory, vb.Category) && Eq(a.VatRate, vb.Rate)).Sum(a => a.IsCharge ? a.Amount : -a.Amount);
                decimal calc = onLines + onDoc;
                if (Math.Abs(calc - vb.Basis.Value) > Tol)
                    offs.Add($"Kategorie {vb.Category} {Fmt.Percent(vb.Rate)}: Positionen/Nachlässe ergeben {Fmt.Money(calc)}, Aufschlüsselung nennt {Fmt.Money(vb.Basis)}");
            }
            Add(offs.Count == 0 ? CheckLevel.Ok : CheckLevel.Fehler,
                offs.Count == 0 ? "Steuerbemessungsgrundlagen stimmen mit den Positionen überein" : "Steuerbemessungsgrundlage weicht von den Positionen ab",
                offs.Count == 0 ? null : string.Join("\n", offs), "BR-CO-17");
        }

        // USt je Kategorie
        if (inv.VatBreakdown.Count > 0)
        {
            var offs = new List<string>();
            foreach (var vb in inv.VatBreakdown)
            {
                if (vb.Basis == null || vb.Rate == null || vb.Amount == null) continue;
                // Tax is basis × rate / 100, rounded half away from zero: 100.50 at 19 gives
                // 19.095, which becomes 19.10. Rows lacking basis, rate or amount are skipped.
                decimal calc = Math.Round(vb.Basis.Value * vb.Rate.Value / 100m, 2, MidpointRounding.AwayFromZero);
                if (Math.Abs(calc - vb.Amount.Value) > Tol)
                    offs.Add($"Kategorie {vb.Category} {Fmt.Percent(vb.Rate)}: berechnet {Fmt.Money(calc)}, angegeben {Fmt.Money(vb.Amount)}");
            }
            Add(offs.Count == 0 ? CheckLevel.Ok : CheckLevel.Fehler,
                offs.Count == 0 ? "USt-Beträge = Bemessungsgrundlage × Steuersatz" : "USt-Betrag weicht ab",
                offs.Count == 0 ? null : string.Join("\n", offs), "BR-CO-17");

            // Befreiungsgrund bei nicht steuerbaren Kategorien
            foreach (var vb in inv.VatBreakdown.Where(v => v.Category is "E" or "AE" or "K" or "G" or "O")
                .Where(v => string.IsNullOrWhiteSpace(v.ExemptionReason) && string.IsNullOrWhiteSpace(v.ExemptionReasonCode)))
                Add(CheckLevel.Warnung, $"Steuerkategorie {vb.Category} ({Catalogs.VatCategoryName(vb.Category)}) ohne Befreiungsgrund", null, "BR-E-10");

            // Only non-null row amounts are summed, and the result is compared only when TotalVat
            // is stated.
            decimal sumVat = inv.VatBreakdown.Where(v => v.Amount != null).Sum(v => v.Amount!.Value);
            if (inv.TotalVat != null) CompareAmounts("Summe der USt-Beträge = Gesamtsteuerbetrag", sumVat, inv.TotalVat.Value, "BR-CO-14");
        }

        // Brutto = Netto + Umsatzsteuer
        if (inv.TotalNet != null && inv.TotalGross != null)
            CompareAmounts("Bruttobetrag = Netto + USt", (inv.TotalNet.Value + (inv.TotalVat ?? 0m)), inv.TotalGross.Value, "BR-CO-15");

        // Zahlbetrag = Brutto − bereits gezahlt (+ Rundung)
        if (inv.TotalGross != null && inv.Payable != null)
        {
            // Missing prepaid or rounding counts as zero: 119.00 − 19.00 + 0.01 = 100.01. The else
            // branch reports only a missing Payable; if Payable exists but gross is missing,
            // nothing is added.
            decimal payable = inv.TotalGross.Value - (inv.Prepaid ?? 0m) + (inv.Rounding ?? 0m);
            CompareAmounts("Zahlbetrag = Brutto − bereits gezahlt (+ Rundung)", payable, inv.Payable.Value, "BR-CO-16");
        }
        else if (inv.Payable == null) { Add(CheckLevel.Fehler, "Zahlbetrag fehlt", null, "BR-CO-25"); }

        // Fälligkeit nach Rechnungsdatum
        if (inv.DueDate != null && inv.IssueDate != null)
            Add(inv.DueDate >= inv.IssueDate ? CheckLevel.Ok : CheckLevel.Warnung,
                inv.DueDate >= inv.IssueDate ? "Fälligkeit liegt nicht vor dem Rechnungsdatum" : "Fälligkeitsdatum liegt vor dem Rechnungsdatum");

        return r;

        // A local function, callable anywhere in Check. It records Ok when the two values differ
        // by at most Tol, otherwise an error showing both values. The recomputed figure is always
        // passed as expected.
        void CompareAmounts(string title, decimal expected, decimal actual, string rule)
        {
            if (Math.Abs(expected - actual) <= Tol) Add(CheckLevel.Ok, $"{title} – stimmt", null, rule);
            else Add(CheckLevel.Fehler, $"{title} – weicht ab", $"berechnet {Fmt.Money(expected)}, angegeben {Fmt.Money(actual)}", rule);
        }
    }

    /// <summary>
    /// Same and Eq treat null as an empty string or zero, so an absent category or rate matches an
    /// explicit empty one or 0.
    /// </summary>
    private static bool Same(string? a, string? b) => string.Equals(a ?? "", b ?? "", StringComparison.OrdinalIgnoreCase);
    private static bool Eq(decimal? a, decimal? b) => (a ?? 0m) == (b ?? 0m);

    /// <summary>IBAN-Prüfung nach MOD-97 (ISO 7064).</summary>
    public static bool IbanValid(string iban)
    {
        // The input is normalized again, so callers may pass spaced or lowercase text. The length
        // must be 15 to 34, and the layout must be two letters, two digits, then letters or
        // digits.
        iban = iban.Replace(" ", "").ToUpperInvariant();
        if (iban.Length < 15 || iban.Length > 34) return false;
        if (!Regex.IsMatch(iban, "^[A-Z]{2}[0-9]{2}[A-Z0-9]+$")) return false;
        // The first four characters move to the end, and each letter becomes a two-digit number
        // (A=10 through Z=35). BigInteger holds the resulting digit string, which can be longer
        // than any fixed-size integer type. The IBAN is valid when that number mod 97 is 1.
        var rearranged = iban.Substring(4) + iban.Substring(0, 4);
        var sb = new StringBuilder();
        foreach (var ch in rearranged)
            sb.Append(char.IsDigit(ch) ? ch.ToString() : (ch - 'A' + 10).ToString());
        return BigInteger.Parse(sb.ToString()) % 97 == 1;
    }

    /// <summary>Schwerste Stufe in einer Prüfliste.</summary>
    public static CheckLevel Worst(IEnumerable<CheckResult> results)
        => results.Select(x => x.Level).DefaultIfEmpty(CheckLevel.Ok).Max();
}
