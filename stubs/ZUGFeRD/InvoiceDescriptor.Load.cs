// Stand-in for the NuGet package ZUGFeRD-csharp (s2industries.ZUGFeRD), written from its callers in
// ERechnung.Export (ERechnungPruefer.cs/.2.cs): reads CII XML back into the members the checks use.
using System.Globalization;
using System.Xml.Linq;

namespace s2industries.ZUGFeRD;

public sealed partial class InvoiceDescriptor
{
   /// <summary>Liest eine CII-Rechnung (rsm:CrossIndustryInvoice) eines der bekannten Profile.</summary>
   /// <remarks>Missing elements stay empty (null); an unknown root, profile or malformed number or date throws.</remarks>
   public static InvoiceDescriptor Load(Stream stream)
   {
      // Only a CII root is accepted here, whereas the library's Load also reads UBL invoices and
      // ZUGFeRD 1 documents.
      var wurzel = XDocument.Load(stream).Root!;
      if (wurzel.Name != Rsm + "CrossIndustryInvoice")
         throw new InvalidDataException($"Kein CII-Dokument: Wurzelelement {wurzel.Name.LocalName}.");
      var kennung = Text(wurzel.Element(Rsm + "ExchangedDocumentContext"), "GuidelineSpecifiedDocumentContextParameter", "ID");
      if (!Kennungen.ContainsValue(kennung ?? ""))
         throw new InvalidDataException($"Unbekanntes Profil „{kennung}“.");

      var dokument = wurzel.Element(Rsm + "ExchangedDocument");
      var handel = wurzel.Element(Rsm + "SupplyChainTradeTransaction");
      var vereinbarung = Pfad(handel, "ApplicableHeaderTradeAgreement");
      var abrechnung = Pfad(handel, "ApplicableHeaderTradeSettlement");
      var summen = Pfad(abrechnung, "SpecifiedTradeSettlementHeaderMonetarySummation");
      var rechnung = new InvoiceDescriptor
      {
         Profile = Kennungen.First(k => k.Value == kennung).Key,
         InvoiceNo = Text(dokument, "ID"),
         InvoiceDate = LeseDatum(Pfad(dokument, "IssueDateTime")),
         Seller = LesePartei(Pfad(vereinbarung, "SellerTradeParty")),
         Buyer = LesePartei(Pfad(vereinbarung, "BuyerTradeParty")),
         ReferenceOrderNo = Text(vereinbarung, "BuyerReference"),
         OrderNo = Text(vereinbarung, "BuyerOrderReferencedDocument", "IssuerAssignedID"),
         ActualDeliveryDate = LeseDatum(Pfad(handel, "ApplicableHeaderTradeDelivery", "ActualDeliverySupplyChainEvent", "OccurrenceDateTime")),
         BillingPeriodStart = LeseDatum(Pfad(abrechnung, "BillingSpecifiedPeriod", "StartDateTime")),
         BillingPeriodEnd = LeseDatum(Pfad(abrechnung, "BillingSpecifiedPeriod", "EndDateTime")),
         LineTotalAmount = Dezimal(summen, "LineTotalAmount"),
         ChargeTotalAmount = Dezimal(summen, "ChargeTotalAmount"),
         AllowanceTotalAmount = Dezimal(summen, "AllowanceTotalAmount"),
         TaxBasisAmount = Dezimal(summen, "TaxBasisTotalAmount"),
         TaxTotalAmount = Dezimal(summen, "TaxTotalAmount"),
         RoundingAmount = Dezimal(summen, "RoundingAmount"),
         GrandTotalAmount = Dezimal(summen, "GrandTotalAmount"),
         TotalPrepaidAmount = Dezimal(summen, "TotalPrepaidAmount"),
         DuePayableAmount = Dezimal(summen, "DuePayableAmount")
      };
      rechnung.SellerTaxRegistration.AddRange(Kinder(Pfad(vereinbarung, "SellerTradeParty"), "SpecifiedTaxRegistration")
         .Select(r => Pfad(r, "ID")).Where(id => !string.IsNullOrWhiteSpace(id?.Value))
         .Select(id => new TaxRegistration
         {
            No = id!.Value.Trim(),
            SchemeID = Enum.TryParse((string?)id.Attribute("schemeID"), out TaxRegistrationSchemeID s) ? s : TaxRegistrationSchemeID.FC
         }));

      foreach (var zeile in Kinder(handel, "IncludedSupplyChainTradeLineItem"))
      {
         var steuer = Pfad(zeile, "SpecifiedLineTradeSettlement", "ApplicableTradeTax");
         // Each line keeps only its net total, tax category and rate, whereas the library also
         // reads name, quantity, price, unit and allowances.
         rechnung.TradeLineItems.Add(new TradeLineItem
         {
            LineTotalAmount = Dezimal(zeile, "SpecifiedLineTradeSettlement", "SpecifiedTradeSettlementLineMonetarySummation", "LineTotalAmount"),
            TaxCategoryCode = Kategorie(Text(steuer, "CategoryCode")),
            TaxPercent = Dezimal(steuer, "RateApplicablePercent") ?? 0m
         });
      }
      foreach (var steuer in Kinder(abrechnung, "ApplicableTradeTax"))
         rechnung.Taxes.Add(new Tax
         {
            BasisAmount = Dezimal(steuer, "BasisAmount") ?? 0m,
            Percent = Dezimal(steuer, "RateApplicablePercent") ?? 0m,
            TaxAmount = Dezimal(steuer, "CalculatedAmount") ?? 0m,
            CategoryCode = Kategorie(Text(steuer, "CategoryCode"))
         });
      return rechnung;
   }

   /// <summary>
   /// Only the party name is read back here, whereas the library also fills address and
   /// identifiers.
   /// </summary>
   private static Party? LesePartei(XElement? e) => e is null ? null : new Party { Name = Text(e, "Name") };

   private static TaxCategoryCodes? Kategorie(string? code) =>
      Enum.TryParse(code, out TaxCategoryCodes k) && Enum.IsDefined(k) ? k : null;

   private static IEnumerable<XElement> Kinder(XElement? e, string name) => e?.Elements(Ram + name) ?? [];

   private static XElement? Pfad(XElement? e, params string[] namen)
   {
      foreach (var name in namen)
         e = e?.Element(Ram + name);
      return e;
   }

   private static string? Text(XElement? e, params string[] namen) =>
      Pfad(e, namen)?.Value.Trim() is { Length: > 0 } t ? t : null;

   private static decimal? Dezimal(XElement? e, params string[] namen) =>
      Text(e, namen) is { } t ? decimal.Parse(t, NumberStyles.Number, CultureInfo.InvariantCulture) : null;

   /// <summary>Datum als udt:/qdt:DateTimeString im Format 102 (JJJJMMTT).</summary>
   private static DateTime? LeseDatum(XElement? e)
   {
      var text = e?.Elements().FirstOrDefault(k => k.Name.LocalName == "DateTimeString");
      if (text is null) return null;
      if ((string?)text.Attribute("format") != "102")
         throw new FormatException($"Datumsformat „{(string?)text.Attribute("format")}“ wird nicht unterstützt.");
      return DateTime.ParseExact(text.Value.Trim(), "yyyyMMdd", CultureInfo.InvariantCulture);
   }
}
