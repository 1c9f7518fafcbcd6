/*
 * Finds the invoice XML inside a PDF in two passes. First it lists the PDF's embedded files
 * through PdfPig and picks one by preferred name, then by content. If none qualifies, it scans the
 * raw bytes for stream objects, inflating them where possible, and tests each one with
 * InvoiceReader.LooksLikeInvoice. When both passes fail it throws, and the message depends on
 * whether the PDF had any attachments at all.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace Pelvonor.ERechnung;

/// <summary>Holt die eingebettete ZUGFeRD-/Factur-X-/XRechnung-XML aus einer PDF-Datei.</summary>
public static class PdfXmlExtractor
{
    private static readonly string[] Preferred =
        { "factur-x.xml", "zugferd-invoice.xml", "xrechnung.xml", "invoice.xml" };

    public static (string Name, byte[] Data) Extract(byte[] pdf)
    {
        // 1) Eingebettete Dateien der PDF (/EmbeddedFiles)
        var attachments = new List<(string Name, byte[] Data)>();
        // Any PdfPig failure, whether for the whole document or a single file, is swallowed so the
        // raw stream scan still gets a chance.
        try
        {
            using var doc = PdfDocument.Open(pdf);
            if (doc.Advanced.TryGetEmbeddedFiles(out var files))
                foreach (var f in files)
                {
                    try
                    {
                        var data = f.Bytes.ToArray();
                        if (data.Length > 0) attachments.Add((f.Name ?? "", data));
                    }
                    catch { }
                }
        }
        catch { }

        var pick = Pick(attachments);
        if (pick != null) return pick.Value;

        // 2) Rohsuche in den Streams (ggf. Flate-dekomprimiert)
        var raw = ScanStreams(pdf);
        if (raw != null) return raw.Value;

        if (attachments.Count > 0)
            throw new InvoiceFormatException("Die PDF enthält Dateianhänge, aber keine E-Rechnungs-XML (z. B. factur-x.xml). Es handelt sich vermutlich um eine normale PDF-Rechnung ohne strukturierte Daten.", null);
        throw new InvoiceFormatException("Die PDF enthält keine eingebettete E-Rechnungs-XML (factur-x.xml / zugferd-invoice.xml / xrechnung.xml). Es handelt sich um eine normale PDF-Rechnung – kein ZUGFeRD/Factur-X.", null);
    }

    /// <summary>
    /// Preferred names are tried in order and matched case-insensitively on the file-name part
    /// only, and the content must also look like an invoice. Failing that, the first invoice-like
    /// attachment wins. A missing hit shows up as a default tuple whose Data is null.
    /// </summary>
    private static (string, byte[])? Pick(List<(string Name, byte[] Data)> list)
    {
        foreach (var pref in Preferred)
        {
            var hit = list.FirstOrDefault(x =>
                string.Equals(Path.GetFileName(x.Name), pref, StringComparison.OrdinalIgnoreCase) && InvoiceReader.LooksLikeInvoice(x.Data));
            if (hit.Data != null) return (hit.Name, hit.Data);
        }
        var any = list.FirstOrDefault(x => InvoiceReader.LooksLikeInvoice(x.Data));
        return any.Data == null ? null : (any.Name, any.Data);
    }

    /// <summary>Sucht in den rohen PDF-Bytes nach Streams, die eine Rechnungs-XML enthalten (auch FlateDecode).</summary>
    private static (string, byte[])? ScanStreams(byte[] pdf)
    {
        // Latin1 maps each byte to exactly one char, so string positions equal byte offsets and
        // can be passed straight to BlockCopy on the original array.
        string s = Encoding.Latin1.GetString(pdf);
        int pos = 0;
        while (true)
        {
            // Example: with endstream at offset 100, the search finds stream at 103, sees end just
            // before it and resumes at 109.
            int kw = s.IndexOf("stream", pos, StringComparison.Ordinal);
            if (kw < 0) break;
            // "endstream" enthält ebenfalls "stream" – überspringen
            if (kw >= 3 && s.AsSpan(kw - 3, 3).SequenceEqual("end")) { pos = kw + 6; continue; }
            int start = kw + 6;
            // A single CR, LF or CRLF after the keyword is the line break before the data and is
            // not copied into the content.
            if (start < s.Length && s[start] == '\r') start++;
            if (start < s.Length && s[start] == '\n') start++;
            int end = s.IndexOf("endstream", start, StringComparison.Ordinal);
            // Without an endstream after this point no later stream can be closed either, so the
            // scan stops.
            if (end < 0) break;
            var content = new byte[end - start];
            Buffer.BlockCopy(pdf, start, content, 0, content.Length);
            pos = end + 9;
            // Streams under 50 bytes are skipped without trying to decompress them.
            if (content.Length < 50) continue;

            // Data that is not zlib simply leaves inflated null; the raw bytes are still checked.
            byte[]? inflated = null;
            try
            {
                using var src = new MemoryStream(content);
                using var z = new ZLibStream(src, CompressionMode.Decompress);
                using var dst = new MemoryStream();
                z.CopyTo(dst);
                inflated = dst.ToArray();
            }
            catch { }

            // The inflated form is tried first, so compressed XML is returned decompressed, and
            // candidates of 100 bytes or less are ignored. A fixed name is reported because a raw
            // stream carries no file name.
            foreach (var candidate in new[] { inflated, content })
            {
                if (candidate == null || candidate.Length <= 100) continue;
                if (InvoiceReader.LooksLikeInvoice(candidate))
                    return ("eingebettet.xml", candidate);
            }
        }
        return null;
    }
}
