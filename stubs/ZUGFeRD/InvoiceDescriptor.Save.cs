// Stand-in for the NuGet package ZUGFeRD-csharp (s2industries.ZUGFeRD), written from its callers in
// ERechnung.Export (ERechnungErzeuger.cs): writes the invoice as UN/CEFACT CII XML (ZUGFeRD 2.3 / Factur-X / XRechnung).
using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace s2industries.ZUGFeRD;

public sealed partial class InvoiceDescriptor
{
   /// <summary>
   /// Builds the whole CII document as one in-memory XML tree from the descriptor's fields and
   /// writes it in a single pass. Unlike the library, which picks a separate writer for each
   /// ZUGFeRD version, this stub never reads the version argument and writes the same layout for
   /// every version.
   /// </summary>
   private static readonly XNamespace Rsm = "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100";
   private static readonly XNamespace Ram = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";
   private static readonly XNamespace Udt = "urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100";
   private static readonly XNamespace Qdt = "urn:un:unece:uncefact:data:standard:QualifiedDataType:100";

   /// <summary>Kennung der Spezifikation (BT-24) je Profil.</summary>
   private static readonly Dictionary<Profile, string> Kennungen = new()
   {
      [Profile.Minimum] = "urn:factur-x.eu:1p0:minimum",
      [Profile.BasicWL] = "urn:factur-x.eu:1p0:basicwl",
      [Profile.EN16931] = "urn:cen.eu:en16931:2017",
      [Profile.Extended] = "urn:cen.eu:en16931:2017#conformant#urn:factur-x.eu:1p0:extended",
      [Profile.XRechnung] = "urn:cen.eu:en16931:2017#compliant#urn:xeinkauf.de:kosit:xrechnung_3.0"
   };

   /// <summary>Schreibt die Rechnung als CII-XML (UTF-8) in den Datenstrom.</summary>
   /// <remarks>Elements follow the order of the CII D16B schema. MINIMUM and BASIC WL carry no lines.</remarks>
   public void Save(Stream stream, ZUGFeRDVersion version, Profile profile)
   {
      var wurzel = new XElement(Rsm + "CrossIndustryInvoice",
         new XAttribute(XNamespace.Xmlns + "rsm", Rsm), new XAttribute(XNamespace.Xmlns + "qdt", Qdt),
         new XAttribute(XNamespace.Xmlns + "ram", Ram), new XAttribute(XNamespace.Xmlns + "udt", Udt),
         new XElement(Rsm + "ExchangedDocumentContext",
            E("GuidelineSpecifiedDocumentContextParameter", T("ID", Kennungen[profile]))),
         new XElement(Rsm + "ExchangedDocument",
            T("ID", InvoiceNo),
            T("TypeCode", ((int)Type).ToString(CultureInfo.InvariantCulture)),
            Datum("IssueDateTime", InvoiceDate),
            notizen.Select(n => E("IncludedNote", T("Content", n)))),
         new XElement(Rsm + "SupplyChainTradeTransaction",
            profile is Profile.Minimum or Profile.BasicWL ? null : TradeLineItems.Select(Position),
            new XElement(Ram + "ApplicableHeaderTradeAgreement",
               T("BuyerReference", ReferenceOrderNo),
               Partei("SellerTradeParty", Seller, verkaeuferKontakt, verkaeuferAdresse, SellerTaxRegistration),
               Partei("BuyerTradeParty", Buyer, kaeuferKontakt, kaeuferAdresse, kaeuferRegistrierungen),
               E("BuyerOrderReferencedDocument", T("IssuerAssignedID", OrderNo))),
            new XElement(Ram + "ApplicableHeaderTradeDelivery",
               E("ActualDeliverySupplyChainEvent", Datum("OccurrenceDateTime", ActualDeliveryDate))),
            new XElement(Ram + "ApplicableHeaderTradeSettlement",
               T("CreditorReferenceID", glaeubigerId),
               T("InvoiceCurrencyCode", waehrung.ToString()),
               Zahlungsmittel(),
               Taxes.Select(Steuer),
               E("BillingSpecifiedPeriod", Datum("StartDateTime", BillingPeriodStart), Datum("EndDateTime", BillingPeriodEnd)),
               Zahlungsbedingungen(),
               E("SpecifiedTradeSettlementHeaderMonetarySummation",
                  T("LineTotalAmount", Betrag(LineTotalAmount)),
                  T("ChargeTotalAmount", Betrag(ChargeTotalAmount)),
                  T("AllowanceTotalAmount", Betrag(AllowanceTotalAmount)),
                  T("TaxBasisTotalAmount", Betrag(TaxBasisAmount)),
                  TaxTotalAmount is null ? null
                     : new XElement(Ram + "TaxTotalAmount", new XAttribute("currencyID", waehrung.ToString()), Betrag(TaxTotalAmount)),
                  T("RoundingAmount", Betrag(RoundingAmount)),
                  T("GrandTotalAmount", Betrag(GrandTotalAmount)),
                  T("TotalPrepaidAmount", Betrag(TotalPrepaidAmount)),
                  T("DuePayableAmount", Betrag(DuePayableAmount))),
               rechnungsbezuege.Select(b => E("InvoiceReferencedDocument",
                  T("IssuerAssignedID", b.Nummer),
                  b.Datum is { } d ? new XElement(Ram + "FormattedIssueDateTime", DatumText(Qdt, d)) : null)))));

      var einstellungen = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true, CloseOutput = false };
      using var schreiber = XmlWriter.Create(stream, einstellungen);
      new XDocument(new XDeclaration("1.0", "UTF-8", null), wurzel).Save(schreiber);
   }

   private static XElement Position(TradeLineItem p) =>
      E("IncludedSupplyChainTradeLineItem",
         E("AssociatedDocumentLineDocument", T("LineID", p.LineID)),
         E("SpecifiedTradeProduct", T("SellerAssignedID", p.SellerAssignedID), T("Name", p.Name), T("Description", p.Description)),
         E("SpecifiedLineTradeAgreement", E("NetPriceProductTradePrice", T("ChargeAmount", Zahl(p.NetUnitPrice, "0.00##")))),
         E("SpecifiedLineTradeDelivery",
            new XElement(Ram + "BilledQuantity", new XAttribute("unitCode", p.UnitCode.ToString()), Zahl(p.BilledQuantity, "0.####"))),
         E("SpecifiedLineTradeSettlement",
            E("ApplicableTradeTax", T("TypeCode", p.TaxType.ToString()), T("CategoryCode", p.TaxCategoryCode?.ToString()),
               Satz(p.TaxCategoryCode, p.TaxPercent)),
            p.Abzuege.Select(a => E("SpecifiedTradeAllowanceCharge",
               E("ChargeIndicator", new XElement(Udt + "Indicator", "false")),
               T("CalculationPercent", a.Prozent is { } pr ? Zahl(pr, "0.00") : null),
               T("BasisAmount", Betrag(a.Basis)),
               T("ActualAmount", Betrag(a.Betrag)),
               T("Reason", a.Grund))),
            E("SpecifiedTradeSettlementLineMonetarySummation", T("LineTotalAmount", Betrag(p.LineTotalAmount)))))!;

   private static XElement Steuer(Tax t) =>
      E("ApplicableTradeTax",
         T("CalculatedAmount", Betrag(t.TaxAmount)),
         T("TypeCode", t.TypeCode.ToString()),
         T("ExemptionReason", t.ExemptionReason),
         T("BasisAmount", Betrag(t.BasisAmount)),
         T("CategoryCode", t.CategoryCode?.ToString()),
         T("ExemptionReasonCode", t.ExemptionReasonCode?.ToString().Replace('_', '-')),
         Satz(t.CategoryCode, t.Percent))!;

   /// <summary>Steuersatz; „nicht steuerbar“ (O) trägt keinen Satz (BR-O-05, BR-O-09).</summary>
   private static XElement? Satz(TaxCategoryCodes? kategorie, decimal prozent)
      => kategorie == TaxCategoryCodes.O ? null : T("RateApplicablePercent", Zahl(prozent, "0.00"));

   /// <summary>
   /// GlobalID is always written with the fixed scheme 0088, whatever it holds. In the library, the
   /// global ID carries its own scheme ID.
   /// </summary>
   private static XElement? Partei(string element, Party? p, Kontakt? k, Adresse? adresse, List<TaxRegistration> registrierungen) =>
      p is null ? null : E(element,
         T("ID", p.ID),
         T("GlobalID", p.GlobalID, "0088"),
         T("Name", p.Name),
         T("Description", p.Description),
         E("SpecifiedLegalOrganization", T("ID", p.LegalOrganizationID)),
         k is null ? null : E("DefinedTradeContact",
            T("PersonName", k.Name),
            T("DepartmentName", k.Abteilung),
            E("TelephoneUniversalCommunication", T("CompleteNumber", k.Telefon)),
            E("FaxUniversalCommunication", T("CompleteNumber", k.Fax)),
            E("EmailURIUniversalCommunication", T("URIID", k.Email))),
         E("PostalTradeAddress", T("PostcodeCode", p.Postcode), T("LineOne", p.Street), T("CityName", p.City),
            T("CountryID", p.Country?.ToString())),
         adresse is null ? null : E("URIUniversalCommunication",
            T("URIID", adresse.Wert, adresse.Schema == ElectronicAddressSchemeIdentifiers.LeitwegID ? "0204" : "EM")),
         registrierungen.Select(r => E("SpecifiedTaxRegistration", T("ID", r.No, r.SchemeID.ToString()))));

   /// <summary>Je Gläubigerkonto eine Zahlungsanweisung; ohne Konto eine mit Art und Text (BR-DE-1).</summary>
   private IEnumerable<XElement?> Zahlungsmittel()
   {
      if (zahlungsart is null) yield break;
      var schuldner = schuldnerKonten.FirstOrDefault();
      for (int i = 0; i < Math.Max(1, glaeubigerKonten.Count); i++)
      {
         var konto = i < glaeubigerKonten.Count ? glaeubigerKonten[i] : null;
         yield return E("SpecifiedTradeSettlementPaymentMeans",
            T("TypeCode", ((int)zahlungsart).ToString(CultureInfo.InvariantCulture)),
            T("Information", zahlungsinfo),
            E("PayerPartyDebtorFinancialAccount", T("IBANID", schuldner?.Iban)),
            E("PayeePartyCreditorFinancialAccount", T("IBANID", konto?.Iban), T("AccountName", konto?.Name)),
            E("PayeeSpecifiedCreditorFinancialInstitution", T("BICID", konto?.Bic)));
      }
   }

   /// <summary>Die Zahlungsbedingungen als ein Element (BT-20, BT-9, BT-89), wie es die Profile bis EN 16931 zulassen.</summary>
   /// <remarks>Their texts are joined by line breaks; each Skonto term is added at the end in the machine-readable form of
   /// XRechnung (#SKONTO#TAGE=…#PROZENT=…#BASISBETRAG=…#). The due date is that of the first term without a type.</remarks>
   private XElement? Zahlungsbedingungen()
   {
      var text = string.Join("\n", zahlungsbedingungen.Select(z => z.Text));
      foreach (var z in zahlungsbedingungen.Where(z => z.Art == PaymentTermsType.Skonto))
         text += (text.Length == 0 || text.EndsWith('\n') ? "" : "\n")
            + $"#SKONTO#TAGE={z.Tage?.ToString(CultureInfo.InvariantCulture)}#PROZENT={Zahl(z.Prozent ?? 0m, "0.00")}#"
            + (z.Basis is { } b ? $"BASISBETRAG={Betrag(b)}#" : "") + "\n";
      return E("SpecifiedTradePaymentTerms",
         T("Description", text),
         Datum("DueDateDateTime", zahlungsbedingungen.FirstOrDefault(z => z.Art is null && z.Faellig is not null)?.Faellig),
         T("DirectDebitMandateID", mandatsreferenz));
   }

   /// <summary>Element mit Text; ohne Text entfällt es.</summary>
   private static XElement? T(string name, string? text, string? schema = null) =>
      string.IsNullOrEmpty(text) ? null
         : new XElement(Ram + name, schema is null ? null : new XAttribute("schemeID", schema), text);

   /// <summary>Element mit Unterelementen; ohne Inhalt entfällt es.</summary>
   private static XElement? E(string name, params object?[] inhalt)
   {
      var teile = inhalt.SelectMany(i => i is IEnumerable<object?> liste ? liste : [i]).Where(i => i is not null).ToList();
      return teile.Count == 0 ? null : new XElement(Ram + name, teile);
   }

   private static XElement? Datum(string name, DateTime? datum) =>
      datum is { } d ? new XElement(Ram + name, DatumText(Udt, d)) : null;

   private static XElement DatumText(XNamespace ns, DateTime d) =>
      new(ns + "DateTimeString", new XAttribute("format", "102"), d.ToString("yyyyMMdd", CultureInfo.InvariantCulture));

   private static string? Betrag(decimal? betrag) => betrag is { } b ? Zahl(b, "0.00") : null;

   private static string Zahl(decimal wert, string format) => wert.ToString(format, CultureInfo.InvariantCulture);
}
