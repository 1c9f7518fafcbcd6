/*
 * Turns one parsed invoice into an ordered list of display blocks that screen and print both
 * render. Build appends them in a fixed sequence: header facts, party cards, references, the
 * line-item table, invoice-level allowances and charges, the tax breakdown, totals, payment terms,
 * one tile per payment means, notes, attachments and technical data, with check results last on
 * screen only. Private helpers build party cards, reason texts and price units, and SchemeName
 * maps identifier scheme codes to labels. Add drops any row whose value is blank, so callers pass
 * "" for nulls and missing fields never show up as empty rows.
 */
namespace Pelvonor.ERechnung;

/// <summary>
/// Aufbereitung des parsten Modells (<see cref="Invoice"/>) in Abschnitte ("Blöcke") und
/// In-Viewer-Prüfungen (<see cref="CheckResult"/>) – Beträge, Termine und Codes als
/// Anzeige-Text, damit Oberfläche und Ausdruck dieselbe Aufbereitung nutzen.
/// </summary>
public static class InvoicePresenter
{
    /// <summary>Bezeichnung einer in XRechnung-Parteien verwendeten Kennungs-/Adress-Kategorie (z. B. "0088" = GLN, "EM" = E-Mail).</summary>
    public static string SchemeName(string scheme) => (scheme ?? "").Trim().ToUpperInvariant() switch
    {
        "EM" => "E-Mail",
        "0204" => "Leitweg-ID",
        "9930" => "USt-IdNr. (DE)",
        "0088" => "GLN",
        "0060" => "DUNS",
        "0160" => "GTIN",
        "0021" => "SWIFT-BIC",
        "9918" => "IBAN",
        "0190" => "OIN (NL)",
        "9906" => "USt-IdNr. (IT)",
        "9925" => "USt-IdNr. (BE)",
        "9957" => "USt-IdNr. (FR)",
        "0209" => "GS1",
        "SEPA" => "Gläubiger-ID (SEPA)",
        "VA" => "USt-IdNr.",
        "FC" => "Steuernummer",
        "" => "",
        var s => s,
    };

    /// <summary>Baut die Darstellungs-Blöcke. <paramref name="checks"/> wird (falls angegeben) als Block am Ende eingefügt; <paramref name="forPrint"/> laesst den Prüfungs-Block weg.</summary>
    public static List<Block> Build(Invoice inv, List<CheckResult>? checks = null, bool forPrint = false)
    {
        // The currency may be null; it is passed through to the Fmt calls, and the table footnote
        // shows "?" in its place.
        var cur = inv.Currency;
        var blocks = new List<Block>();

        // ---- Kopfdaten --------------------------------------------------------------
        string docTitle = Catalogs.InvoiceTypeName(inv.TypeCode, inv.IsCreditNote);
        // Each fact goes through Add, so an absent date or currency simply produces no row rather
        // than an empty one.
        var facts = new List<(string Label, string Value)>();
        Add(facts, "Rechnungsdatum", Fmt.Date(inv.IssueDate));
        Add(facts, "Fälligkeitsdatum", Fmt.Date(inv.DueDate));
        Add(facts, "Liefer-/Leistungsdatum", Fmt.Date(inv.DeliveryDate));
        Add(facts, "Leistungszeitraum", Fmt.Period(inv.PeriodStart, inv.PeriodEnd));
        // The row shows the same catalog name as the title, followed by the raw type code in
        // parentheses, and only when a code exists.
        Add(facts, "Dokumenttyp", string.IsNullOrWhiteSpace(inv.TypeCode) ? "" : $"{Catalogs.InvoiceTypeName(inv.TypeCode, inv.IsCreditNote)} ({inv.TypeCode})");
        Add(facts, "Währung", inv.Currency ?? "");
        // A tax currency row appears only when one is set and differs from the invoice currency.
        if (!string.IsNullOrWhiteSpace(inv.TaxCurrency) && inv.TaxCurrency != inv.Currency) Add(facts, "Steuerwährung", inv.TaxCurrency);
        // An empty profile name becomes null, so the header gets no rubric for profiles the
        // catalog does not name.
        string? rubric = string.IsNullOrEmpty(Catalogs.ProfileName(inv.CustomizationId)) ? null : Catalogs.ProfileName(inv.CustomizationId);
        blocks.Add(new HeaderBlock(docTitle, inv.Number ?? "(ohne Nummer)", rubric, facts));

        // ---- Verkäufer / Käufer -----------------------------------------------------
        var parties = new List<PartyCard>
        {
            PartyCardOf("Verkäufer", inv.Seller, seller: true),
            PartyCardOf("Käufer", inv.Buyer, seller: false)
        };
        // The delivery address is added whenever present, but payee and tax representative are
        // added only when not IsEmpty.
        var extraParties = new List<PartyCard>();
        if (inv.ShipTo is { } shp) extraParties.Add(PartyCardOf("Lieferanschrift", shp, seller: false));
        if (inv.Payee is { IsEmpty: false } pay) extraParties.Add(PartyCardOf("Abweichender Zahlungsempfänger", pay, seller: true));
        if (inv.TaxRepresentative is { IsEmpty: false } tr) extraParties.Add(PartyCardOf("Steuerbevollmächtigter des Verkäufers", tr, seller: true));
        blocks.Add(new PartiesBlock(parties, extraParties));

        // ---- Referenzen im Kontext (BT-10, BT-13 … BT-19) ---------------------------
        var refs = new List<(string Label, string Value)>();
        Add(refs, "Leitweg-ID / Käuferreferenz", inv.BuyerReference ?? "");
        Add(refs, "Bestellnummer (Käufer)", inv.OrderReference ?? "");
        Add(refs, "Auftragsnummer (Verkäufer)", inv.SalesOrderReference ?? "");
        Add(refs, "Vertragsnummer", inv.ContractReference ?? "");
        Add(refs, "Projektnummer", inv.ProjectReference ?? "");
        Add(refs, "Kostenstelle / Buchungskonto", inv.AccountingCost ?? "");
        // Extra references keep their own label, and a reference with a date gets " vom " plus the
        // formatted date appended to its value.
        foreach (var r in inv.References) Add(refs, r.Label, r.Value + (r.Date is { } rd ? " vom " + Fmt.Date(rd) : ""));
        // The block is omitted when every reference is blank.
        if (refs.Count > 0) blocks.Add(new KeyValueBlock("Referenzen", refs));

        // ---- Positionen -------------------------------------------------------------
        if (inv.Lines.Count > 0)
        {
            // Seven columns whose order must match the cell array built per row below; the
            // description column gets the largest width value.
            var cols = new List<Col>
            {
                new("Pos.", 0.7, Align.Left), new("Bezeichnung", 4.6, Align.Left), new("Menge", 1.1, Align.Right),
                new("Einheit", 1.1, Align.Left), new("Einzelpreis", 1.45, Align.Right), new("USt", 0.9, Align.Right),
                new("Netto", 1.5, Align.Right)
            };
            var rows = new List<Row>();
            foreach (var line in inv.Lines)
            {
                // Collects detail lines shown beneath the row, all muted except a secondary
                // description.
                var l = new List<(string, Emph)>();
                // The name is preferred as the main text, and the description is used only when
                // the name is blank.
                var desc = string.IsNullOrWhiteSpace(line.Name) ? (line.Description ?? "") : line.Name!;
                // The description becomes a detail line only when a name already fills the main
                // cell, so it never appears twice.
                if (!string.IsNullOrWhiteSpace(line.Name) && !string.IsNullOrWhiteSpace(line.Description))
                    l.Add((line.Description!, Emph.Normal));
                if (!string.IsNullOrWhiteSpace(line.SellerItemId)) l.Add(("Artikelnr. Verkäufer: " + line.SellerItemId, Emph.Muted));
                if (!string.IsNullOrWhiteSpace(line.BuyerItemId)) l.Add(("Artikelnr. Käufer: " + line.BuyerItemId, Emph.Muted));
                if (!string.IsNullOrWhiteSpace(line.StandardItemId))
                    l.Add(((string.IsNullOrWhiteSpace(line.StandardItemScheme) ? "Standardartikelnr." : SchemeName(line.StandardItemScheme)) + ": " + line.StandardItemId, Emph.Muted));
                if (line.PeriodStart is not null || line.PeriodEnd is not null)
                    l.Add(("Zeitraum: " + Fmt.Period(line.PeriodStart, line.PeriodEnd), Emph.Muted));
                if (!string.IsNullOrWhiteSpace(line.OrderLineReference)) l.Add(("Bestellposition: " + line.OrderLineReference, Emph.Muted));
                if (!string.IsNullOrWhiteSpace(line.AccountingCost)) l.Add(("Buchungskonto/Kostenstelle: " + line.AccountingCost, Emph.Muted));
                if (!string.IsNullOrWhiteSpace(line.OriginCountry)) l.Add(("Herkunftsland: " + Catalogs.CountryName(line.OriginCountry), Emph.Muted));
                foreach (var (k, v) in line.Properties) l.Add((k + ": " + v, Emph.Muted));
                foreach (var a in line.AllowanceCharges) l.Add((AcText(a, cur, true), Emph.Muted));
                // A list price line appears only when both prices are known and differ, for
                // example gross 12 against net 10; equal prices add nothing.
                if (line.GrossUnitPrice is not null && line.UnitPrice is not null && line.GrossUnitPrice != line.UnitPrice)
                    l.Add(("Listenpreis " + Fmt.Price(line.GrossUnitPrice, cur) + " je " + PriceUnit(line), Emph.Muted));
                // Only a positive base quantity other than 1 is shown, so a base of 100 adds
                // "Preis bezogen auf 100" plus the unit, while null, zero or 1 add nothing.
                if (line.PriceBaseQuantity is { } pbq && pbq > 0 && pbq != 1)
                    l.Add(("Preis bezogen auf " + Fmt.Qty(line.PriceBaseQuantity) + " " + Catalogs.UnitName(line.UnitCode), Emph.Muted));
                if (!string.IsNullOrWhiteSpace(line.Note)) l.Add(("Hinweis: " + line.Note, Emph.Muted));
                if (!string.IsNullOrWhiteSpace(line.VatExemptionReason)) l.Add(("Steuerbefreiung: " + line.VatExemptionReason, Emph.Muted));
                // The tax cell is empty when neither category nor rate is set, shows only the rate
                // for category S or a missing category, and otherwise shows rate then category;
                // Trim drops the leading space when the rate formats to nothing.
                var st = string.IsNullOrEmpty(line.VatCategory) && line.VatRate is null ? "" : (line.VatCategory is "" or "S" or null) ? Fmt.Percent(line.VatRate) : (Fmt.Percent(line.VatRate) + " " + line.VatCategory).Trim();
                // A line is expandable when another line names its Id as parent; an empty Id is
                // excluded so lines without an Id never match. This scans all lines for every
                // line.
                bool hasKids = inv.Lines.Any(x => x.ParentId == line.Id && !string.IsNullOrEmpty(line.Id));
                // Rows stay in source order; a line counts as a child whenever it has any
                // ParentId, and the unit price is formatted without a currency since the footnote
                // states it.
                rows.Add(new Row(new[] { line.Id, desc, Fmt.Qty(line.Quantity), Catalogs.UnitName(line.UnitCode), Fmt.Price(line.UnitPrice), st, Fmt.Money(line.LineNet) },
                    l, IsChild: !string.IsNullOrEmpty(line.ParentId), Expandable: hasKids));
            }
            // The footnote adds the currency symbol in parentheses only when the catalog returns a
            // non-empty symbol that differs from the code itself.
            blocks.Add(new TableBlock("Positionen", cols, rows, $"Alle Beträge in {cur ?? "?"}" + (Catalogs.CurrencySymbol(cur) is { Length: > 0 } sym && sym != cur ? $" ({sym})" : "") + ". Einzelpreise netto."));
        }

        // ---- Nachlässe und Zuschläge (Rechnungsebene) -------------------------------
        if (inv.AllowanceCharges.Count > 0)
        {
            var cols = new List<Col> { new("Art", 1.2, Align.Left), new("Grund", 4.2, Align.Left), new("USt", 1.0, Align.Right), new("Betrag", 1.6, Align.Right) };
            // Allowances get a minus sign in front of the amount and charges none; the tax cell is
            // filled only when a category or rate is given, and rows carry no detail lines.
            var rows = inv.AllowanceCharges.Select(a => new Row(new[]
            {
                a.IsCharge ? "Zuschlag" : "Nachlass",
                GrundText(a),
                a.VatCategory is not null || a.VatRate is not null ? Fmt.Percent(a.VatRate) : "",
                (a.IsCharge ? "" : "−") + Fmt.Money(a.Amount)
            }, new List<(string, Emph)>())).ToList();
            blocks.Add(new TableBlock("Nachlässe und Zuschläge (Rechnungsebene)", cols, rows));
        }

        // ---- UST-Aufschlüsselung ---------------------------------------------------
        if (inv.VatBreakdown.Count > 0)
        {
            var cols = new List<Col> { new("Steuerkategorie", 3.2, Align.Left), new("Steuersatz", 1.2, Align.Right), new("Bemessungsgrundlage", 1.9, Align.Right), new("USt-Betrag", 1.5, Align.Right) };
            var rows = inv.VatBreakdown.Select(v =>
            {
                var hints = new List<(string, Emph)>();
                if (!string.IsNullOrWhiteSpace(v.ExemptionReason)) hints.Add(("Grund: " + v.ExemptionReason, Emph.Muted));
                if (!string.IsNullOrWhiteSpace(v.ExemptionReasonCode)) hints.Add(("Code: " + v.ExemptionReasonCode, Emph.Muted));
                // Each category shows its catalog name with the raw code in parentheses, and
                // exemption reason and code become muted hints.
                return new Row(new[] { Catalogs.VatCategoryName(v.Category) + " (" + v.Category + ")", Fmt.Percent(v.Rate), Fmt.Money(v.Basis), Fmt.Money(v.Amount) }, hints);
            }).ToList();
            blocks.Add(new TableBlock("Umsatzsteuer-Aufschlüsselung", cols, rows));
        }

        // ---- Summen ----------------------------------------------------------------
        var totals = new List<TotalRow>();
        // Totals are listed in calculation order, and each row appears only when its value exists.
        if (inv.SumLines is not null) totals.Add(new TotalRow("Summe der Positionen (netto)", Fmt.Money(inv.SumLines, cur, true)));
        // Allowance and charge sums appear only when greater than zero, while prepaid amount and
        // rounding appear for any non-zero value, so a negative rounding keeps its own sign.
        if (inv.SumAllowances is { } allowances && allowances > 0) totals.Add(new TotalRow("Nachlässe", "−" + Fmt.Money(inv.SumAllowances, cur, true)));
        if (inv.SumCharges is { } charges && charges > 0) totals.Add(new TotalRow("Zuschläge", Fmt.Money(inv.SumCharges, cur, true)));
        if (inv.TotalNet is not null) totals.Add(new TotalRow("Nettobetrag", Fmt.Money(inv.TotalNet, cur, true), Emph.Bold));
        if (inv.TotalVat is not null) totals.Add(new TotalRow("Umsatzsteuer", Fmt.Money(inv.TotalVat, cur, true)));
        // This total is formatted in the tax currency, not the invoice currency.
        if (inv.TotalVatAccountingCurrency is not null) totals.Add(new TotalRow("Umsatzsteuer in " + inv.TaxCurrency, Fmt.Money(inv.TotalVatAccountingCurrency, inv.TaxCurrency, true)));
        if (inv.TotalGross is not null) totals.Add(new TotalRow("Bruttobetrag", Fmt.Money(inv.TotalGross, cur, true), Emph.Bold));
        if (inv.Prepaid is { } pre && pre != 0) totals.Add(new TotalRow("Bereits gezahlt", "−" + Fmt.Money(inv.Prepaid, cur, true)));
        if (inv.Rounding is { } round && round != 0) totals.Add(new TotalRow("Rundung", Fmt.Money(inv.Rounding, cur, true)));
        // Credit notes get a different label for the payable amount, which carries the accent
        // emphasis.
        if (inv.Payable is not null) totals.Add(new TotalRow(inv.IsCreditNote ? "Gutschriftsbetrag / Zahlbetrag" : "Zahlbetrag", Fmt.Money(inv.Payable, cur, true), Emph.Accent));
        // No totals block is added when none of the amounts is present.
        if (totals.Count > 0) blocks.Add(new TotalsBlock(totals));

        // ---- Zahlungsbedingungen (Freitext) -----------------------------------------
        if (!string.IsNullOrWhiteSpace(inv.PaymentTerms))
        {
            var tlines = new List<string>();
            // The free text is split at line breaks, empty entries are dropped and each part is
            // trimmed, which also removes a trailing carriage return.
            if (!string.IsNullOrWhiteSpace(inv.PaymentTerms)) tlines.AddRange(inv.PaymentTerms.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()));
            // The due date is repeated here even though it also appears among the header facts.
            if (inv.DueDate is not null) tlines.Add("Fälligkeitsdatum: " + Fmt.Date(inv.DueDate));
            blocks.Add(new TextSectionBlock("Zahlungsbedingungen", tlines));
        }

        // ---- Zahlungsarten (eine Kachel je Zahlungsart) ----
        int pmIdx = 0;
        foreach (var pm in inv.PaymentMeans)
        {
            pmIdx++;
            var facts2 = new List<(string Label, string Value)>();
            var meansName = Catalogs.PaymentMeansName(pm.Code, pm.CodeText);
            // With two means the titles read "Zahlungsart 1: …" and "Zahlungsart 2: …"; with one
            // it is just "Zahlungsart: …".
            var title2 = inv.PaymentMeans.Count > 1 ? $"Zahlungsart {pmIdx}: {meansName}" : "Zahlungsart: " + meansName;
            if (!string.IsNullOrWhiteSpace(pm.Code)) title2 += " (Code " + pm.Code + ")";
            Add(facts2, "Kontoinhaber", pm.AccountName ?? "");
            Add(facts2, "IBAN", Fmt.Iban(pm.Iban));
            Add(facts2, "BIC", pm.Bic ?? "");
            Add(facts2, "Bank", pm.BankName ?? "");
            // The payment ID is preferred, and the invoice's creditor reference is used only when
            // the payment means has none.
            Add(facts2, "Verwendungszweck", pm.PaymentId ?? inv.CreditorReference ?? "");
            Add(facts2, "Mandatsreferenz", pm.MandateId ?? "");
            Add(facts2, "Konto des Zahlungspflichtigen (IBAN)", Fmt.Iban(pm.PayerIban));
            Add(facts2, "Karte", pm.CardNumber ?? "");
            Add(facts2, "Karteninhaber", pm.CardHolder ?? "");
            Add(facts2, "Hinweis", pm.Information ?? "");
            // Codes 49 and 59 get a note telling the reader the amount is collected by direct
            // debit and must not be transferred as well.
            string? payNote = pm.Code is "49" or "59" ? "Der Betrag wird per Lastschrift eingezogen – bitte nicht zusätzlich überweisen." : null;
            blocks.Add(new KeyValueBlock(title2, facts2, payNote));
        }

        // ---- Hinweise ---------------------------------------------------------------
        if (inv.Notes.Count > 0) blocks.Add(new TextSectionBlock("Hinweise", inv.Notes.ToList()));

        // ---- Anlagen ----------------------------------------------------------------
        if (inv.Attachments.Count > 0) blocks.Add(new AttachmentsBlock(inv.Attachments));

        // ---- technische Angaben -----------------------------------------------------
        var tech = new List<(string, string)>();
        // Any syntax other than UBL is shown as CII; for UBL the root element name is added in
        // parentheses.
        Add(tech, "Format", inv.Syntax == InvoiceSyntax.Ubl ? "UBL 2.1 (" + inv.RootElement + ")" : "UN/CEFACT CII (CrossIndustryInvoice)");
        Add(tech, "Profil", Catalogs.ProfileName(inv.CustomizationId));
        Add(tech, "Customization-ID", inv.CustomizationId ?? "");
        Add(tech, "Geschäftsprozess", inv.ProfileId ?? "");
        Add(tech, "Quelle", inv.SourceKind ?? "");
        Add(tech, "Datei", inv.SourceFile ?? "");
        // The technical block is always added, and its Format row is never blank.
        blocks.Add(new KeyValueBlock("Technische Angaben", tech));

        // Check results come last and only on screen; printing leaves them out even when they are
        // passed in.
        if (checks is not null && !forPrint) blocks.Add(new ChecksBlock(checks));
        return blocks;
    }

    /// <summary>
    /// Falls back to the word "Einheit" when the unit code has no catalog name.
    /// </summary>
    private static string PriceUnit(InvoiceLine l) => string.IsNullOrEmpty(Catalogs.UnitName(l.UnitCode)) ? "Einheit" : Catalogs.UnitName(l.UnitCode);

    /// <summary>
    /// Builds the reason text from parts joined with " · ": free-text reason, otherwise the catalog
    /// name of the reason code, then the percentage with an optional base amount, then the raw
    /// code, so a code appears even when its name was already used. With no parts the result is
    /// "–", which AcText treats as no reason.
    /// </summary>
    private static string GrundText(AllowanceCharge a)
    {
        var teile = new List<string>();
        var katalogname = Catalogs.AllowanceReasonName(a.ReasonCode);
        if (!string.IsNullOrWhiteSpace(a.Reason)) teile.Add(a.Reason!);
        else if (katalogname.Length > 0) teile.Add(katalogname);
        if (a.Percent is { } p) teile.Add(Fmt.Percent(p) + (a.BaseAmount is { } bb ? " auf " + Fmt.Money(bb) : ""));
        if (!string.IsNullOrWhiteSpace(a.ReasonCode)) teile.Add("Code " + a.ReasonCode);
        return teile.Count == 0 ? "–" : string.Join(" · ", teile);
    }

    /// <summary>
    /// Formats one allowance or charge as prefix, a minus sign for allowances, and the amount with
    /// currency, adding the reason in parentheses unless GrundText returned the "–" placeholder.
    /// </summary>
    private static string AcText(AllowanceCharge a, string? cur, bool line)
        => (a.IsCharge ? "Zuschlag: " : "Nachlass: ") + (a.IsCharge ? "" : "−") + Fmt.Money(a.Amount, cur, true) + (GrundText(a) == "–" ? "" : " (" + GrundText(a) + ")");

    /// <summary>
    /// Null, empty and whitespace values are dropped, so every list built through Add contains only
    /// rows that have something to show.
    /// </summary>
    private static void Add(List<(string, string)> l, string label, string value)
        { if (!string.IsNullOrWhiteSpace(value)) l.Add((label, value)); }

    /// <summary>
    /// Builds a party card: name and address lines with emphasis first, then labelled identifiers
    /// and contacts, all blanks skipped.
    /// </summary>
    private static PartyCard PartyCardOf(string title, Party p, bool seller)
    {
        var lines = new List<(string Text, Emph Emphasis)>();
        var name = p.DisplayName;
        if (!string.IsNullOrWhiteSpace(name)) lines.Add((name!, Emph.Bold));
        // The trade name is shown only when it differs, compared ordinally, from the display name.
        if (!string.IsNullOrWhiteSpace(p.TradeName) && !string.Equals(p.TradeName, name, StringComparison.Ordinal)) lines.Add(("Handelsname: " + p.TradeName, Emph.Muted));
        foreach (var st in new[] { p.Street, p.Street2, p.Street3 }) if (!string.IsNullOrWhiteSpace(st)) lines.Add((st!, Emph.Normal));
        // Postcode and city are joined with a space, leaving out whichever is blank.
        var cityLine = string.Join(" ", new[] { p.PostCode, p.City }.Where(x => !string.IsNullOrWhiteSpace(x)));
        if (!string.IsNullOrWhiteSpace(cityLine)) lines.Add((cityLine, Emph.Normal));
        if (!string.IsNullOrWhiteSpace(p.Subdivision)) lines.Add((p.Subdivision!, Emph.Normal));
        if (!string.IsNullOrWhiteSpace(p.CountryCode)) lines.Add((Catalogs.CountryName(p.CountryCode), Emph.Normal));
        if (!string.IsNullOrWhiteSpace(p.Description)) lines.Add((p.Description!, Emph.Muted));
        var facts = new List<(string, string)>();
        Add(facts, "USt-IdNr.", p.VatId);
        Add(facts, "Steuernummer", p.TaxNumber);
        // The register number label includes the scheme's readable name when a scheme is given.
        if (!string.IsNullOrWhiteSpace(p.LegalId)) Add(facts, string.IsNullOrWhiteSpace(p.LegalIdScheme) ? "Registernr." : "Registernr. (" + SchemeName(p.LegalIdScheme) + ")", p.LegalId);
        foreach (var id in p.Identifiers) Add(facts, string.IsNullOrWhiteSpace(id.Scheme) ? "Kennung" : SchemeName(id.Scheme), id.Id);
        Add(facts, "Ansprechpartner", p.ContactName);
        Add(facts, "Telefon", p.ContactPhone);
        Add(facts, "E-Mail", p.ContactEmail);
        // An electronic address is skipped only when its scheme is EM and it matches the contact
        // email ignoring case, which avoids listing the same email twice; non-email addresses show
        // their raw scheme code, not SchemeName.
        if (!string.IsNullOrWhiteSpace(p.EndpointId) && (p.EndpointScheme != "EM" || !string.Equals(p.EndpointId, p.ContactEmail, StringComparison.OrdinalIgnoreCase)))
            Add(facts, p.EndpointScheme == "EM" ? "E-Mail (elektr. Adresse)" : ("Elektronische Adresse" + (p.EndpointScheme is { Length: > 0 } s ? " (" + s + ")" : "")), p.EndpointId);
        return new PartyCard(title, lines, facts);
    }
}
