// Stand-in for the NuGet package ZUGFeRD-csharp (s2industries.ZUGFeRD), written from its callers in
// ERechnung.Export (ERechnungErzeuger.cs, ERechnungPruefer.cs/.2.cs): enums and code lists.
namespace s2industries.ZUGFeRD;

/// <summary>Rechnungsart; der Wert ist der UNTDID-1001-Typcode (BT-3).</summary>
public enum InvoiceType
{
   Invoice = 380,
   CreditNote = 381,
   CorrectionInvoice = 384,
   SelfBilledInvoice = 389,
   PartialInvoice = 326,
   PrepaymentInvoice = 386,
   PartialConstructionInvoice = 875,
   PartialFinalConstructionInvoice = 876,
   FinalConstructionInvoice = 877
}

/// <summary>Profil der CII-Rechnung; bestimmt die Kennung (BT-24).</summary>
public enum Profile { Minimum, BasicWL, EN16931, Extended, XRechnung }

/// <summary>Geschrieben wird die Struktur von ZUGFeRD 2.3 / Factur-X.</summary>
public enum ZUGFeRDVersion { Version23 }

/// <summary>Währungen nach ISO 4217 (Name = Code).</summary>
public enum CurrencyCodes
{
   AED, AFN, ALL, AMD, ANG, AOA, ARS, AUD, AWG, AZN, BAM, BBD, BDT, BGN, BHD, BIF, BMD, BND, BOB, BOV, BRL, BSD, BTN,
   BWP, BYN, BZD, CAD, CDF, CHE, CHF, CHW, CLF, CLP, CNY, COP, COU, CRC, CUC, CUP, CVE, CZK, DJF, DKK, DOP, DZD, EGP,
   ERN, ETB, EUR, FJD, FKP, GBP, GEL, GHS, GIP, GMD, GNF, GTQ, GYD, HKD, HNL, HRK, HTG, HUF, IDR, ILS, INR, IQD, IRR,
   ISK, JMD, JOD, JPY, KES, KGS, KHR, KMF, KPW, KRW, KWD, KYD, KZT, LAK, LBP, LKR, LRD, LSL, LYD, MAD, MDL, MGA, MKD,
   MMK, MNT, MOP, MRU, MUR, MVR, MWK, MXN, MXV, MYR, MZN, NAD, NGN, NIO, NOK, NPR, NZD, OMR, PAB, PEN, PGK, PHP, PKR,
   PLN, PYG, QAR, RON, RSD, RUB, RWF, SAR, SBD, SCR, SDG, SEK, SGD, SHP, SLE, SLL, SOS, SRD, SSP, STN, SVC, SYP, SZL,
   THB, TJS, TMT, TND, TOP, TRY, TTD, TWD, TZS, UAH, UGX, USD, USN, UYI, UYU, UYW, UZS, VED, VES, VND, VUV, WST, XAF,
   XAG, XAU, XBA, XBB, XBC, XBD, XCD, XDR, XOF, XPD, XPF, XPT, XSU, XTS, XUA, XXX, YER, ZAR, ZMW, ZWL
}

/// <summary>Länder nach ISO 3166-1 Alpha-2 (Name = Code).</summary>
public enum CountryCodes
{
   AD, AE, AF, AG, AI, AL, AM, AO, AQ, AR, AS, AT, AU, AW, AX, AZ, BA, BB, BD, BE, BF, BG, BH, BI, BJ, BL, BM, BN, BO,
   BQ, BR, BS, BT, BV, BW, BY, BZ, CA, CC, CD, CF, CG, CH, CI, CK, CL, CM, CN, CO, CR, CU, CV, CW, CX, CY, CZ, DE, DJ,
   DK, DM, DO, DZ, EC, EE, EG, EH, ER, ES, ET, FI, FJ, FK, FM, FO, FR, GA, GB, GD, GE, GF, GG, GH, GI, GL, GM, GN, GP,
   GQ, GR, GS, GT, GU, GW, GY, HK, HM, HN, HR, HT, HU, ID, IE, IL, IM, IN, IO, IQ, IR, IS, IT, JE, JM, JO, JP, KE, KG,
   KH, KI, KM, KN, KP, KR, KW, KY, KZ, LA, LB, LC, LI, LK, LR, LS, LT, LU, LV, LY, MA, MC, MD, ME, MF, MG, MH, MK, ML,
   MM, MN, MO, MP, MQ, MR, MS, MT, MU, MV, MW, MX, MY, MZ, NA, NC, NE, NF, NG, NI, NL, NO, NP, NR, NU, NZ, OM, PA, PE,
   PF, PG, PH, PK, PL, PM, PN, PR, PS, PT, PW, PY, QA, RE, RO, RS, RU, RW, SA, SB, SC, SD, SE, SG, SH, SI, SJ, SK, SL,
   SM, SN, SO, SR, SS, ST, SV, SX, SY, SZ, TC, TD, TF, TG, TH, TJ, TK, TL, TM, TN, TO, TR, TT, TV, TW, TZ, UA, UG, UM,
   US, UY, UZ, VA, VC, VE, VG, VI, VN, VU, WF, WS, YE, YT, ZA, ZM, ZW
}

/// <summary>Maßeinheiten nach UN/ECE Recommendation 20 – die Einheiten des Programms (Einheiten.Liste) und C62.</summary>
public enum QuantityCodes { H87, C62, HUR, MIN, DAY, WEE, MON, ANN, LS, SET, PR, KGM, GRM, TNE, MTR, KMT, MTK, MTQ, LTR, KWH, XPK }

/// <summary>Steuerkategorien nach UNTDID 5305 (BT-118, BT-151).</summary>
public enum TaxCategoryCodes { S, Z, E, AE, K, G, O, L, M }

/// <summary>Steuerart (UNTDID 5153).</summary>
public enum TaxTypes { VAT }

/// <summary>Art der Steuerregistrierung: VA = USt-IdNr., FC = Steuernummer.</summary>
public enum TaxRegistrationSchemeID { VA, FC }

/// <summary>Schema der elektronischen Adresse (BT-34/BT-49): EM = E-Mail, LeitwegID = 0204.</summary>
public enum ElectronicAddressSchemeIdentifiers { EM, LeitwegID }

/// <summary>Befreiungsgründe nach der VATEX-Codeliste (BT-121); „-“ des Codes als „_“ geschrieben.</summary>
public enum TaxExemptionReasonCodes
{
   VATEX_EU_79_C, VATEX_EU_132, VATEX_EU_143, VATEX_EU_148, VATEX_EU_151, VATEX_EU_309,
   VATEX_EU_AE, VATEX_EU_D, VATEX_EU_F, VATEX_EU_G, VATEX_EU_I, VATEX_EU_IC, VATEX_EU_J, VATEX_EU_O
}

/// <summary>Zahlungsart nach UNTDID 4461 (BT-81); der Wert ist der Code.</summary>
public enum PaymentMeansTypeCodes { NotDefined = 1, SEPACreditTransfer = 58, SEPADirectDebit = 59 }

/// <summary>Art einer Zahlungsbedingung.</summary>
public enum PaymentTermsType { Skonto }
