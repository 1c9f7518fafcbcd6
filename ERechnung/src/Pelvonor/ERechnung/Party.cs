/*
 * Holds one party of an invoice in a form shared by both XML syntaxes: names, address, tax and
 * legal identifiers, electronic endpoint and contact details.
 */
using System.Linq;

namespace Pelvonor.ERechnung;

// =========================================================
//  Kanonisches Rechnungsmodell
//  Formatübergreifend (UBL + UN/CEFACT CII)
// =========================================================

public sealed class Party
{
    public string LegalName { get; set; }
    public string TradeName { get; set; }
    public List<PartyIdentifier> Identifiers { get; } = new();

    public string Street { get; set; }
    public string Street2 { get; set; }
    public string Street3 { get; set; }
    public string PostCode { get; set; }
    public string City { get; set; }
    public string Subdivision { get; set; }
    public string CountryCode { get; set; }
    public string VatId { get; set; }
    public string TaxNumber { get; set; }
    public string LegalId { get; set; }
    public string LegalIdScheme { get; set; }
    public string EndpointId { get; set; }
    public string EndpointScheme { get; set; }
    public string ContactName { get; set; }
    public string ContactPhone { get; set; }
    public string ContactEmail { get; set; }
    public string Description { get; set; }

    /// <summary>
    /// Falls back from LegalName to TradeName, skipping blank values. It gives an empty string when
    /// both are blank, so it never returns null.
    /// </summary>
    public string DisplayName => First(LegalName, TradeName) ?? "";

    /// <summary>
    /// True when name, city and street are all blank. Identifiers and contact data are not
    /// considered, so a party with only a VAT ID still counts as empty.
    /// </summary>
    public bool IsEmpty => string.IsNullOrWhiteSpace(DisplayName) && string.IsNullOrWhiteSpace(City) && string.IsNullOrWhiteSpace(Street);

    /// <summary>
    /// Returns the first value that is not blank, or null when every value is blank.
    /// </summary>
    private static string First(params string[] v) => v.FirstOrDefault(s => !string.IsNullOrWhiteSpace(s));
}

public sealed record PartyIdentifier(string Id, string Scheme);
