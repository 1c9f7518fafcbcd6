/*
 * Turns a UBL Invoice or CreditNote XML tree into an Invoice object in a single pass. Parse reads
 * the header fields, references, parties, delivery, payment means, document-level allowances and
 * charges, tax totals, monetary totals, lines and attached documents, in that order. ParseParty,
 * FillAddress, ParseAc and ParseLine each build one model object from a sub-element and share no
 * state, so Parse is the only entry point. Amounts and dates are stored as read; no totals are
 * recalculated or cross-checked here.
 */
using System.Xml.Linq;

namespace Pelvonor.ERechnung;

/// <summary>Parser für UBL 2.1 Invoice/CreditNote (Peppol BIS, XRechnung UBL).</summary>
internal static class UblParser
{
    /// <summary>
    /// Expects the document root element. Whether the document is a credit note depends only on the
    /// root's local name being CreditNote; the namespace is not consulted.
    /// </summary>
    public static Invoice Parse(XElement root)
    {
        var inv = new Invoice { Syntax = InvoiceSyntax.Ubl, RootElement = root.Name.LocalName };
        inv.IsCreditNote = root.Name.LocalName == "CreditNote";
        inv.CustomizationId = X.T(root, "CustomizationID");
        inv.ProfileId = X.T(root, "ProfileID");
        inv.Number = X.T(root, "ID");
        inv.IssueDate = X.ParseDate(X.T(root, "IssueDate"));
        inv.DueDate = X.ParseDate(X.T(root, "DueDate"));
        // The type code element that matches the root kind is tried first, then either name, so a
        // credit note that carries InvoiceTypeCode still gets a code.
        inv.TypeCode = X.T(root, inv.IsCreditNote ? "CreditNoteTypeCode" : "InvoiceTypeCode")
                       ?? X.T(root, "InvoiceTypeCode") ?? X.T(root, "CreditNoteTypeCode");
        inv.Currency = X.T(root, "DocumentCurrencyCode");
        inv.TaxCurrency = X.T(root, "TaxCurrencyCode");
        inv.BuyerReference = X.T(root, "BuyerReference");
        inv.AccountingCost = X.T(root, "AccountingCost");
        // Notes for which Txt yields null are skipped, so Notes holds only notes that have text.
        foreach (var n in X.Kids(root, "Note")) { var t = X.Txt(n); if (t != null) inv.Notes.Add(t); }
        inv.PeriodStart = X.ParseDate(X.T(root, "InvoicePeriod", "StartDate"));
        inv.PeriodEnd = X.ParseDate(X.T(root, "InvoicePeriod", "EndDate"));
        inv.OrderReference = X.T(root, "OrderReference", "ID");
        inv.SalesOrderReference = X.T(root, "OrderReference", "SalesOrderID");
        inv.ContractReference = X.T(root, "ContractDocumentReference", "ID");
        inv.ProjectReference = X.T(root, "ProjectReference", "ID");
        // Each billing reference becomes a "Vorherige Rechnung" entry with its optional issue
        // date; references without an ID are dropped.
        foreach (var br in X.Ps(root, "BillingReference", "InvoiceDocumentReference"))
        {
            var id = X.T(br, "ID");
            if (id != null) inv.References.Add(new DocReference("Vorherige Rechnung", id, X.ParseDate(X.T(br, "IssueDate"))));
        }
        AddRef(inv, root, "DespatchDocumentReference", "Lieferschein");
        AddRef(inv, root, "ReceiptDocumentReference", "Wareneingangsbestätigung");
        AddRef(inv, root, "OriginatorDocumentReference", "Ausschreibung / Los");

        inv.Seller = ParseParty(X.P(root, "AccountingSupplierParty", "Party"));
        // ParseParty always returns a Party, an empty one when the element is missing, so Buyer is
        // never null and the null-forgiving operator only quiets the compiler.
        inv.Buyer = ParseParty(X.P(root, "AccountingCustomerParty", "Party"))!;
        // Unlike seller and buyer, payee and tax representative stay unset when their elements are
        // absent.
        var payee = X.P(root, "PayeeParty"); if (payee is not null) inv.Payee = ParseParty(payee);
        var taxRep = X.P(root, "TaxRepresentativeParty"); if (taxRep is not null) inv.TaxRepresentative = ParseParty(taxRep);

        var delivery = X.P(root, "Delivery");
        if (delivery is not null)
        {
            inv.DeliveryDate = X.ParseDate(X.T(delivery, "ActualDeliveryDate"));
            var ship = new Party { LegalName = X.T(delivery, "DeliveryParty", "PartyName", "Name") };
            var dlAddr = X.P(delivery, "DeliveryLocation", "Address");
            if (dlAddr is not null) FillAddress(ship, dlAddr);
            var dlId = X.T(delivery, "DeliveryLocation", "ID");
            // The ship-to party is kept only if it has a name, city or street. A delivery with
            // only a location ID therefore produces no ShipTo.
            if (ship.LegalName is not null || ship.City is not null || ship.Street is not null) inv.ShipTo = ship;
            // The location ID is attached only when a ShipTo exists, so in the case above the ID
            // is lost.
            if (dlId is not null && inv.ShipTo is not null) inv.ShipTo.Identifiers.Add(new PartyIdentifier(dlId, X.Attr(X.P(delivery, "DeliveryLocation", "ID"), "schemeID")));
        }

        foreach (var pm in X.Kids(root, "PaymentMeans"))
        {
            var p = new PaymentMeans
            {
                Code = X.T(pm, "PaymentMeansCode"),
                CodeText = X.Attr(X.P(pm, "PaymentMeansCode"), "name"),
                PaymentId = X.T(pm, "PaymentID"),
                Iban = X.T(pm, "PayeeFinancialAccount", "ID"),
                AccountName = X.T(pm, "PayeeFinancialAccount", "Name"),
                Bic = X.T(pm, "PayeeFinancialAccount", "FinancialInstitutionBranch", "ID"),
                BankName = X.T(pm, "PayeeFinancialAccount", "FinancialInstitutionBranch", "Name"),
                MandateId = X.T(pm, "PaymentMandate", "ID"),
                PayerIban = X.T(pm, "PaymentMandate", "PayerFinancialAccount", "ID"),
                CardNumber = X.T(pm, "CardAccount", "PrimaryAccountNumberID"),
                CardHolder = X.T(pm, "CardAccount", "HolderName"),
                Information = X.T(pm, "InstructionNote")
            };
            inv.PaymentMeans.Add(p);
            // Because of ??=, the first payment means that has a mandate ID sets the invoice-level
            // mandate, and later ones never overwrite it.
            inv.DirectDebitMandateId ??= p.MandateId;
        }
        // Payment term notes are joined with newlines, skipping those without text.
        inv.PaymentTerms = string.Join("\n", X.Ps(root, "PaymentTerms", "Note").Select(n => X.Txt(n)).Where(s => s is not null));
        // An empty result, including the case with no notes at all, is stored as null rather than
        // as an empty string.
        if (string.IsNullOrWhiteSpace(inv.PaymentTerms)) inv.PaymentTerms = null;

        foreach (var ac in X.Kids(root, "AllowanceCharge")) inv.AllowanceCharges.Add(ParseAc(ac));

        // A document may carry several TaxTotal elements. A TaxAmount whose currencyID differs
        // from the document currency is stored as accounting-currency VAT; otherwise the first
        // total wins. Example: with document currency EUR, totals of 19.00 EUR and 210.00 SEK give
        // TotalVat 19.00 and TotalVatAccountingCurrency 210.00.
        foreach (var tt in X.Kids(root, "TaxTotal"))
        {
            var taCur = X.Attr(X.P(tt, "TaxAmount"), "currencyID");
            var taxAmount = X.Dec(tt, "TaxAmount");
            if (inv.Currency != null && taCur != null && !string.Equals(taCur, inv.Currency, StringComparison.OrdinalIgnoreCase))
                inv.TotalVatAccountingCurrency = taxAmount;            // EN16931 BT-111
            else if (!inv.TotalVat.HasValue) inv.TotalVat = taxAmount;
            // Subtotals are read only from totals in the document currency, or where either
            // currency is unknown, so a second total in the tax currency does not double the
            // breakdown.
            if (taCur == null || inv.Currency == null || string.Equals(taCur, inv.Currency, StringComparison.OrdinalIgnoreCase))
                foreach (var ts in X.Kids(tt, "TaxSubtotal"))
                {
                    var cat = X.P(ts, "TaxCategory");
                    inv.VatBreakdown.Add(new VatBreakdownEntry
                    {
                        Basis = X.Dec(ts, "TaxableAmount"),
                        Amount = X.Dec(ts, "TaxAmount"),
                        Category = X.T(cat, "ID"),
                        Rate = X.Dec(cat, "Percent"),
                        ExemptionReason = X.T(cat, "TaxExemptionReason"),
                        ExemptionReasonCode = X.T(cat, "TaxExemptionReasonCode")
                    });
                }
        }
        // The monetary totals are copied field by field exactly as Dec returns them.
        var mt = X.P(root, "LegalMonetaryTotal");
        inv.SumLines = X.Dec(mt, "LineExtensionAmount");
        inv.TotalNet = X.Dec(mt, "TaxExclusiveAmount");
        inv.TotalGross = X.Dec(mt, "TaxInclusiveAmount");
        inv.SumAllowances = X.Dec(mt, "AllowanceTotalAmount");
        inv.SumCharges = X.Dec(mt, "ChargeTotalAmount");
        inv.Prepaid = X.Dec(mt, "PrepaidAmount");
        inv.Rounding = X.Dec(mt, "PayableRoundingAmount");
        inv.Payable = X.Dec(mt, "PayableAmount");

        // Lines of the type that matches the root are added first, then lines of the other type.
        // All lines are kept, but they are grouped by element name rather than kept in document
        // order.
        foreach (var li in X.Kids(root, inv.IsCreditNote ? "CreditNoteLine" : "InvoiceLine").Concat(X.Kids(root, inv.IsCreditNote ? "InvoiceLine" : "CreditNoteLine")))
            inv.Lines.Add(ParseLine(li));

        foreach (var doc in X.Kids(root, "AdditionalDocumentReference"))
        {
            var att = X.P(doc, "Attachment");
            var bin = X.P(att, "EmbeddedDocumentBinaryObject");
            var uri = X.T(att, "ExternalReference", "URI");
            var id = X.T(doc, "ID");
            var tc = X.T(doc, "DocumentTypeCode");
            var desc = X.T(doc, "DocumentDescription");
            // Each additional document has one of three outcomes. Embedded binary content becomes
            // an attachment, an external URI alone becomes a link attachment, and a bare ID
            // becomes a reference.
            if (bin is not null)
            {
                byte[]? data = null;
                // Whitespace and line breaks are removed before Base64 decoding. If decoding
                // fails, Data stays null, but the attachment is still added with its file name and
                // MIME type.
                try { data = Convert.FromBase64String(new string((bin.Value ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray())); } catch { }
                inv.Attachments.Add(new InvoiceAttachment { Id = id, TypeCode = tc, Description = desc, Data = data, FileName = X.Attr(bin, "filename"), MimeType = X.Attr(bin, "mimeType"), Uri = uri });
            }
            else if (uri != null) inv.Attachments.Add(new InvoiceAttachment { Id = id, TypeCode = tc, Description = desc, Uri = uri });
            else if (id != null) inv.References.Add(new DocReference(tc == "130" ? "Objektkennung" : desc ?? "Rechnungsbegründende Unterlage", id + (X.Attr(X.P(doc, "ID"), "schemeID") is { } sch ? " (" + sch + ")" : "")));
        }
        return inv;
    }

    /// <summary>
    /// Adds one labelled reference, without a date, for each matching child of root; elements
    /// without an ID are skipped.
    /// </summary>
    private static void AddRef(Invoice inv, XElement root, string name, string label)
    { foreach (var e in X.Kids(root, name)) { var id = X.T(e, "ID"); if (id != null) inv.References.Add(new DocReference(label, id)); } }

    /// <summary>
    /// Assigns every address field of p unconditionally, so any values set earlier are replaced.
    /// </summary>
    private static void FillAddress(Party p, XElement a)
    {
        p.Street = X.T(a, "StreetName");
        p.Street2 = X.T(a, "AdditionalStreetName");
        p.Street3 = X.T(a, "AddressLine", "Line");
        p.City = X.T(a, "CityName");
        p.PostCode = X.T(a, "PostalZone");
        p.Subdivision = X.T(a, "CountrySubentity");
        p.CountryCode = X.T(a, "Country", "IdentificationCode");
    }

    /// <summary>
    /// Accepts null and then returns an empty Party, so callers can pass an optional element
    /// directly.
    /// </summary>
    private static Party ParseParty(XElement? e)
    {
        var p = new Party();
        if (e is null) return p;
        p.TradeName = X.T(e, "PartyName", "Name");
        p.LegalName = X.T(e, "PartyLegalEntity", "RegistrationName");
        var lid = X.P(e, "PartyLegalEntity", "CompanyID");
        p.LegalId = X.Txt(lid);
        p.LegalIdScheme = X.Attr(lid, "schemeID");
        var ep = X.P(e, "EndpointID");
        p.EndpointId = X.Txt(ep);
        p.EndpointScheme = X.Attr(ep, "schemeID");
        foreach (var c in X.Ps(e, "PartyIdentification", "ID"))
        {
            var t = X.Txt(c);
            if (t != null) p.Identifiers.Add(new PartyIdentifier(t, X.Attr(c, "schemeID")));
        }
        var pa = X.P(e, "PostalAddress");
        if (pa is not null) FillAddress(p, pa);
        // Only the first CompanyID under the VAT scheme becomes VatId. The first CompanyID under
        // any other scheme, or under no scheme at all, becomes TaxNumber.
        foreach (var ts in X.Kids(e, "PartyTaxScheme"))
        {
            var cid = X.T(ts, "CompanyID");
            var sch = X.T(ts, "TaxScheme", "ID");
            if (cid != null)
            {
                if (string.Equals(sch, "VAT", StringComparison.OrdinalIgnoreCase)) p.VatId ??= cid;
                else p.TaxNumber ??= cid;
            }
        }
        // The text of the legal form element is stored in Description.
        p.Description = X.T(e, "PartyLegalEntity", "CompanyLegalForm");
        var con = X.P(e, "Contact");
        if (con is not null)
        {
            p.ContactName = X.T(con, "Name");
            p.ContactPhone = X.T(con, "Telephone");
            p.ContactEmail = X.T(con, "ElectronicMail");
        }
        return p;
    }

    private static AllowanceCharge ParseAc(XElement ac)
    {
        return new AllowanceCharge
        {
            IsCharge = string.Equals(X.T(ac, "ChargeIndicator"), "true", StringComparison.OrdinalIgnoreCase),
            Amount = X.Dec(ac, "Amount") ?? 0m,
            BaseAmount = X.Dec(ac, "BaseAmount"),
            Percent = X.Dec(ac, "MultiplierFactorNumeric"),
            Reason = X.T(ac, "AllowanceChargeReason"),
            ReasonCode = X.T(ac, "AllowanceChargeReasonCode"),
            VatCategory = X.T(ac, "TaxCategory", "ID"),
            VatRate = X.Dec(ac, "TaxCategory", "Percent")
        };
    }

    private static InvoiceLine ParseLine(XElement l)
    {
        // Invoice lines and credit note lines differ here only in the name of the quantity
        // element, so either one is accepted.
        var qty = X.P(l, "InvoicedQuantity") ?? X.P(l, "CreditedQuantity");
        var line = new InvoiceLine
        {
            Id = X.T(l, "ID") ?? "",
            Note = X.T(l, "Note"),
            Quantity = X.ParseDecimal(X.Txt(qty)),
            UnitCode = X.Attr(qty, "unitCode"),
            LineNet = X.Dec(l, "LineExtensionAmount"),
            AccountingCost = X.T(l, "AccountingCost"),
            PeriodStart = X.ParseDate(X.T(l, "InvoicePeriod", "StartDate")),
            PeriodEnd = X.ParseDate(X.T(l, "InvoicePeriod", "EndDate")),
            OrderLineReference = X.T(l, "OrderLineReference", "LineID")
        };
        var item = X.P(l, "Item");
        line.Name = X.T(item, "Name");
        line.Description = X.T(item, "Description");
        line.SellerItemId = X.T(item, "SellersItemIdentification", "ID");
        line.BuyerItemId = X.T(item, "BuyersItemIdentification", "ID");
        var sid = X.P(item, "StandardItemIdentification", "ID");
        line.StandardItemId = X.Txt(sid);
        line.StandardItemScheme = X.Attr(sid, "schemeID");
        line.OriginCountry = X.T(item, "OriginCountry", "IdentificationCode");
        var cat = X.P(item, "ClassifiedTaxCategory");
        line.VatCategory = X.T(cat, "ID");
        line.VatRate = X.Dec(cat, "Percent");
        line.VatExemptionReason = X.T(cat, "TaxExemptionReason");
        foreach (var ap in X.Kids(item, "AdditionalItemProperty"))
        {
            var nm = X.T(ap, "Name");
            // Properties without a name are skipped, and a missing value becomes an empty string.
            // Duplicate names are all kept, in document order.
            if (nm != null) line.Properties.Add(new KeyValuePair<string, string>(nm, X.T(ap, "Value") ?? ""));
        }
        var price = X.P(l, "Price");
        line.UnitPrice = X.Dec(price, "PriceAmount");
        line.PriceBaseQuantity = X.Dec(price, "BaseQuantity");
        // Line-level allowances and charges are parsed the same way as document-level ones.
        foreach (var ac in X.Kids(l, "AllowanceCharge")) line.AllowanceCharges.Add(ParseAc(ac));
        var aco = X.P(price, "AllowanceCharge");
        // Only a price-level allowance that has a BaseAmount sets GrossUnitPrice; its Amount is
        // not read, and UnitPrice keeps the net price.
        if (aco != null) { var bas = X.Dec(aco, "BaseAmount"); if (bas != null) line.GrossUnitPrice = bas; }
        return line;
    }
}
