/*
 * Defines the invoice model that the UBL and CII parsers both fill: an Invoice with its parties,
 * lines, document-level allowances and charges, VAT breakdown, payment means, notes, references
 * and attachments. Amounts are nullable decimals, so a value absent from the XML stays
 * distinguishable from zero. Collections are created empty and are get-only, so they are filled in
 * place rather than replaced.
 */
using System.IO;

namespace Pelvonor.ERechnung;

/// <summary>
/// Used both on the document and on single lines; IsCharge tells a surcharge from an allowance.
/// </summary>
public sealed class AllowanceCharge
{
    public bool IsCharge { get; set; }
    public decimal Amount { get; set; }
    public decimal? BaseAmount { get; set; }
    public decimal? Percent { get; set; }
    public string Reason { get; set; }
    public string ReasonCode { get; set; }
    public string VatCategory { get; set; }
    public decimal? VatRate { get; set; }
}

public sealed class InvoiceLine
{
    public string Id { get; set; } = "";
    public string Note { get; set; }
    public string ParentId { get; set; }
    public string Status { get; set; }
    /// <summary>
    /// Lines with status DETAIL or INFORMATION, in any letter case, count as detail lines; any
    /// other status, or none, does not.
    /// </summary>
    public bool IsDetail => string.Equals(Status, "DETAIL", StringComparison.OrdinalIgnoreCase)
                         || string.Equals(Status, "INFORMATION", StringComparison.OrdinalIgnoreCase);
    public string Name { get; set; }
    public string Description { get; set; }
    public string SellerItemId { get; set; }
    public string BuyerItemId { get; set; }
    public string StandardItemId { get; set; }
    public string StandardItemScheme { get; set; }
    public decimal? Quantity { get; set; }
    public string UnitCode { get; set; }
    public decimal? UnitPrice { get; set; }
    public decimal? PriceBaseQuantity { get; set; }
    public decimal? GrossUnitPrice { get; set; }
    public decimal? LineNet { get; set; }
    public string VatCategory { get; set; }
    public decimal? VatRate { get; set; }
    public string VatExemptionReason { get; set; }
    public List<AllowanceCharge> AllowanceCharges { get; } = new();
    public DateTime? PeriodStart { get; set; }
    public DateTime? PeriodEnd { get; set; }
    public string OrderLineReference { get; set; }
    public string AccountingCost { get; set; }
    /// <summary>
    /// A list of pairs rather than a dictionary, so repeated property names are all kept in their
    /// order.
    /// </summary>
    public List<KeyValuePair<string, string>> Properties { get; } = new();
    public string OriginCountry { get; set; }
}

public sealed class VatBreakdownEntry
{
    public string Category { get; set; }
    public decimal? Rate { get; set; }
    public decimal? Basis { get; set; }
    public decimal? Amount { get; set; }
    public string ExemptionReason { get; set; }
    public string ExemptionReasonCode { get; set; }
}

public sealed class PaymentMeans
{
    public string Code { get; set; }
    public string CodeText { get; set; }
    public string PaymentId { get; set; }
    public string Iban { get; set; }
    public string Bic { get; set; }
    public string BankName { get; set; }
    public string AccountName { get; set; }
    public string PayerIban { get; set; }
    public string MandateId { get; set; }
    public string CardNumber { get; set; }
    public string CardHolder { get; set; }
    public string Information { get; set; }        // Verwendungszweck
}

public sealed class InvoiceAttachment
{
    public string Id { get; set; }
    public string TypeCode { get; set; }
    public string Description { get; set; }
    public string FileName { get; set; }
    public string MimeType { get; set; }
    public byte[] Data { get; set; }
    public string Uri { get; set; }

    /// <summary>
    /// Uses FileName when present; otherwise Id, or Anlage when Id is blank, plus an extension from
    /// the MIME type. Example: FileName blank, Id A1 and MimeType application/pdf give A1.pdf; all
    /// three blank give Anlage.bin.
    /// </summary>
    public string SuggestedFileName =>
        !string.IsNullOrWhiteSpace(FileName)
            ? Sanitize(FileName)
            : Sanitize(!string.IsNullOrWhiteSpace(Id) ? Id : "Anlage") + ExtFromMime(MimeType);

    private static string Sanitize(string s)
    {
        // Every character the platform forbids in file names becomes an underscore, so a/b.pdf
        // turns into a_b.pdf.
        foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        return s;
    }
    /// <summary>
    /// The whole string is matched case-insensitively. A value with parameters, such as text/xml;
    /// charset=utf-8, an unknown type or null all give .bin.
    /// </summary>
    private static string ExtFromMime(string m) => (m ?? "").ToLowerInvariant() switch
    {
        "application/pdf" => ".pdf",
        "image/png" => ".png",
        "image/jpeg" => ".jpg",
        "text/csv" => ".csv",
        "application/xml" or "text/xml" => ".xml",
        "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" => ".xlsx",
        "application/vnd.oasis.opendocument.spreadsheet" => ".ods",
        _ => ".bin",
    };
}

public sealed record DocReference(string Label, string Value, DateTime? Date = null);

public sealed class Invoice
{
    public InvoiceSyntax Syntax { get; set; }
    public bool IsCreditNote { get; set; }
    public string CustomizationId { get; set; }
    public string ProfileId { get; set; }
    public string Number { get; set; }
    public DateTime? IssueDate { get; set; }
    public DateTime? DueDate { get; set; }
    public DateTime? DeliveryDate { get; set; }
    public DateTime? PeriodStart { get; set; }
    public DateTime? PeriodEnd { get; set; }
    public string TypeCode { get; set; }
    public string Currency { get; set; }
    public string TaxCurrency { get; set; }

    public string BuyerReference { get; set; }
    public string OrderReference { get; set; }
    public string SalesOrderReference { get; set; }
    public string ContractReference { get; set; }
    public string ProjectReference { get; set; }
    public string AccountingCost { get; set; }
    /// <summary>
    /// Seller and Buyer start as empty Party objects, so they are not null by default, while Payee,
    /// ShipTo and TaxRepresentative stay null unless set.
    /// </summary>
    public Party Seller { get; set; } = new Party();
    public Party Buyer { get; set; } = new Party();
    public Party Payee { get; set; }
    public Party ShipTo { get; set; }
    public Party TaxRepresentative { get; set; }

    public List<InvoiceLine> Lines { get; } = new();
    public List<AllowanceCharge> AllowanceCharges { get; } = new();
    public List<VatBreakdownEntry> VatBreakdown { get; } = new();
    public List<PaymentMeans> PaymentMeans { get; } = new();
    public List<string> Notes { get; } = new();
    public List<DocReference> References { get; } = new();
    public List<InvoiceAttachment> Attachments { get; } = new();

    public string PaymentTerms { get; set; }
    public string DirectDebitMandateId { get; set; }
    public string CreditorReference { get; set; }

    // Summen
    public decimal? SumLines { get; set; }
    /// <summary>
    /// The totals are plain stored values and nothing in this class derives one from another, so
    /// Payable stays null even when TotalGross and Prepaid are set.
    /// </summary>
    public decimal? SumAllowances { get; set; }
    public decimal? SumCharges { get; set; }
    public decimal? TotalNet { get; set; }
    public decimal? TotalVat { get; set; }
    public decimal? TotalVatAccountingCurrency { get; set; }
    public decimal? TotalGross { get; set; }
    public decimal? Prepaid { get; set; }
    public decimal? Rounding { get; set; }
    public decimal? Payable { get; set; }

    // Sonstiges
    public string SourceFile { get; set; }
    /// <summary>
    /// Together with SourceFile, these are filled by InvoiceReader.Load after parsing;
    /// EmbeddedXmlName is set only for PDF input.
    /// </summary>
    public string SourceKind { get; set; }
    public string EmbeddedXmlName { get; set; }
    public string RootElement { get; set; }
}
