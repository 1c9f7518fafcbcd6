/*
 * Turns raw file bytes into an Invoice. Load first checks for a PDF signature. For a PDF it asks
 * PdfXmlExtractor for the embedded invoice XML; otherwise it treats the bytes as XML. ParseXml
 * builds an XDocument and keeps a decoded text copy of the file, and ParseRoot hands the root
 * element to UblParser or CiiParser based only on the root element's local name. Every failure
 * reaches the caller as InvoiceFormatException with a German user-facing message, so callers catch
 * just that one type. LooksLikeInvoice is the cheap check the PDF extractor uses to tell invoice
 * XML from other attachments.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using UglyToad.PdfPig;

namespace Pelvonor.ERechnung;

// =========================================================
//  Laden (XML/PDF) & Format-Erkennung
// =========================================================

public static class InvoiceReader
{
    // --- Datei von der Platte laden ---------------------------------
    public static LoadedInvoice LoadFile(string path)
    {
        // Read errors such as a missing file or denied access are rewrapped, so the caller sees
        // the same exception type as for format problems.
        byte[] bytes;
        try { bytes = File.ReadAllBytes(path); }
        catch (Exception ex) { throw new InvoiceFormatException("Die Datei konnte nicht gelesen werden: " + ex.Message, ex); }
        // Load only knows the file name, so a new result is built to add the full path as
        // SourcePath.
        var li = Load(bytes, Path.GetFileName(path));
        return new LoadedInvoice { Invoice = li.Invoice, XmlBytes = li.XmlBytes, XmlText = li.XmlText,
            SourceName = li.SourceName, EmbeddedXmlName = li.EmbeddedXmlName, SourcePath = path };
    }

    // --- Rohdaten laden: XML ODER PDF mit eingebetteter XML --------
    private static readonly string[] PreferredXmlNames =
        { "factur-x.xml", "zugferd-invoice.xml", "xrechnung.xml", "ZUGFeRD-invoice.xml", "invoice.xml" };

    public static LoadedInvoice Load(byte[] bytes, string sourceName)
    {
        // An empty buffer is rejected here; otherwise it would fail later as invalid XML with a
        // less helpful message.
        if (bytes.Length == 0) throw new InvoiceFormatException("Die Datei ist leer.", null);

        if (IsPdf(bytes))
        {
            // Extract throws InvoiceFormatException when it finds no invoice XML, so a PDF never
            // falls through to plain XML parsing.
            var (embName, embXml) = PdfXmlExtractor.Extract(bytes);
            var inv = ParseXml(embXml, out var text);
            inv.SourceFile    = sourceName;
            inv.SourceKind    = "PDF mit eingebetteter XML (" + embName + ")";
            inv.EmbeddedXmlName = embName;
            // XmlBytes holds the embedded XML here, not the PDF bytes.
            return new LoadedInvoice { Invoice = inv, XmlBytes = embXml, XmlText = text, SourceName = sourceName, EmbeddedXmlName = embName };
        }

        var direct = ParseXml(bytes, out var t);
        direct.SourceFile = sourceName;
        direct.SourceKind = "XML-Datei";
        return new LoadedInvoice { Invoice = direct, XmlBytes = bytes, XmlText = t, SourceName = sourceName };
    }

    public static bool IsPdf(byte[] b)
    {
        // The signature is searched at every start position up to 1024, not only at offset 0, so
        // leading bytes before the header are tolerated. With n as the last start index, i + 3
        // never leaves the array. For a buffer shorter than 4 bytes n is negative, the loop does
        // not run, and the result is false.
        int n = Math.Min(b.Length - 4, 1024);
        for (int i = 0; i <= n; i++)
            if (b[i] == (byte)'%' && b[i + 1] == (byte)'P' && b[i + 2] == (byte)'D' && b[i + 3] == (byte)'F') return true;
        return false;
    }

    // --- XML bytes → Invoice ---------------------------------------
    public static Invoice ParseXml(byte[] xml, out string text)
    {
        XDocument doc;
        try
        {
            // DTDs are skipped and no external resources are resolved. With CheckCharacters off,
            // characters outside the XML range are let through instead of aborting the load.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null, CheckCharacters = false };
            using (var ms = new MemoryStream(xml))
            using (var xr = XmlReader.Create(ms, settings))
                doc = XDocument.Load(xr, LoadOptions.PreserveWhitespace);
        }
        catch (Exception ex) { throw new InvoiceFormatException("Die Datei ist keine gültige XML-Datei (oder beschädigt): " + ex.Message, ex); }

        // The text is decoded from the raw bytes, so it reflects the file as stored rather than
        // the parsed tree.
        text = DecodeText(xml, doc);
        var root = doc.Root ?? throw new InvoiceFormatException("Die XML-Datei enthält kein Wurzelelement.", null);
        return ParseRoot(root);
    }

    public static Invoice ParseRoot(XElement root)
    {
        // Only the local name is compared, so the root element's namespace is never checked.
        string name = root.Name.LocalName;
        // Format errors from the parsers pass through unchanged; any other exception they throw is
        // wrapped with a generic message.
        try
        {
            switch (name)
            {
                case "Invoice":
                case "CreditNote":
                    return UblParser.Parse(root);
                case "CrossIndustryInvoice":
                    return CiiParser.Parse(root);
                case "CrossIndustryDocument":
                    throw new InvoiceFormatException("Dies ist eine ZUGFeRD-1.0-Datei (CrossIndustryDocument). Dieses Format wird nicht unterstützt – unterstützt werden XRechnung (UBL, CII) sowie ZUGFeRD 2.x / Factur-X.", null);
                default:
                    throw new InvoiceFormatException(
                        "Unbekanntes Format: Wurzelelement „" + name + "“. Unterstützt werden XRechnung (UBL Invoice/CreditNote, UN/CEFACT CII) sowie ZUGFeRD/Factur-X.", null);
            }
        }
        catch (InvoiceFormatException) { throw; }
        catch (Exception ex) { throw new InvoiceFormatException("Die Rechnung konnte nicht ausgewertet werden: " + ex.Message, ex); }
    }

    /// <summary>
    /// The declared encoding is used only when the bytes start with no byte order mark. For
    /// example, a file declaring ISO-8859-1 without a BOM is decoded with that code page, while a
    /// file starting with FF FE is read as UTF-16 little endian whatever it declares. An unknown
    /// encoding name leaves UTF-8 in place.
    /// </summary>
    private static string DecodeText(byte[] xml, XDocument doc)
    {
        // Encoding laut XML-Deklaration
        Encoding enc = Encoding.UTF8;
        var decl = doc.Declaration?.Encoding;
        if (!string.IsNullOrWhiteSpace(decl))
        {
            // Registering the code-page provider makes names such as windows-1252 resolvable;
            // without it only the built-in encodings would be found.
            try { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); enc = Encoding.GetEncoding(decl); }
            catch { /* bleibt utf-8 */ }
        }
        // BOM hat Vorrang
        if (xml.Length >= 3 && xml[0] == 0xEF && xml[1] == 0xBB && xml[2] == 0xBF)
            return new UTF8Encoding(false).GetString(xml, 3, xml.Length - 3);
        if (xml.Length >= 2 && xml[0] == 0xFF && xml[1] == 0xFE)
            return Encoding.Unicode.GetString(xml, 2, xml.Length - 2);
        if (xml.Length >= 2 && xml[0] == 0xFE && xml[1] == 0xFF)
            return Encoding.BigEndianUnicode.GetString(xml, 2, xml.Length - 2);
        return enc.GetString(xml);
    }

    // --- Sieht ein Byte-Puffer wie eine Rechnungs-XML aus? ---------
    internal static bool LooksLikeInvoice(byte[] data)
    {
        // Reads only up to the first element and judges by its local name, so the rest of the
        // document need not be well formed; input that cannot be parsed yields false.
        try
        {
            using var ms = new MemoryStream(data);
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
            using var xr = XmlReader.Create(ms, settings);
            while (xr.Read())
                if (xr.NodeType == XmlNodeType.Element)
                {
                    var n = xr.LocalName;
                    // ZUGFeRD 1.0 roots count as a match here, so such an attachment is picked and
                    // then rejected by ParseRoot with its dedicated message.
                    return n == "Invoice" || n == "CreditNote" || n == "CrossIndustryInvoice" || n == "CrossIndustryDocument";
                }
        }
        catch { }
        return false;
    }
}
