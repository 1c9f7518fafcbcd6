/*
 * Builds a SEPA direct debit collection file as pain.008.001.08 XML and returns it as bytes.
 * Erzeugen first checks the creditor data and every item, then groups the items by collection date
 * and debit type into payment blocks, and writes them through an XmlWriter into memory. The
 * helpers Betrag, Kompakt, Agent and Zeichen format amounts, IBAN/BIC values, bank elements and
 * free text so that they fit the scheme. Zeichen is public and can be used outside the file
 * generation.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using ERechnung.Core.Model;

namespace ERechnung.Core.Zahlung;

/// <summary>Eine einzelne SEPA-Lastschrift.</summary>
public sealed record Lastschriftposten(
    string EndToEndId,
    decimal Betrag,
    string MandatsReferenz,
    DateOnly MandatDatum,
    string Iban,
    string Bic,
    string Name,
    string Verwendungszweck,
    DateOnly Einzugsdatum,
    Lastschriftart Art);

/// <summary>Erzeugung der SEPA-Sammellastschrift im Format pain.008.001.08.</summary>
public static class Lastschriftdatei
{
    /// <summary>
    /// Every element is created in this namespace, so the whole document carries it as its default
    /// namespace.
    /// </summary>
    public static readonly XNamespace Ns = "urn:iso:std:iso:20022:tech:xsd:pain.008.001.08";
    /// <summary>
    /// The invariant culture keeps the decimal point and date digits independent of the machine's
    /// locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Erzeugt die Datei (UTF-8 ohne BOM).</summary>
    public static byte[] Erzeugen(Firma firma, IReadOnlyList<Lastschriftposten> posten, DateTime erstellt, string nachrichtId)
    {
        // All checks run before any XML is built, so a single invalid item rejects the whole file.
        if (posten.Count == 0) throw new ArgumentException("Keine Lastschriften ausgewählt.");
        if (!Glaeubiger.IstGueltig(firma.GlaeubigerId))
            throw new ArgumentException("Die Gläubiger-Identifikationsnummer der Firma ist ungültig.");
        if (!Iban.IstGueltig(firma.Iban))
            throw new ArgumentException("Die IBAN der Firma (Einzugskonto) ist ungültig.");
        foreach (var p in posten)
        {
            // The EndToEndId prefix in each message names the item that failed.
            if (p.Betrag <= 0) throw new ArgumentException($"{p.EndToEndId}: Der Betrag muss größer als 0 sein.");
            if (!Iban.IstGueltig(p.Iban)) throw new ArgumentException($"{p.EndToEndId}: Die IBAN des Zahlers ist ungültig.");
        }

        // Shortened once and reused for InitgPty and for the Cdtr of every payment block.
        var firmenName = Zeichen(firma.Name, 70);

        // Je Fälligkeitsdatum und Lastschriftart eine eigene Zahlungsgruppe (PmtInf).
        var gruppen = posten.GroupBy(p => (p.Einzugsdatum, p.Art)).OrderBy(g => g.Key.Einzugsdatum);

        // The header counts and sums over all items, while each PmtInf counts and sums only its
        // own group. The index i numbers the blocks in date order, for example nachrichtId "L1"
        // gives "L1-1", "L1-2". Groups with the same date but a different Art keep the order in
        // which they first appear. Art Firmen yields B2B, any other value yields CORE.
        var root = new XElement(Ns + "Document",
            new XElement(Ns + "CstmrDrctDbtInitn",
                new XElement(Ns + "GrpHdr",
                    new XElement(Ns + "MsgId", Zeichen(nachrichtId, 35)),
                    new XElement(Ns + "CreDtTm", erstellt.ToString("yyyy-MM-ddTHH:mm:ss", Inv)),
                    new XElement(Ns + "NbOfTxs", posten.Count),
                    new XElement(Ns + "CtrlSum", Betrag(posten.Sum(p => p.Betrag))),
                    new XElement(Ns + "InitgPty", new XElement(Ns + "Nm", firmenName))),
                gruppen.Select((g, i) => new XElement(Ns + "PmtInf",
                    new XElement(Ns + "PmtInfId", Zeichen($"{nachrichtId}-{i + 1}", 35)),
                    new XElement(Ns + "PmtMtd", "DD"),
                    new XElement(Ns + "BtchBookg", "true"),
                    new XElement(Ns + "NbOfTxs", g.Count()),
                    new XElement(Ns + "CtrlSum", Betrag(g.Sum(p => p.Betrag))),
                    new XElement(Ns + "PmtTpInf",
                        new XElement(Ns + "SvcLvl", new XElement(Ns + "Cd", "SEPA")),
                        new XElement(Ns + "LclInstrm", new XElement(Ns + "Cd", g.Key.Art == Lastschriftart.Firmen ? "B2B" : "CORE")),
                        new XElement(Ns + "SeqTp", "RCUR")),
                    new XElement(Ns + "ReqdColltnDt", g.Key.Einzugsdatum.ToString("yyyy-MM-dd", Inv)),
                    new XElement(Ns + "Cdtr", new XElement(Ns + "Nm", firmenName)),
                    new XElement(Ns + "CdtrAcct", new XElement(Ns + "Id", new XElement(Ns + "IBAN", Kompakt(firma.Iban)))),
                    Agent("CdtrAgt", firma.Bic),
                    new XElement(Ns + "ChrgBr", "SLEV"),
                    new XElement(Ns + "CdtrSchmeId", new XElement(Ns + "Id", new XElement(Ns + "PrvtId",
                        new XElement(Ns + "Othr",
                            new XElement(Ns + "Id", Kompakt(firma.GlaeubigerId)),
                            new XElement(Ns + "SchmeNm", new XElement(Ns + "Prtry", "SEPA")))))),
                    g.Select(p => new XElement(Ns + "DrctDbtTxInf",
                        new XElement(Ns + "PmtId", new XElement(Ns + "EndToEndId", Zeichen(p.EndToEndId, 35))),
                        new XElement(Ns + "InstdAmt", new XAttribute("Ccy", "EUR"), Betrag(p.Betrag)),
                        new XElement(Ns + "DrctDbtTx", new XElement(Ns + "MndtRltdInf",
                            new XElement(Ns + "MndtId", Zeichen(p.MandatsReferenz, 35)),
                            new XElement(Ns + "DtOfSgntr", p.MandatDatum.ToString("yyyy-MM-dd", Inv)))),
                        Agent("DbtrAgt", p.Bic),
                        new XElement(Ns + "Dbtr", new XElement(Ns + "Nm", Zeichen(p.Name, 70))),
                        new XElement(Ns + "DbtrAcct", new XElement(Ns + "Id", new XElement(Ns + "IBAN", Kompakt(p.Iban)))),
                        new XElement(Ns + "RmtInf", new XElement(Ns + "Ustrd", Zeichen(p.Verwendungszweck, 140)))))))));

        // The declaration names UTF-8, and the writer's UTF8Encoding(false) keeps the byte order
        // mark out of the output.
        var dokument = new XDocument(new XDeclaration("1.0", "UTF-8", null), root);
        using var ms = new MemoryStream();
        var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true };
        // The writer is disposed in its own block so that its buffered output is flushed into the
        // stream before ToArray reads it.
        using (var writer = XmlWriter.Create(ms, settings))
        {
            dokument.Save(writer);
        }
        return ms.ToArray();
    }

    /// <summary>Der Zahlungsdienstleister (BIC oder ersatzweise „NOTPROVIDED“).</summary>
    private static XElement Agent(string name, string bic) =>
        new(Ns + name, new XElement(Ns + "FinInstnId",
            string.IsNullOrWhiteSpace(bic)
                ? new XElement(Ns + "Othr", new XElement(Ns + "Id", "NOTPROVIDED"))
                : new XElement(Ns + "BICFI", Kompakt(bic))));

    /// <summary>
    /// Rounds half away from zero and always prints two decimals, for example 12.345 gives "12.35"
    /// and 7 gives "7.00".
    /// </summary>
    private static string Betrag(decimal d) => Math.Round(d, 2, MidpointRounding.AwayFromZero).ToString("0.00", Inv);
    /// <summary>
    /// Removes only spaces and upper-cases the rest, for example "de12 3456" gives "DE123456".
    /// </summary>
    private static string Kompakt(string s) => s.Replace(" ", "").ToUpperInvariant();

    /// <summary>
    /// Begrenzt Texte auf den im SEPA-Regelwerk zugelassenen Zeichensatz
    /// <c>a–z A–Z 0–9 / - ? : ( ) . , ' +</c> (nach ZKA/EPC).
    /// </summary>
    public static string Zeichen(string text, int max)
    {
        // Umlauts and ß are transliterated before filtering, because the filter would otherwise
        // turn them into spaces. Null counts as empty text, & becomes +, and line breaks become
        // spaces.
        var t = (text ?? "").Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue")
            .Replace("Ä", "Ae").Replace("Ö", "Oe").Replace("Ü", "Ue").Replace("ß", "ss")
            .Replace("&", "+").Replace("\r", " ").Replace("\n", " ");
        var sb = new StringBuilder();
        const string sonder = "/-?:().,'+ ";
        foreach (var c in t)
        {
            // Every other character, such as é or @, is replaced by a space rather than dropped,
            // so that words stay separated.
            sb.Append(char.IsAsciiLetterOrDigit(c) || sonder.Contains(c) ? c : ' ');
        }
        // Runs of spaces collapse to one and the ends are trimmed before the length check. The cut
        // to max can leave a trailing space, which is removed again, so "Müller  &  Söhne" gives
        // "Mueller + Soehne".
        var ergebnis = Regex.Replace(sb.ToString(), " {2,}", " ").Trim();
        return ergebnis.Length <= max ? ergebnis : ergebnis[..max].TrimEnd();
    }
}
