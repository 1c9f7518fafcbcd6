// Stand-in for the NuGet package ZUGFeRD-csharp (s2industries.ZUGFeRD), written from its callers in
// ERechnung.Export (ERechnungErzeuger.cs, ERechnungPruefer.cs/.2.cs): parties, lines and tax groups.
namespace s2industries.ZUGFeRD;

/// <summary>Verkäufer oder Käufer (BG-4/BG-7) mit Anschrift.</summary>
public sealed class Party
{
   public string? Name { get; internal init; }
   internal string? Postcode { get; init; }
   internal string? City { get; init; }
   internal string? Street { get; init; }
   internal CountryCodes? Country { get; init; }
   internal string? ID { get; init; }
   internal string? GlobalID { get; init; }
   internal string? LegalOrganizationID { get; init; }
   internal string? Description { get; init; }
}

/// <summary>Steuerregistrierung einer Partei (USt-IdNr. oder Steuernummer).</summary>
public sealed class TaxRegistration
{
   internal string No { get; init; } = "";
   internal TaxRegistrationSchemeID SchemeID { get; init; }
}

/// <summary>Rechnungsposition (BG-25).</summary>
public sealed class TradeLineItem
{
   internal string LineID { get; init; } = "";
   internal string? Name { get; init; }
   internal string? Description { get; init; }
   internal string? SellerAssignedID { get; init; }
   internal decimal NetUnitPrice { get; init; }
   internal decimal BilledQuantity { get; init; }
   internal QuantityCodes UnitCode { get; init; }
   internal TaxTypes TaxType { get; init; }
   /// <summary>BT-131 Nettobetrag der Position.</summary>
   public decimal? LineTotalAmount { get; internal set; }
   public TaxCategoryCodes? TaxCategoryCode { get; internal set; }
   public decimal TaxPercent { get; internal set; }
   internal List<Abzug> Abzuege { get; } = [];

   /// <summary>Nachlass auf die Position (BG-27): Basis, Betrag, Prozentsatz und Grund.</summary>
   public void AddSpecifiedTradeAllowance(CurrencyCodes currency, decimal basisAmount, decimal actualAmount, decimal? chargePercentage, string reason)
      => Abzuege.Add(new Abzug(basisAmount, actualAmount, chargePercentage, reason));

   // The currency of a line allowance is that of the invoice; CII writes no currencyID there.
   internal sealed record Abzug(decimal Basis, decimal Betrag, decimal? Prozent, string? Grund);
}

/// <summary>Umsatzsteuer-Aufschlüsselung je Kategorie und Satz (BG-23).</summary>
public sealed class Tax
{
   public decimal BasisAmount { get; internal set; }
   public decimal Percent { get; internal set; }
   public decimal TaxAmount { get; internal set; }
   public TaxCategoryCodes? CategoryCode { get; internal set; }
   internal TaxTypes TypeCode { get; init; }
   internal TaxExemptionReasonCodes? ExemptionReasonCode { get; init; }
   internal string? ExemptionReason { get; init; }
}
