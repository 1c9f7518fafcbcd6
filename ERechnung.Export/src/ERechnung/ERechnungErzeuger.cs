/*
 * Turns a document (Beleg) and the issuing company's data into a ZUGFeRD invoice descriptor and
 * writes it as CII XML. ErzeugeXml fills in default options, has ErzeugeDescriptor build the
 * descriptor and saves it with the profile that matches the chosen format. ErzeugeDescriptor
 * computes the document totals first and then uses them in order for the notes, line items, tax
 * breakdown, payment terms and totals. For a Gutschrift, seller and buyer are swapped. Small
 * helpers convert dates, country, unit and tax-category codes, and unknown country or type codes
 * stop the export with an InvalidOperationException.
 */
using ERechnung.Core.Berechnung;
using ERechnung.Core.Model;
using ERechnung.Core.Texte;
using s2industries.ZUGFeRD;
using System.Collections.Generic;
using System.Globalization;

namespace ERechnung.Export.ERechnung;

/// <summary>Stellt einen Beleg als ZUGFeRD/Factur-X bzw. XRechnung im CII-Format dar: Rechnungsart als UNTDID-Typcode,
/// E-Mail bzw. Leitweg-ID als elektronische Adresse, Bankverbindung oder SEPA-Lastschriftmandat, Leistungszeitraum,
/// Verweis auf Rechnungen, Steueraufschlüsselung und Zahlungsbedingungen mit Skonto.</summary>
public static class ERechnungErzeuger
{
   /// <summary>Die unterstützten Rechnungsarten als UNTDID-Typcodes: 380 Rechnung, 381 Gutschrift, 384 Korrekturrechnung,
   /// 389 Selbstfakturierung, 326 Teilrechnung, 386 Vorauszahlung, 875/876/877 Abschlags-/Teilschluss-/Schlussrechnung (Bau).</summary>
   public static IReadOnlyCollection<int> UnterstuetzteTypcodes => Typen.Keys;

   /// <summary>
   /// Maps each supported type code to the library's invoice type. UnterstuetzteTypcodes exposes
   /// exactly these keys, and ErzeugeDescriptor rejects any code that is not in them.
   /// </summary>
   private static readonly Dictionary<int, InvoiceType> Typen = new()
   {
      [380] = InvoiceType.Invoice,
      [381] = InvoiceType.CreditNote,
      [384] = InvoiceType.CorrectionInvoice,
      [389] = InvoiceType.SelfBilledInvoice,
      [326] = InvoiceType.PartialInvoice,
      [386] = InvoiceType.PrepaymentInvoice,
      [875] = InvoiceType.PartialConstructionInvoice,
      [876] = InvoiceType.PartialFinalConstructionInvoice,
      [877] = InvoiceType.FinalConstructionInvoice
   };

   public static byte[] ErzeugeXml(Beleg beleg, Firma firma, ERechnungOptionen? optionen = null)
   {
      // A null options argument means the default options are used.
      optionen ??= new ERechnungOptionen();
      // Only the descriptor is needed here, so the computed totals are discarded.
      var invoice = ErzeugeDescriptor(beleg, firma, optionen, out _);
      using var ms = new MemoryStream();
      // Each format is written with the profile that the PDF's XMP names.
      var profil = optionen.Format switch
      {
         ERechnungsformat.ZugferdExtended => Profile.Extended,
         ERechnungsformat.XRechnungCii => Profile.XRechnung,
         _ => Profile.EN16931
      };
      // Every format is written as version 2.3. Only the profile varies, and any format other than
      // the two named ones falls back to EN16931.
      invoice.Save(ms, ZUGFeRDVersion.Version23, profil);
      // ToArray copies the whole buffer, whatever the stream's current position.
      return ms.ToArray();
   }

   /// <summary>Die Skontostufen des Belegs als maschinenlesbare Zeilen (#SKONTO#) für die Zahlungsbedingungen.</summary>
   public static string SkontoZeilen(Belegsummen s) =>
      string.Concat(s.Skontostufen.Select(st => $"#SKONTO#TAGE={st.Tage.ToString(CultureInfo.InvariantCulture)}#PROZENT={st.Prozent.ToString("0.00", CultureInfo.InvariantCulture)}#\n"));

   /// <summary>Baut den Rechnungsdeskriptor samt der berechneten Belegsummen auf.</summary>
   public static InvoiceDescriptor ErzeugeDescriptor(Beleg beleg, Firma firma, ERechnungOptionen optionen, out Belegsummen summen)
   {
      // A document without a number is rejected before any totals are computed.
      if (string.IsNullOrWhiteSpace(beleg.Nummer))
         throw new InvalidOperationException("Der Beleg hat noch keine Nummer.");
      // The totals are computed once and reused for the line amounts, notes, tax groups, payment
      // terms and totals. ToDictionary throws if two computed positions share a Reihenfolge value.
      summen = Belegrechner.Berechne(beleg, beleg.Vorauszahlung);
      var werte = summen.Positionen.ToDictionary(w => w.Reihenfolge);

      // The currency is parsed case-insensitively, so "eur" becomes EUR; an unknown code throws.
      var waehrung = Enum.Parse<CurrencyCodes>(beleg.Waehrung, true);
      // The options decide which type code a document kind gets; a code missing from Typen ends
      // the export.
      int typcode = optionen.Typcodes.Fuer(beleg.Art);
      if (!Typen.TryGetValue(typcode, out var invoiceType))
         throw new InvalidOperationException($"Typcode {typcode} wird nicht unterstützt.");

      // The document date is passed as midnight of that day.
      var invoice = InvoiceDescriptor.CreateInvoice(beleg.Nummer, Datum(beleg.Datum), waehrung);
      invoice.Type = invoiceType;

      // A company name takes precedence over a person's name; if both are missing, the name is
      // empty.
      var empfaengerName = string.IsNullOrWhiteSpace(beleg.EmpfaengerFirma) ? beleg.EmpfaengerName ?? "" : beleg.EmpfaengerFirma;
      var empfaengerEmail = beleg.EmpfaengerEmail?.Split(',')[0].Trim();

      // Bei der Eigenrechnung sind die Parteien vertauscht: Der Empfänger wird hier der Lieferant, die Firma ist der Leistungsempfänger
      if (beleg.Art != Belegart.Gutschrift)
      {
         // Regular case: the company sells and the recipient buys. The three nulls leave optional
         // seller fields empty.
         invoice.SetSeller(firma.Name, firma.Plz, firma.Ort, firma.Strasse, Land(firma.Land), null, null, null, firma.Namenszusatz);
         if (!string.IsNullOrWhiteSpace(firma.UStIdNr))
            invoice.AddSellerTaxRegistration(firma.UStIdNr, TaxRegistrationSchemeID.VA);
         if (!string.IsNullOrWhiteSpace(firma.Steuernummer))
            invoice.AddSellerTaxRegistration(firma.Steuernummer, TaxRegistrationSchemeID.FC);
         // Without a managing director, the company name serves as the contact name.
         invoice.SetSellerContact(firma.Geschaeftsfuehrer ?? firma.Name, "", firma.Email, firma.Telefon, "");
         if (!string.IsNullOrWhiteSpace(firma.Email))
            invoice.SetSellerElectronicAddress(firma.Email, ElectronicAddressSchemeIdentifiers.EM);

         invoice.SetBuyer(empfaengerName, beleg.EmpfaengerPlz ?? "", beleg.EmpfaengerOrt ?? "", beleg.EmpfaengerStrasse ?? "",
            Land(beleg.EmpfaengerLand), beleg.KundeKundennummer);
         // A separate buyer contact is added only when the name and company are both given,
         // because otherwise the name already is the buyer's name.
         if (!string.IsNullOrWhiteSpace(beleg.EmpfaengerFirma) && !string.IsNullOrWhiteSpace(beleg.EmpfaengerName))
            invoice.SetBuyerContact(beleg.EmpfaengerName, "", "", "", "");
         if (!string.IsNullOrWhiteSpace(beleg.EmpfaengerUStIdNr))
            invoice.AddBuyerTaxRegistration(beleg.EmpfaengerUStIdNr, TaxRegistrationSchemeID.VA);
         // Die Leitweg-ID ist die Wegeadresse öffentlicher Empfänger und geht der E-Mail-Adresse vor
         if (!string.IsNullOrWhiteSpace(beleg.EmpfaengerLeitwegId))
            invoice.SetBuyerElectronicAddress(beleg.EmpfaengerLeitwegId!, ElectronicAddressSchemeIdentifiers.LeitwegID);
         else if (!string.IsNullOrWhiteSpace(empfaengerEmail))
            invoice.SetBuyerElectronicAddress(empfaengerEmail!, ElectronicAddressSchemeIdentifiers.EM);
      }
      else
      {
         // Swapped case: the recipient's address data and tax numbers now describe the seller.
         invoice.SetSeller(empfaengerName, beleg.EmpfaengerPlz ?? "", beleg.EmpfaengerOrt ?? "", beleg.EmpfaengerStrasse ?? "",
            Land(beleg.EmpfaengerLand), beleg.KundeKundennummer);
         if (!string.IsNullOrWhiteSpace(beleg.EmpfaengerUStIdNr))
            invoice.AddSellerTaxRegistration(beleg.EmpfaengerUStIdNr, TaxRegistrationSchemeID.VA);
         if (!string.IsNullOrWhiteSpace(beleg.EmpfaengerSteuernummer))
            invoice.AddSellerTaxRegistration(beleg.EmpfaengerSteuernummer, TaxRegistrationSchemeID.FC);
         // The contact prefers the recipient's personal name over the combined name from above.
         invoice.SetSellerContact(beleg.EmpfaengerName ?? empfaengerName, "", empfaengerEmail, "", "");
         if (!string.IsNullOrWhiteSpace(empfaengerEmail))
            invoice.SetSellerElectronicAddress(empfaengerEmail!, ElectronicAddressSchemeIdentifiers.EM);

         invoice.SetBuyer(firma.Name, firma.Plz, firma.Ort, firma.Strasse, Land(firma.Land));
         if (!string.IsNullOrWhiteSpace(firma.UStIdNr))
            invoice.AddBuyerTaxRegistration(firma.UStIdNr, TaxRegistrationSchemeID.VA);
         invoice.SetBuyerContact(firma.Geschaeftsfuehrer ?? firma.Name, "", firma.Email, firma.Telefon, "");
         if (!string.IsNullOrWhiteSpace(firma.Email))
            invoice.SetBuyerElectronicAddress(firma.Email, ElectronicAddressSchemeIdentifiers.EM);
      }

      // The order reference falls back from Leitweg-ID to order number to customer number; the
      // first value that is not blank wins.
      invoice.ReferenceOrderNo = new[] { beleg.EmpfaengerLeitwegId, beleg.Bestellnummer, beleg.KundeKundennummer }.FirstOrDefault(r => !string.IsNullOrWhiteSpace(r));
      // OrderNo is set only for a real order number, while ReferenceOrderNo may also hold the
      // fallbacks.
      if (!string.IsNullOrWhiteSpace(beleg.Bestellnummer))
         invoice.OrderNo = beleg.Bestellnummer;

      // A billing period is written only when both dates exist and differ. Equal dates, or only
      // one date, yield a single delivery date instead.
      if (beleg.LeistungsdatumVon is { } von && beleg.LeistungsdatumBis is { } bis && bis != von)
      {
         invoice.BillingPeriodStart = Datum(von);
         invoice.BillingPeriodEnd = Datum(bis);
      }
      else if ((beleg.LeistungsdatumVon ?? beleg.LeistungsdatumBis) is { } einziges)
      {
         // Whichever of the two dates is present is used; if both are present and equal, it is the
         // start date.
         invoice.ActualDeliveryDate = Datum(einziges);
      }
      else
      {
         // Ohne Zeitraum: das Rechnungsdatum gilt als Leistungsdatum
         invoice.ActualDeliveryDate = Datum(beleg.Datum);
      }

      // The text context gets the computed totals, so placeholders in the free texts can refer to
      // amounts.
      var kontext = new Textkontext(beleg, firma, summen);

      // Notes are added in a fixed order: sample notice, header text, tax notes, then footer text.
      if (beleg.IstMuster)
         invoice.AddNote("MUSTERRECHNUNG – nur zum Ausprobieren erstellt, nicht zahlbar und nicht zu buchen.");
      // Platzhalter werden auch in den Freitexten ersetzt (Kopf- und Fußtext)
      if (!string.IsNullOrWhiteSpace(beleg.Kopftext))
         invoice.AddNote(Platzhalter.Ersetze(beleg.Kopftext!, kontext));
      // Die Steuerhinweise (Reverse Charge, Kleinunternehmer …) vor den frei eingegebenen Fußtext
      foreach (var hinweis in summen.Steuerhinweise)
         invoice.AddNote(hinweis);
      if (!string.IsNullOrWhiteSpace(beleg.Fusstext))
         invoice.AddNote(Platzhalter.Ersetze(beleg.Fusstext!, kontext));

      // Rechnungsverweis (BT-25/26)
      foreach (var verweis in optionen.Verweise)
         invoice.AddInvoiceReferencedDocument(verweis.Nummer, Datum(verweis.Datum));

      // Only service positions become line items. They are numbered consecutively from 1 in
      // Reihenfolge order, so any other positions between them leave no gaps in the line IDs.
      int zeile = 0;
      foreach (var p in beleg.Positionen.Where(p => p.Art == Positionsart.Leistung).OrderBy(p => p.Reihenfolge))
      {
         zeile++;
         // The computed values are looked up by the position's Reihenfolge; a position without a
         // computed entry throws KeyNotFoundException.
         var w = werte[p.Reihenfolge];
         // The line total is taken from the calculator, not recomputed from unit price times
         // quantity, so it matches the document totals.
         var item = invoice.AddTradeLineItem(
            lineID: zeile.ToString(CultureInfo.InvariantCulture),
            name: p.Bezeichnung,
            netUnitPrice: p.EinzelpreisNetto,
            unitCode: Einheit(p.Einheit),
            description: p.Langtext,
            billedQuantity: p.Menge,
            lineTotalAmount: w.Netto,
            taxType: TaxTypes.VAT,
            categoryCode: Kategorie(p.SteuerKategorie),
            taxPercent: p.SteuerProzent,
            sellerAssignedID: p.Artikelnummer);

         // An allowance is attached only for a nonzero discount, with the computed gross line
         // amount as its base and the computed discount as its amount.
         if (w.Rabatt != 0m)
            item.AddSpecifiedTradeAllowance(waehrung, w.Brutto, w.Rabatt, p.RabattProzent, "Rabatt");
      }

      // Steueraufschlüsselung je Steuergruppe (BT-116 ff.)
      foreach (var steuer in summen.Steuergruppen)
      {
         // Codes such as "VATEX-EU-O" are parsed as "VATEX_EU_O", ignoring case. A code that does
         // not parse leaves the reason code empty without an error.
         TaxExemptionReasonCodes? grund = null;
         if (!string.IsNullOrWhiteSpace(steuer.BefreiungsgrundCode) &&
             Enum.TryParse(steuer.BefreiungsgrundCode.Replace('-', '_'), true, out TaxExemptionReasonCodes code))
            grund = code;
         // The tax categories S and Z get no exemption text; all other categories pass the group's
         // text along.
         invoice.AddApplicableTradeTax(steuer.Basis, steuer.Prozent, steuer.Steuer, TaxTypes.VAT,
            Kategorie(steuer.Kategorie), exemptionReasonCode: grund,
            exemptionReason: steuer.Kategorie is Steuerkategorie.S or Steuerkategorie.Z
               ? null : steuer.BefreiungsgrundText);
      }

      // The payment means are chosen in this order: supplier account for a Gutschrift, then direct
      // debit, then the company account, and otherwise NotDefined.
      if (beleg.Art == Belegart.Gutschrift)
      {
         // Bei der Eigenrechnung überweist die Firma an den Lieferanten
         if (!string.IsNullOrWhiteSpace(beleg.EmpfaengerIban))
         {
            invoice.SetPaymentMeans(PaymentMeansTypeCodes.SEPACreditTransfer, "Überweisung durch den Gutschriftsaussteller");
            // Spaces are removed from the IBAN, so grouped input in blocks of four becomes one
            // continuous string.
            invoice.AddCreditorFinancialAccount(beleg.EmpfaengerIban.Replace(" ", ""), null, name: empfaengerName);
         }
         else
         {
            invoice.SetPaymentMeans(PaymentMeansTypeCodes.NotDefined, ""); // BR-DE-1 verlangt die Angabe
         }
      }
      else if (beleg.Lastschrift && !string.IsNullOrWhiteSpace(beleg.LastschriftIban))
      {
         // Spaces are removed from the creditor ID, and a missing ID stays null. The
         // Lastschriftart selects the text for a business or core direct debit.
         invoice.SetPaymentMeansSepaDirectDebit(
            firma.GlaeubigerId?.Replace(" ", ""),
            beleg.MandatsReferenz,
            beleg.Lastschriftart == Lastschriftart.Firmen ? "SEPA-Firmenlastschrift" : "SEPA-Basislastschrift");
         // A blank BIC is passed as null rather than as an empty string.
         invoice.AddDebitorFinancialAccount(
            beleg.LastschriftIban!.Replace(" ", ""),
            string.IsNullOrWhiteSpace(beleg.LastschriftBic) ? null : beleg.LastschriftBic);
      }
      else if (!string.IsNullOrWhiteSpace(firma.Iban))
      {
         invoice.SetPaymentMeans(PaymentMeansTypeCodes.SEPACreditTransfer, "Überweisung");
         invoice.AddCreditorFinancialAccount(firma.Iban.Replace(" ", ""), firma.Bic, bankName: firma.Bankname, name: firma.Name);
      }
      else
      {
         // No account is known, but a payment means is still required.
         invoice.SetPaymentMeans(PaymentMeansTypeCodes.NotDefined, ""); // BR-DE-1 verlangt die Angabe
      }

      // A missing due date, or one on or before the document date, produces "Zahlbar sofort ohne
      // Abzug."
      var faelligkeit = summen.Faelligkeit;
      string bedingungen = faelligkeit is null || faelligkeit <= beleg.Datum
         ? "Zahlbar sofort ohne Abzug."
         : $"Zahlbar ohne Abzug bis {faelligkeit:dd.MM.yyyy}.";
      // Extended gets one structured term per discount level. Other profiles get the text followed
      // by one "#SKONTO#TAGE=10#PROZENT=2.00#" line per level; with no levels, the text just ends
      // in a newline.
      if (optionen.Format == ERechnungsformat.ZugferdExtended)
      {
         // Die Skontostufen erhalten je eine eigene Zahlungsbedingung mit Tagen, Prozentsatz, Basis- und Skontobetrag
         invoice.AddTradePaymentTerms(bedingungen, faelligkeit is null ? null : Datum(faelligkeit.Value));
         // The percentage uses German formatting, so 2.5 becomes "2,5 % Skonto bei Zahlung bis"
         // plus the deadline. The amount payable is the base, and each level's own amount is the
         // discount.
         foreach (var stufe in summen.Skontostufen)
            invoice.AddTradePaymentTerms(
               stufe.Prozent.ToString("0.##", CultureInfo.GetCultureInfo("de-DE")) + " % Skonto bei Zahlung bis " + stufe.Bis.ToString("dd.MM.yyyy"),
               Datum(stufe.Bis), PaymentTermsType.Skonto, stufe.Tage, stufe.Prozent,
               summen.Zahlbetrag, stufe.Betrag);
      }
      else
      {
         // Im Basisprofil dürfen in den Zahlungsbedingungen keine Beträge stehen; wohl aber die Skontoregelung im Text
         invoice.AddTradePaymentTerms(bedingungen + "\n" + SkontoZeilen(summen), faelligkeit is null ? null : Datum(faelligkeit.Value));
      }

      // Document-level charges and allowances are set to zero. The prepayment and the payable
      // amount come from the totals.
      invoice.SetTotals(
         summen.SummePositionen,
         0,
         0,
         summen.SummeNetto,
         summen.SummeSteuer,
         summen.SummeBrutto,
         summen.Vorauszahlung,
         summen.Zahlbetrag);

      // The caller receives the complete descriptor and can still change it before saving.
      return invoice;
   }

   /// <summary>
   /// The time of day is always midnight; only the date part matters.
   /// </summary>
   private static DateTime Datum(DateOnly d) => d.ToDateTime(TimeOnly.MinValue);

   /// <summary>Die Ländercodes sind ISO-3166-1-Alpha-2; unbekannte Codes führen zum Abbruch.</summary>
   private static CountryCodes Land(string iso)
   {
      // The country code is parsed case-insensitively, so "de" is accepted. A null, empty or
      // unknown code throws, and the message shows the value.
      if (!Enum.TryParse(iso, true, out CountryCodes code))
         throw new InvalidOperationException("Unbekannter Ländercode „" + iso + "“.");
      return code;
   }

   /// <summary>
   /// Any unit not found in QuantityCodes, even if case is ignored, is written as C62.
   /// </summary>
   public static QuantityCodes Einheit(string code) =>
      Enum.TryParse(code, true, out QuantityCodes q) ? q : QuantityCodes.C62; // „Stück“ für unbekannte Einheiten

   /// <summary>
   /// The tax category is mapped by name; a Steuerkategorie with no identically named
   /// TaxCategoryCodes member throws.
   /// </summary>
   private static TaxCategoryCodes Kategorie(Steuerkategorie k) => Enum.Parse<TaxCategoryCodes>(k.ToString());
}
