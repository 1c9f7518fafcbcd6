// Stand-in for the NuGet package ZUGFeRD-csharp (s2industries.ZUGFeRD), written from its callers in
// ERechnung.Export (ERechnungErzeuger.cs, ERechnungPruefer.cs/.2.cs): the invoice and what the callers set.
namespace s2industries.ZUGFeRD;

/// <summary>Eine Rechnung im Sinne der EN 16931, wie sie als CII-XML geschrieben (<see cref="Save"/>)
/// und wieder gelesen (<see cref="Load"/>) wird.</summary>
public sealed partial class InvoiceDescriptor
{
   // Header (BG-1 … BT-24)
   public string? InvoiceNo { get; private set; }
   public DateTime? InvoiceDate { get; private set; }
   public InvoiceType Type { get; set; } = InvoiceType.Invoice;
   /// <summary>Profil des gelesenen Dokuments.</summary>
   public Profile Profile { get; private set; }
   private CurrencyCodes waehrung;
   private readonly List<string> notizen = [];

   // Parties (BG-4, BG-7)
   public Party? Seller { get; private set; }
   public Party? Buyer { get; private set; }
   public List<TaxRegistration> SellerTaxRegistration { get; } = [];
   private readonly List<TaxRegistration> kaeuferRegistrierungen = [];
   private Kontakt? verkaeuferKontakt, kaeuferKontakt;
   private Adresse? verkaeuferAdresse, kaeuferAdresse;

   // References and delivery
   /// <summary>BT-10 Käuferreferenz (bei XRechnung die Leitweg-ID).</summary>
   public string? ReferenceOrderNo { get; set; }
   /// <summary>BT-13 Bestellnummer.</summary>
   public string? OrderNo { get; set; }
   public DateTime? BillingPeriodStart { get; set; }
   public DateTime? BillingPeriodEnd { get; set; }
   public DateTime? ActualDeliveryDate { get; set; }
   private readonly List<(string Nummer, DateTime? Datum)> rechnungsbezuege = [];

   // Lines, taxes, payment
   public List<TradeLineItem> TradeLineItems { get; } = [];
   public List<Tax> Taxes { get; } = [];
   private PaymentMeansTypeCodes? zahlungsart;
   private string? zahlungsinfo, glaeubigerId, mandatsreferenz;
   private readonly List<Konto> glaeubigerKonten = [], schuldnerKonten = [];
   private readonly List<Zahlungsbedingung> zahlungsbedingungen = [];

   // Totals (BG-22)
   public decimal? LineTotalAmount { get; private set; }
   public decimal? ChargeTotalAmount { get; private set; }
   public decimal? AllowanceTotalAmount { get; private set; }
   public decimal? TaxBasisAmount { get; private set; }
   public decimal? TaxTotalAmount { get; private set; }
   public decimal? GrandTotalAmount { get; private set; }
   public decimal? TotalPrepaidAmount { get; private set; }
   public decimal? RoundingAmount { get; private set; }
   public decimal? DuePayableAmount { get; private set; }

   private sealed record Kontakt(string? Name, string? Abteilung, string? Email, string? Telefon, string? Fax);
   private sealed record Adresse(string Wert, ElectronicAddressSchemeIdentifiers Schema);
   private sealed record Konto(string Iban, string? Bic, string? Name);
   private sealed record Zahlungsbedingung(string Text, DateTime? Faellig, PaymentTermsType? Art, int? Tage, decimal? Prozent, decimal? Basis, decimal? Betrag);

   public static InvoiceDescriptor CreateInvoice(string invoiceNo, DateTime invoiceDate, CurrencyCodes currency)
      => new() { InvoiceNo = invoiceNo, InvoiceDate = invoiceDate, waehrung = currency };

   public void AddNote(string note) => notizen.Add(note);

   /// <summary>
   /// In this stub, globalID is a plain string, and Save gives it the fixed scheme 0088. The
   /// library's SetSeller instead takes a GlobalID object that carries its own scheme.
   /// </summary>
   public void SetSeller(string name, string postcode, string city, string street, CountryCodes country, string? id = null,
      string? globalID = null, string? legalOrganizationID = null, string? description = null)
      => Seller = new Party
      {
         Name = name, Postcode = postcode, City = city, Street = street, Country = country, ID = id,
         GlobalID = globalID, LegalOrganizationID = legalOrganizationID, Description = description
      };

   public void SetBuyer(string name, string postcode, string city, string street, CountryCodes country, string? id = null)
      => Buyer = new Party { Name = name, Postcode = postcode, City = city, Street = street, Country = country, ID = id };

   public void AddSellerTaxRegistration(string no, TaxRegistrationSchemeID schemeID)
      => SellerTaxRegistration.Add(new TaxRegistration { No = no, SchemeID = schemeID });

   public void AddBuyerTaxRegistration(string no, TaxRegistrationSchemeID schemeID)
      => kaeuferRegistrierungen.Add(new TaxRegistration { No = no, SchemeID = schemeID });

   public void SetSellerContact(string? name, string? orgunit, string? emailAddress, string? phoneno, string? faxno)
      => verkaeuferKontakt = new Kontakt(name, orgunit, emailAddress, phoneno, faxno);

   public void SetBuyerContact(string? name, string? orgunit, string? emailAddress, string? phoneno, string? faxno)
      => kaeuferKontakt = new Kontakt(name, orgunit, emailAddress, phoneno, faxno);

   public void SetSellerElectronicAddress(string address, ElectronicAddressSchemeIdentifiers electronicAddressSchemeID)
      => verkaeuferAdresse = new Adresse(address, electronicAddressSchemeID);

   public void SetBuyerElectronicAddress(string address, ElectronicAddressSchemeIdentifiers electronicAddressSchemeID)
      => kaeuferAdresse = new Adresse(address, electronicAddressSchemeID);

   /// <summary>Verweis auf eine vorausgegangene Rechnung (BG-3).</summary>
   public void AddInvoiceReferencedDocument(string id, DateTime? issueDateTime)
      => rechnungsbezuege.Add((id, issueDateTime));

   public TradeLineItem AddTradeLineItem(string lineID, string name, decimal netUnitPrice, QuantityCodes unitCode, string? description,
      decimal billedQuantity, decimal lineTotalAmount, TaxTypes taxType, TaxCategoryCodes categoryCode, decimal taxPercent,
      string? sellerAssignedID)
   {
      var position = new TradeLineItem
      {
         LineID = lineID, Name = name, NetUnitPrice = netUnitPrice, UnitCode = unitCode, Description = description,
         BilledQuantity = billedQuantity, LineTotalAmount = lineTotalAmount, TaxType = taxType,
         TaxCategoryCode = categoryCode, TaxPercent = taxPercent, SellerAssignedID = sellerAssignedID
      };
      TradeLineItems.Add(position);
      return position;
   }

   public void AddApplicableTradeTax(decimal basisAmount, decimal percent, decimal taxAmount, TaxTypes typeCode,
      TaxCategoryCodes categoryCode, TaxExemptionReasonCodes? exemptionReasonCode, string? exemptionReason)
      => Taxes.Add(new Tax
      {
         BasisAmount = basisAmount, Percent = percent, TaxAmount = taxAmount, TypeCode = typeCode, CategoryCode = categoryCode,
         ExemptionReasonCode = exemptionReasonCode, ExemptionReason = exemptionReason
      });

   public void SetPaymentMeans(PaymentMeansTypeCodes paymentCode, string information)
   {
      zahlungsart = paymentCode;
      zahlungsinfo = information;
   }

   /// <summary>SEPA-Lastschrift: Gläubiger-ID (BT-90) und Mandatsreferenz (BT-89).</summary>
   public void SetPaymentMeansSepaDirectDebit(string? sepaCreditorIdentifier, string? sepaMandateReference, string information)
   {
      zahlungsart = PaymentMeansTypeCodes.SEPADirectDebit;
      zahlungsinfo = information;
      glaeubigerId = sepaCreditorIdentifier;
      mandatsreferenz = sepaMandateReference;
   }

   /// <summary>Konto, auf das gezahlt wird (BG-17).</summary>
   /// <remarks>The bank name has no element in the profiles written here (EN 16931 carries only the BIC).</remarks>
   public void AddCreditorFinancialAccount(string iban, string? bic, string? bankName = null, string? name = null)
      => glaeubigerKonten.Add(new Konto(iban, bic, name));

   /// <summary>Konto, von dem abgebucht wird (BT-91).</summary>
   /// <remarks>EN 16931 knows only the debtor's IBAN; the BIC is not written.</remarks>
   public void AddDebitorFinancialAccount(string iban, string? bic)
      => schuldnerKonten.Add(new Konto(iban, null, null));

   public void AddTradePaymentTerms(string description, DateTime? dueDate, PaymentTermsType? paymentTermsType = null,
      int? dueDays = null, decimal? percentage = null, decimal? baseAmount = null, decimal? actualAmount = null)
      => zahlungsbedingungen.Add(new Zahlungsbedingung(description, dueDate, paymentTermsType, dueDays, percentage, baseAmount, actualAmount));

   public void SetTotals(decimal lineTotalAmount, decimal chargeTotalAmount, decimal allowanceTotalAmount, decimal taxBasisAmount,
      decimal taxTotalAmount, decimal grandTotalAmount, decimal totalPrepaidAmount, decimal duePayableAmount)
   {
      LineTotalAmount = lineTotalAmount;
      ChargeTotalAmount = chargeTotalAmount;
      AllowanceTotalAmount = allowanceTotalAmount;
      TaxBasisAmount = taxBasisAmount;
      TaxTotalAmount = taxTotalAmount;
      GrandTotalAmount = grandTotalAmount;
      TotalPrepaidAmount = totalPrepaidAmount;
      DuePayableAmount = duePayableAmount;
   }
}
