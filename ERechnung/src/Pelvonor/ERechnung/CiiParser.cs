/*
 * Converts a CII invoice XML tree into an Invoice in a single pass. It reads the document context,
 * then the header agreement, delivery and settlement sections of the trade transaction, then each
 * line item. Party, Ac, Line and Date build the repeated sub-structures that both header and lines
 * use. Fmt is independent of the parser and shares no state with it. It turns the resulting
 * decimals, dates and IBANs into German display text with a fixed comma-decimal format, so the
 * machine culture does not affect the output.
 */
using System.Globalization;
using System.Xml.Linq;
using static Pelvonor.ERechnung.X;

namespace Pelvonor.ERechnung;

/// <summary>Liest CII-XML (Cross Industry Invoice, UN/CEFACT D16B) in das Datenmodell.</summary>
internal static class CiiParser
{
    /// <summary>
    /// Steps run in a fixed order that later ones rely on: the payment-term loop fills MandateId on
    /// payment means collected before it, and the tax-total loop compares against the Currency read
    /// earlier from the settlement section.
    /// </summary>
    public static Invoice Parse(XElement root)
    {
        var inv = new Invoice { Syntax = InvoiceSyntax.Cii, RootElement = root.Name.LocalName };

        var ctx = P(root, "ExchangedDocumentContext");
        inv.CustomizationId = T(ctx, "GuidelineSpecifiedDocumentContextParameter", "ID");
        inv.ProfileId = T(ctx, "BusinessProcessSpecifiedDocumentContextParameter", "ID");

        var doc = P(root, "ExchangedDocument");
        inv.Number = T(doc, "ID");
        inv.TypeCode = T(doc, "TypeCode");
        // Only type codes 381, 261, 262, 396 and 308 set IsCreditNote; any other code, or none,
        // leaves it false.
        inv.IsCreditNote = inv.TypeCode is "381" or "261" or "262" or "396" or "308";
        inv.IssueDate = Date(P(doc, "IssueDateTime"));
        foreach (var n in Kids(doc, "IncludedNote"))
        {
            var content = T(n, "Content");
            if (content == null) continue;
            var code = T(n, "SubjectCode");
            // Notes without content are skipped; when a subject code exists it is prefixed in
            // brackets, e.g. code ABC and content Text become "[ABC] Text".
            inv.Notes.Add(code != null ? $"[{code}] {content}" : content);
        }

        // The transaction and its three header sections are treated as present, while most other
        // lookups in this method are null-tolerant.
        var trade = P(root, "SupplyChainTradeTransaction")!;
        var agre = P(trade, "ApplicableHeaderTradeAgreement")!;
        var deli = P(trade, "ApplicableHeaderTradeDelivery")!;
        var sett = P(trade, "ApplicableHeaderTradeSettlement")!;

        inv.BuyerReference = T(agre, "BuyerReference");
        inv.Seller = Party(P(agre, "SellerTradeParty"));
        inv.Buyer = Party(P(agre, "BuyerTradeParty"));
        // Unlike seller and buyer, which always get a Party object, the tax representative and
        // payee stay unset when their element is absent.
        var taxRep = P(agre, "SellerTaxRepresentativeTradeParty");
        if (taxRep != null) inv.TaxRepresentative = Party(taxRep);
        inv.OrderReference = T(agre, "BuyerOrderReferencedDocument", "IssuerAssignedID");
        inv.SalesOrderReference = T(agre, "SellerOrderReferencedDocument", "IssuerAssignedID");
        inv.ContractReference = T(agre, "ContractReferencedDocument", "IssuerAssignedID");
        inv.ProjectReference = T(agre, "SpecifiedProcuringProject", "ID");

        // Each additional document becomes an embedded attachment if it has binary content, a
        // link-only attachment if it has just a URI, or a plain reference if it has just an ID;
        // entries with none of the three are dropped.
        foreach (var d in Kids(agre, "AdditionalReferencedDocument"))
        {
            var id = T(d, "IssuerAssignedID");
            var code = T(d, "TypeCode");
            var name = T(d, "Name");
            var bin = P(d, "AttachmentBinaryObject");
            var uri = T(d, "URIID");
            if (bin != null)
            {
                byte[]? data = null;
                try
                {
                    // Whitespace is removed before decoding; if decoding throws, Data stays null
                    // but the attachment is still listed with its name, type and file metadata.
                    data = Convert.FromBase64String(new string(bin.Value.Where(c => !char.IsWhiteSpace(c)).ToArray()));
                }
                catch
                {
                    // defekte Einbettung (z. B. korrupte XRechnung): Anhang trotzdem aufführen
                }
                inv.Attachments.Add(new InvoiceAttachment
                {
                    Id = id, TypeCode = code, Description = name, Data = data,
                    FileName = Attr(bin, "filename"), MimeType = Attr(bin, "mimeType"), Uri = uri
                });
            }
            else if (uri != null)
            {
                inv.Attachments.Add(new InvoiceAttachment { Id = id, TypeCode = code, Description = name, Uri = uri });
            }
            else if (id != null)
            {
                // Type code 130 gets the fixed label Objektkennung; otherwise the document's name
                // is the label, falling back to a generic German label when it has none.
                inv.References.Add(new DocReference(code == "130" ? "Objektkennung" : (name ?? "Rechnungsbegründende Unterlage"), id));
            }
        }

        inv.DeliveryDate = Date(P(deli, "ActualDeliverySupplyChainEvent", "OccurrenceDateTime"));
        var ship = P(deli, "ShipToTradeParty");
        if (ship != null)
        {
            var shipParty = Party(ship);
            // A ship-to party whose IsEmpty reports true is not stored, so ShipTo stays unset
            // rather than holding a blank party.
            if (!shipParty.IsEmpty) inv.ShipTo = shipParty;
        }
        var despatch = T(deli, "DespatchAdviceReferencedDocument", "IssuerAssignedID");
        if (despatch != null) inv.References.Add(new DocReference("Lieferschein", despatch));
        var receiving = T(deli, "ReceivingAdviceReferencedDocument", "IssuerAssignedID");
        if (receiving != null) inv.References.Add(new DocReference("Wareneingangsbestätigung", receiving));

        inv.Currency = T(sett, "InvoiceCurrencyCode");
        inv.TaxCurrency = T(sett, "TaxCurrencyCode");
        inv.CreditorReference = T(sett, "CreditorReferenceID");
        // Read once at header level and copied into every payment means below as PaymentId.
        var paymentReference = T(sett, "PaymentReference");
        var payee = P(sett, "PayeeTradeParty");
        if (payee != null) inv.Payee = Party(payee);

        var period = P(sett, "BillingSpecifiedPeriod");
        inv.PeriodStart = Date(P(period, "StartDateTime"));
        inv.PeriodEnd = Date(P(period, "EndDateTime"));

        foreach (var m in Kids(sett, "SpecifiedTradeSettlementPaymentMeans"))
        {
            var fin = P(m, "PayeePartyCreditorFinancialAccount");
            var card = P(m, "ApplicableTradeSettlementFinancialCard");
            inv.PaymentMeans.Add(new PaymentMeans
            {
                Code = T(m, "TypeCode"),
                Information = T(m, "Information"),
                Iban = T(fin, "IBANID"),
                AccountName = T(fin, "AccountName"),
                Bic = T(m, "PayeeSpecifiedCreditorFinancialInstitution", "BICID"),
                BankName = T(m, "PayeeSpecifiedCreditorFinancialInstitution", "Name"),
                PayerIban = T(m, "PayerPartyDebtorFinancialAccount", "IBANID"),
                CardNumber = T(card, "ID"),
                CardHolder = T(card, "CardholderName"),
                PaymentId = paymentReference
            });
        }
        // When no payment means element exists, a lone payment reference still produces one
        // PaymentMeans so the reference is kept.
        if (inv.PaymentMeans.Count == 0 && paymentReference != null)
            inv.PaymentMeans.Add(new PaymentMeans { PaymentId = paymentReference });

        // One breakdown entry per header tax element in document order, with no totalling, merging
        // or de-duplication across entries.
        foreach (var t in Kids(sett, "ApplicableTradeTax"))
            inv.VatBreakdown.Add(new VatBreakdownEntry
            {
                Amount = Dec(t, "CalculatedAmount"),
                Basis = Dec(t, "BasisAmount"),
                Category = T(t, "CategoryCode"),
                Rate = Dec(t, "RateApplicablePercent"),
                ExemptionReason = T(t, "ExemptionReason"),
                ExemptionReasonCode = T(t, "ExemptionReasonCode")
            });

        foreach (var a in Kids(sett, "SpecifiedTradeAllowanceCharge"))
            inv.AllowanceCharges.Add(Ac(a));
        // Logistics service charges go into the same list as ordinary charges, always flagged as
        // charges; entries without an applied amount are skipped rather than recorded as zero.
        foreach (var c in Kids(sett, "SpecifiedLogisticsServiceCharge"))
        {
            var amount = Dec(c, "AppliedAmount");
            if (amount == null) continue;
            inv.AllowanceCharges.Add(new AllowanceCharge
            {
                IsCharge = true,
                Amount = amount.Value,
                Reason = T(c, "Description"),
                VatCategory = T(c, "AppliedTradeTax", "CategoryCode"),
                VatRate = Dec(c, "AppliedTradeTax", "RateApplicablePercent")
            });
        }

        // Several payment-term elements are merged: all descriptions are kept and joined with
        // newlines, while only the first due date and the first mandate ID win through ??=.
        var terms = Kids(sett, "SpecifiedTradePaymentTerms").ToList();
        var paymentTermTexts = new List<string>();
        foreach (var term in terms)
        {
            var text = T(term, "Description");
            if (text != null) paymentTermTexts.Add(text);
            var due = Date(P(term, "DueDateDateTime"));
            if (due != null) inv.DueDate ??= due;

            var mandate = T(term, "DirectDebitMandateID");
            if (mandate != null)
            {
                inv.DirectDebitMandateId ??= mandate;
                // Every payment means already collected that has no mandate yet receives the first
                // mandate seen, which is why payment means must be gathered before this loop.
                foreach (var pm in inv.PaymentMeans)
                    pm.MandateId ??= mandate;
            }
        }
        if (paymentTermTexts.Count > 0) inv.PaymentTerms = string.Join("\n", paymentTermTexts);

        var prev = P(sett, "InvoiceReferencedDocument");
        // Only the first preceding-invoice element is read, and it is recorded only when it has an
        // ID, together with its issue date.
        if (prev != null)
        {
            var prevId = T(prev, "IssuerAssignedID");
            if (prevId != null)
                inv.References.Add(new DocReference("Vorherige Rechnung", prevId, Date(P(prev, "FormattedIssueDateTime"))));
        }

        var sum = P(sett, "SpecifiedTradeSettlementHeaderMonetarySummation");
        inv.SumLines = Dec(sum, "LineTotalAmount");
        inv.SumCharges = Dec(sum, "ChargeTotalAmount");
        inv.SumAllowances = Dec(sum, "AllowanceTotalAmount");
        inv.TotalNet = Dec(sum, "TaxBasisTotalAmount");
        // A tax total whose currencyID differs case-insensitively from the invoice currency
        // becomes the tax-accounting-currency total; otherwise the first value wins as TotalVat.
        // E.g. an EUR invoice with 19.00 EUR and 20.50 CHF gives TotalVat 19.00 and
        // TotalVatAccountingCurrency 20.50; if either currency is missing, all values go to
        // TotalVat and only the first is kept.
        foreach (var tt in Kids(sum, "TaxTotalAmount"))
        {
            var ccy = Attr(tt, "currencyID");
            var value = ParseDecimal(Txt(tt));
            if (ccy != null && inv.Currency != null && !string.Equals(ccy, inv.Currency, StringComparison.OrdinalIgnoreCase))
                inv.TotalVatAccountingCurrency = value; // abweichende Währung → Steuerabrechnungswährung
            else
                inv.TotalVat ??= value;
        }
        inv.Rounding = Dec(sum, "RoundingAmount");
        inv.TotalGross = Dec(sum, "GrandTotalAmount");
        inv.Prepaid = Dec(sum, "TotalPrepaidAmount");
        inv.Payable = Dec(sum, "DuePayableAmount");

        // Line items are parsed in document order; ParentId is stored per line but lines are not
        // regrouped.
        foreach (var li in Kids(trade, "IncludedSupplyChainTradeLineItem"))
            inv.Lines.Add(Line(li));

        return inv;
    }

    /// <summary>
    /// A nested DateTimeString is parsed together with its format attribute; without one, the
    /// element's own text is parsed with no format, and a null element yields null.
    /// </summary>
    private static DateTime? Date(XElement? dt)
    {
        if (dt == null) return null;
        var ds = Kid(dt, "DateTimeString");
        return ds != null ? ParseDate(Txt(ds), Attr(ds, "format")) : ParseDate(Txt(dt), null);
    }

    /// <summary>
    /// Returns a new, empty Party for a missing element, never null, so callers such as the seller
    /// and buyer assignments need no checks.
    /// </summary>
    private static Party Party(XElement? e)
    {
        var p = new Party();
        if (e == null) return p;
        p.LegalName = T(e, "Name");
        p.TradeName = T(e, "SpecifiedLegalOrganization", "TradingBusinessName");
        p.Description = T(e, "Description");
        var legal = P(e, "SpecifiedLegalOrganization", "ID");
        p.LegalId = Txt(legal);
        p.LegalIdScheme = Attr(legal, "schemeID");
        // Plain IDs and global IDs share one Identifiers list with their scheme, all plain IDs
        // first, then global IDs; entries whose text comes back null are skipped.
        foreach (var id in Kids(e, "ID"))
        {
            var v = Txt(id);
            if (v != null) p.Identifiers.Add(new PartyIdentifier(v, Attr(id, "schemeID")));
        }
        foreach (var gid in Kids(e, "GlobalID"))
        {
            var v = Txt(gid);
            if (v != null) p.Identifiers.Add(new PartyIdentifier(v, Attr(gid, "schemeID")));
        }
        var a = P(e, "PostalTradeAddress");
        if (a != null)
        {
            p.PostCode = T(a, "PostcodeCode");
            p.Street = T(a, "LineOne");
            p.Street2 = T(a, "LineTwo");
            p.Street3 = T(a, "LineThree");
            p.City = T(a, "CityName");
            p.CountryCode = T(a, "CountryID");
            p.Subdivision = T(a, "CountrySubDivisionName");
        }
        foreach (var tr in Kids(e, "SpecifiedTaxRegistration"))
        {
            var id = P(tr, "ID");
            var scheme = Attr(id, "schemeID");
            var v = Txt(id);
            if (v == null) continue;
            // A registration with scheme VA fills VatId, any other or missing scheme fills
            // TaxNumber, and the first of each kind wins.
            if (string.Equals(scheme, "VA", StringComparison.OrdinalIgnoreCase)) p.VatId ??= v;
            else p.TaxNumber ??= v;
        }
        var uri = P(e, "URIUniversalCommunication", "URIID");
        p.EndpointId = Txt(uri);
        p.EndpointScheme = Attr(uri, "schemeID");
        var c = P(e, "DefinedTradeContact");
        if (c != null)
        {
            var person = T(c, "PersonName");
            var dept = T(c, "DepartmentName");
            // The contact name is the person or, failing that, the department; with both it
            // becomes "Person (Department)".
            p.ContactName = person ?? dept;
            if (person != null && dept != null) p.ContactName = person + " (" + dept + ")";
            p.ContactPhone = T(c, "TelephoneUniversalCommunication", "CompleteNumber");
            p.ContactEmail = T(c, "EmailURIUniversalCommunication", "URIID");
        }
        return p;
    }

    /// <summary>
    /// Shared by header and line allowances and charges: the item is a charge only when the
    /// indicator text equals "true" ignoring case, otherwise an allowance, and a missing amount
    /// becomes 0.
    /// </summary>
    private static AllowanceCharge Ac(XElement ac)
    {
        return new AllowanceCharge
        {
            IsCharge = string.Equals(T(P(ac, "ChargeIndicator"), "Indicator"), "true", StringComparison.OrdinalIgnoreCase),
            Amount = Dec(ac, "ActualAmount") ?? 0,
            BaseAmount = Dec(ac, "BasisAmount"),
            Percent = Dec(ac, "CalculationPercent"),
            Reason = T(ac, "Reason"),
            ReasonCode = T(ac, "ReasonCode"),
            VatCategory = T(ac, "CategoryTradeTax", "CategoryCode"),
            VatRate = Dec(ac, "CategoryTradeTax", "RateApplicablePercent")
        };
    }

    /// <summary>
    /// A missing line ID becomes an empty string so Id is never null, and the status prefers the
    /// reason code over the status code.
    /// </summary>
    private static InvoiceLine Line(XElement li)
    {
        var l = new InvoiceLine();
        var doc = P(li, "AssociatedDocumentLineDocument");
        l.Id = T(doc, "LineID") ?? "";
        l.Note = T(doc, "IncludedNote", "Content");
        l.ParentId = T(doc, "ParentLineID");
        l.Status = T(doc, "LineStatusReasonCode") ?? T(doc, "LineStatusCode");

        var prod = P(li, "SpecifiedTradeProduct");
        l.Name = T(prod, "Name");
        l.Description = T(prod, "Description");
        l.SellerItemId = T(prod, "SellerAssignedID");
        l.BuyerItemId = T(prod, "BuyerAssignedID");
        var gid = P(prod, "GlobalID");
        l.StandardItemId = Txt(gid);
        l.StandardItemScheme = Attr(gid, "schemeID");
        l.OriginCountry = T(prod, "OriginTradeCountry", "ID");
        // Characteristics without a description are dropped, while a missing value is stored as an
        // empty string.
        foreach (var pc in Kids(prod, "ApplicableProductCharacteristic"))
        {
            var name = T(pc, "Description");
            if (name != null) l.Properties.Add(new KeyValuePair<string, string>(name, T(pc, "Value") ?? ""));
        }

        var ag = P(li, "SpecifiedLineTradeAgreement");
        l.OrderLineReference = T(ag, "BuyerOrderReferencedDocument", "LineID");
        var gross = P(ag, "GrossPriceProductTradePrice");
        l.GrossUnitPrice = Dec(gross, "ChargeAmount");
        var net = P(ag, "NetPriceProductTradePrice");
        l.UnitPrice = Dec(net, "ChargeAmount");
        // The price base quantity comes from the net price only, never from the gross price.
        l.PriceBaseQuantity = ParseDecimal(Txt(P(net, "BasisQuantity")));

        var del = P(li, "SpecifiedLineTradeDelivery", "BilledQuantity");
        l.Quantity = ParseDecimal(Txt(del));
        l.UnitCode = Attr(del, "unitCode");

        // Only the first tax element of the line settlement is read for category, rate and
        // exemption reason.
        var st = P(li, "SpecifiedLineTradeSettlement")!;
        var tax = P(st, "ApplicableTradeTax");
        l.VatCategory = T(tax, "CategoryCode");
        l.VatRate = Dec(tax, "RateApplicablePercent");
        l.VatExemptionReason = T(tax, "ExemptionReason");
        l.PeriodStart = Date(P(st, "BillingSpecifiedPeriod", "StartDateTime"));
        l.PeriodEnd = Date(P(st, "BillingSpecifiedPeriod", "EndDateTime"));
        l.AccountingCost = T(st, "ReceivableSpecifiedTradeAccountingAccount", "ID");
        foreach (var a in Kids(st, "SpecifiedTradeAllowanceCharge"))
            l.AllowanceCharges.Add(Ac(a));
        l.LineNet = Dec(st, "SpecifiedTradeSettlementLineMonetarySummation", "LineTotalAmount");

        return l;
    }
}

/// <summary>Zahlenformate nach deutscher Konvention.</summary>
public static class Fmt
{
    /// <summary>
    /// Fixed German separators on an otherwise invariant format, so output does not depend on the
    /// machine culture: 1234.5 with N2 becomes 1.234,50.
    /// </summary>
    private static readonly NumberFormatInfo De = new()
    {
        NumberDecimalSeparator = ",",
        NumberGroupSeparator = ".",
        CurrencyDecimalSeparator = ",",
        CurrencyGroupSeparator = ".",
        PercentDecimalSeparator = ",",
        PercentGroupSeparator = ".",
        NegativeSign = "-"
    };

    /// <summary>
    /// Always two decimals with thousands grouping; the catalog symbol follows after a space only
    /// when it is non-empty, e.g. 1234.5 with symbol S gives "1.234,50 S".
    /// </summary>
    public static string Money(decimal? v, string? currency = null, bool symbol = true)
    {
        if (v == null) return "";
        var s = v.Value.ToString("N2", De);
        if (!symbol) return s;
        var cur = Catalogs.CurrencySymbol(currency);
        return cur.Length > 0 ? s + " " + cur : s;
    }

    /// <summary>Einzelpreis: min. 2, max. 4 Nachkommastellen.</summary>
    public static string Price(decimal? v, string? currency = null)
    {
        if (v == null) return "";
        // Formats with four decimals, then trims trailing zeros while more than two decimals
        // remain: 12.3400 gives 12,34, 12.3450 gives 12,345, and 12.3456 is unchanged.
        var dec = v.Value.ToString("N4", De);
        var sep = De.NumberDecimalSeparator;
        var i = dec.IndexOf(sep, StringComparison.Ordinal);
        if (i >= 0)
            while (dec.EndsWith("0") && dec.Length - i - 1 > 2) dec = dec[..^1];
        var cur = Catalogs.CurrencySymbol(currency);
        return cur.Length > 0 ? dec + " " + cur : dec;
    }

    public static string Qty(decimal? v)
    {
        // Thousands grouping with up to six decimals and no trailing zeros: 1500.25 gives 1.500,25
        // and 3 gives 3.
        return v == null ? "" : v.Value.ToString("#,##0.######", De);
    }

    public static string Percent(decimal? v)
    {
        // At most two decimals, no grouping, and a space before the sign: 19 gives "19 %", 7.5
        // gives "7,5 %".
        return v == null ? "" : v.Value.ToString("0.##", De) + " %";
    }

    public static string Date(DateTime? d)
    {
        // The invariant culture keeps the dotted day.month.year pattern fixed on any system.
        return d == null ? "" : d.Value.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
    }

    public static string Period(DateTime? a, DateTime? b)
    {
        if (a == null && b == null) return "";
        if (a != null && b != null) return Date(a) + " – " + Date(b);
        // An open end reads "ab" plus the start date and an open start reads "bis" plus the end
        // date, while two dates are joined with an en dash.
        return a == null ? "bis " + Date(b) : "ab " + Date(a);
    }

    public static string Iban(string? iban)
    {
        if (string.IsNullOrWhiteSpace(iban)) return "";
        var s = new string(iban.Where(c => !char.IsWhiteSpace(c)).ToArray());
        // After whitespace is removed, the string is cut into groups of four, with the last group
        // possibly shorter: 22 characters give (22+3)/4 = 6 groups, the last holding 2.
        return string.Join(" ", Enumerable.Range(0, (s.Length + 3) / 4)
            .Select(i => s.Substring(i * 4, Math.Min(4, s.Length - i * 4))));
    }
}
