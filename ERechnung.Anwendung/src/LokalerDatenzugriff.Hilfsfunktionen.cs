/*
 * Static helpers build non-taxable claim line items, map column types to XML data-type elements, read optional
 * values from a dictionary and add an address to a comma-separated list without duplicating it.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using Microsoft.EntityFrameworkCore;
using ERechnung.Core.Dienste;
using ERechnung.Core.Export;
using ERechnung.Core.Model;
using ERechnung.Core.Sicherheit;
using ERechnung.Data;
using ERechnung.Mail;

namespace ERechnung.Anwendung;

public sealed partial class LokalerDatenzugriff : IDatenzugriff
{
    // Weitere Forderung -------------------------------------------------------------------------

    private static DateOnly? DatumAus(string k, IReadOnlyDictionary<string, string> werte) =>
        werte.TryGetValue(k, out var s) && DateOnly.TryParse(s, CultureInfo.InvariantCulture, out var d) ? d : null;

    /// <summary>
    /// Builds one unit (C62) at the given net amount, not taxable at 0 percent, with a fixed
    /// exemption text. bezug links the item to a referenced document.
    /// </summary>
    internal static Belegposition DienstleistungSatz(string bezeichnung, decimal betrag, int? bezug, string? langtext = null) => new()
    {
        Bezeichnung = bezeichnung,
        Langtext = langtext,
        Menge = 1m,
        Einheit = "C62",
        EinzelpreisNetto = betrag,
        BezugBelegId = bezug,
        SteuerKategorie = Steuerkategorie.O,
        SteuerProzent = 0m,
        BefreiungsgrundText = "Nicht umsatzsteuerbar (Forderung bzw. Schadensersatz)"
    };

    /// <summary>
    /// Zahl gets two decimal places, Ganzzahl a plain numeric, Datum a day.month.year format, and
    /// every other type falls back to alphanumeric.
    /// </summary>
    private static XElement Datentyp<T>(Spaltentyp t) => t switch
    {
        Spaltentyp.Zahl => new XElement("Numeric", new XElement("Accuracy", 2)),
        Spaltentyp.Ganzzahl => new XElement("Numeric"),
        Spaltentyp.Datum => new XElement("Date", new XElement("Format", "DD.MM.YYYY")),
        _ => new XElement("AlphaNumeric")
    };

    /// <summary>
    /// A missing key and an empty string both give null; whitespace is kept. DatumAus likewise
    /// gives null for a value that does not parse as an invariant-culture date.
    /// </summary>
    private static string? TextAus(string k, IReadOnlyDictionary<string, string> werte) =>
        werte.TryGetValue(k, out var s) && s.Length > 0 ? s : null;

    internal static string? LeerAlsNull(string? s) => string.IsNullOrEmpty(s) ? null : s;

    internal static string AdresseErgaenzen(string? liste, string adresse)
    {
        if (Adressen.Zerlege(liste).Any(a => a.Equals(adresse, StringComparison.OrdinalIgnoreCase)))
        {
            return liste ?? "";
        }
        return string.IsNullOrWhiteSpace(liste) ? adresse : liste.Trim() + ", " + adresse;
    }

    private sealed record Vorbereitung(
        List<(Exportbeleg beleg, bool bereitsExportiert)> Belege, List<string> Allgemein, Firma Firma, Exporteinstellungen Einstellungen);

    private sealed record Spalte<T>(string Name, Spaltentyp Typ, Func<T, object?> Wert, string? Verweis = null);
}
