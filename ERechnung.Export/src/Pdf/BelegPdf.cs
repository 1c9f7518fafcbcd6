/*
 * Builds the receipt's PDF and checks finished PDF/A-3 files. `Erzeuge` computes the totals and
 * lays out the MigraDoc document. For billing documents it also generates the XML, wraps it as a
 * Factur-X attachment and passes both to `PdfA3.Erzeuge`. `ErzeugeDruck` follows the same path
 * with letterhead and no attachment. `PdfA3Pruefer` reopens bytes with PdfSharp under the shared
 * `PdfA3.Sperre` lock and collects German problem messages instead of throwing on failed checks.
 */
using ERechnung.Core.Berechnung;
using ERechnung.Core.Layout;
using ERechnung.Core.Model;
using ERechnung.Export.ERechnung;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Shapes;
using MigraDoc.Rendering;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace ERechnung.Export.Pdf;

/// <summary>
/// Erzeugt die lesbare Fassung des Beleges: erst das MigraDoc-Dokument, dann die daraus
/// errechnete XRechnung, danach die PDF/A-3-Datei mit eingebettetem XML.
/// </summary>
public static class BelegPdf
{
    /// <param name="zeitpunkt">
    /// Erstellungszeitpunkt. <c>null</c> übernimmt die aktuelle Zeit; bei Proben und
    /// Tests wird ein fester vorgegeben, damit die Datei reproduzierbar bleibt.
    /// </param>
    public static BelegDateien Erzeuge(
        Beleg beleg, Firma firma, ERechnungOptionen? optionen = null, DateTime? zeitpunkt = null)
    {
        // A missing options object falls back to defaults, so `Verweise`, `Layout` and `Format`
        // below can be read without null checks.
        optionen ??= new ERechnungOptionen();
        var summen = Belegrechner.Berechne(beleg, beleg.Vorauszahlung);
        // The null letterhead keeps this version free of stationery, unlike `ErzeugeDruck`, which
        // passes its `Briefkopf` in the same position.
        var dokument = StandardLayout.Erzeuge(beleg, firma, summen, null, optionen.Verweise, optionen.Layout);

        byte[]? xml = null;
        FacturXAnhang? anhang = null;
        // Only billing documents get XML; for all others both `xml` and `anhang` stay null, and
        // the PDF has no attachment.
        if (beleg.IstRechnungsbeleg)
        {
            xml = ERechnungErzeuger.ErzeugeXml(beleg, firma, optionen);
            // Maps the chosen format to the Factur-X profile name for the attachment; any format
            // other than the two listed falls back to "EN 16931".
            var profil = optionen.Format switch
            {
                ERechnungsformat.ZugferdExtended => "EXTENDED",
                ERechnungsformat.XRechnungCii => "XRECHNUNG",
                _ => "EN 16931"
            };
            anhang = new FacturXAnhang(xml, profil, "factur-x.xml");
        }
        // The XML bytes are returned beside the PDF so callers can use them without reading them
        // back out of the file.
        return new BelegDateien(PdfA3.Erzeuge(dokument, anhang, zeitpunkt), xml);
    }

    /// <summary>
    /// Druckausgabe: dasselbe kaufmännische Dokument auf Briefpapier, ohne XRechnung.
    /// <paramref name="abzuege"/> ersetzt als vollständige Abzugsliste die Anzahlungszeilen,
    /// <paramref name="layout"/> verschiebt den Anschriftblock in die Briefpapier-Fenster.
    /// </summary>
    public static byte[] ErzeugeDruck(
        Beleg beleg, Firma firma, Briefkopf briefkopf,
        DateTime? zeitpunkt = null,
        IReadOnlyList<Rechnungsverweis>? abzuege = null,
        Layoutdefinition? layout = null)
    {
        var summen = Belegrechner.Berechne(beleg, beleg.Vorauszahlung);
        var dokument = StandardLayout.Erzeuge(
            beleg, firma, summen, briefkopf, abzuege, layout);
        return PdfA3.Erzeuge(dokument, null, zeitpunkt);
    }
}

/// <summary>
/// Prüft die eigenen PDF/A-3-Dateien gegen die von PDF/A verlangten Merkmale, soweit sie sich an der
/// Struktur der Datei prüfen lassen.
/// </summary>
public static partial class PdfA3Pruefer
{
    /// <summary>
    /// Singleline lets `.` span line breaks inside the element, and the lazy `.*?` stops at the
    /// first closing tag.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("<pdf:Producer>(.*?)</pdf:Producer>", System.Text.RegularExpressions.RegexOptions.Singleline)]
    private static partial System.Text.RegularExpressions.Regex XmpProducer();

    /// <param name="erwarteXml">
    /// Bei Angeboten, Bestellungen und Mahnungen gibt es kein eingebettetes XML und keine
    /// Erweiterungsschemata.
    /// </param>
    public static IReadOnlyList<string> Pruefe(byte[] pdfBytes, bool erwarteXml)
    {
        // Takes the same lock as the PDF producer, so a check never runs while another thread
        // holds `PdfA3.Sperre`.
        lock (PdfA3.Sperre)
            return PruefeGesperrt(pdfBytes, erwarteXml);
    }

    /// <summary>
    /// Runs every check in turn and only appends messages, so one failure does not hide later ones;
    /// an empty list means all checks passed.
    /// </summary>
    private static IReadOnlyList<string> PruefeGesperrt(byte[] pdfBytes, bool erwarteXml)
    {
        var problem = new List<string>();

        // Dateiaufbau: PDF 1.7, Binärkennung in Zeile 2.
        var kopf = System.Text.Encoding.ASCII.GetString(pdfBytes, 0, 8);
        // The first eight bytes must be the header "%PDF-1.7"; input shorter than eight bytes
        // makes `GetString` throw.
        if (!kopf.StartsWith("%PDF-1.7", StringComparison.Ordinal))
            problem.Add($"PDF-Version {kopf} statt 1.7.");

        // Unlike `BriefpapierPruefen`, errors while opening are not caught here and reach the
        // caller.
        using var geladen = PdfReader.Open(new MemoryStream(pdfBytes), PdfDocumentOpenMode.ReadOnly);
        var katalog = geladen.Internals.Catalog;

        // Keine Verschlüsselung.
        if (System.Text.Encoding.Latin1.GetString(pdfBytes).Contains("/Encrypt"))
            problem.Add("PDF ist verschlüsselt (in PDF/A unzulässig).");

        // Latin1 maps each byte to one char, so `c > 127` counts bytes of 128 or more; "%"
        // followed by four such bytes passes, three do not.
        var zeile2 = System.Text.Encoding.Latin1.GetString(pdfBytes).Split('\n').ElementAtOrDefault(1) ?? "";
        if (!zeile2.StartsWith('%') || zeile2.Count(c => c > 127) < 4)
            problem.Add("Binärkennung in Zeile 2 fehlt.");

        // XMP: pdfaid 3B, Producer, Titel und Factur-X-Erweiterung widersprechen sich nicht.
        var xmp = Metadaten(geladen);
        if (xmp == null)
            problem.Add("XMP-Metadaten fehlen.");
        else
        {
            if (!xmp.Contains("<pdfaid:part>3</pdfaid:part>")) problem.Add("XMP: pdfaid:part 3 fehlt.");
            if (!xmp.Contains("<pdfaid:conformance>B</pdfaid:conformance>")) problem.Add("XMP: pdfaid:conformance B fehlt.");

            var producerXml = XmpProducer().Match(xmp);
            // Escaping the Info producer turns "A & B" into "A &amp; B", the form it takes in the
            // XMP text, so both sides compare as written.
            if (!producerXml.Success || System.Security.SecurityElement.Escape(geladen.Info.Producer) != producerXml.Groups[1].Value)
                problem.Add("Producer in Info und XMP stimmen nicht überein.");

            // The title only has to appear somewhere in the XMP text, not in a particular element.
            if (!xmp.Contains(System.Security.SecurityElement.Escape(geladen.Info.Title)))
                problem.Add("Titel in Info und XMP stimmen nicht überein.");

            if (erwarteXml && !xmp.Contains("urn:factur-x:pdfa:CrossIndustryDocument:invoice:1p0#"))
                problem.Add("Factur-X-XMP-Erweiterung fehlt.");
        }

        // OutputIntent mit GTS_PDFA1 und ICC-Profil.
        var intents = katalog.Elements.GetArray("/OutputIntents");
        if (intents is null || intents.Elements.Count == 0)
            problem.Add("OutputIntent fehlt.");
        else
        {
            // The first intent may be an indirect reference or an inline dictionary; the reference
            // is tried first.
            var intent = (intents.Elements.GetReference(0)?.Value as PdfDictionary) ?? intents.Elements.GetDictionary(0);
            if (intent?.Elements.GetName("/S") != "/GTS_PDFA1") problem.Add("OutputIntent ist nicht GTS_PDFA1.");
            if (intent?.Elements["/DestOutputProfile"] == null) problem.Add("ICC-Profil im OutputIntent fehlt.");
        }

        // Sämtliche Schriften eingebettet.
        foreach (var objekt in geladen.Internals.GetAllObjects().OfType<PdfDictionary>())
        {
            // A font descriptor counts as embedded if it has any of FontFile, FontFile2 or
            // FontFile3, which hold Type 1, TrueType and CFF/OpenType programs.
            if (objekt.Elements.GetName("/Type") != "/FontDescriptor") continue;
            if (objekt.Elements["/FontFile"] == null && objekt.Elements["/FontFile2"] == null && objekt.Elements["/FontFile3"] == null)
                problem.Add($"Schrift nicht eingebettet: {objekt.Elements.GetName("/FontName")}.");
        }

        // Eingebettetes XML: Anhang mit passendem Namen und Beziehung, /AF im Katalog.
        var xml = LeseEingebetteteXml(geladen, out var spec);
        if (erwarteXml)
        {
            if (xml == null) problem.Add("Eingebettete factur-x.xml fehlt.");
            // `spec` is the specification of the returned XML, or of the last pair examined when
            // none matched. An existing spec whose relationship is not one of the three names is
            // reported.
            if (spec != null && spec.Elements.GetName("/AFRelationship") is not ("/Alternative" or "/Data" or "/Source"))
                problem.Add("AFRelationship der XML fehlt.");
            if (katalog.Elements.GetArray("/AF") == null) problem.Add("/AF im Katalog fehlt.");
        }

        return problem;
    }

    /// <summary>
    /// Prüft eine Vorlagen-PDF darauf, ob sie als Briefpapier übernommen werden kann: nicht
    /// verschlüsselt, sämtliche Schriften eingebettet. Ergebnis ist die deutschsprachige Trefferliste;
    /// leer heißt übernehmbar.
    /// </summary>
    public static IReadOnlyList<string> BriefpapierPruefen(byte[] pdfBytes)
    {
        var problem = new List<string>();
        // Every failure while opening or scanning is caught and becomes a message, so a broken
        // template yields a list entry instead of an exception.
        lock (PdfA3.Sperre)
        {
            try
            {
                using var geladen = PdfReader.Open(new MemoryStream(pdfBytes), PdfDocumentOpenMode.ReadOnly);
                if (System.Text.Encoding.Latin1.GetString(pdfBytes).Contains("/Encrypt"))
                    problem.Add("Die PDF-Datei ist verschlüsselt.");
                foreach (var objekt in geladen.Internals.GetAllObjects().OfType<PdfDictionary>())
                {
                    if (objekt.Elements.GetName("/Type") != "/FontDescriptor") continue;
                    // `TrimStart` drops the PDF name slash, so "/Arial" is reported as "Arial".
                    if (objekt.Elements["/FontFile"] == null && objekt.Elements["/FontFile2"] == null
                        && objekt.Elements["/FontFile3"] == null)
                        problem.Add("Schrift nicht eingebettet: " + objekt.Elements.GetName("/FontName").TrimStart('/'));
                }
            }
            catch (Exception ausnahme)
            {
                problem.Add("Die PDF-Datei kann nicht vektoriell übernommen werden (" + ausnahme.Message + ").");
            }
        }
        // Several descriptors for the same font would give identical messages; `Distinct` keeps
        // one of each.
        return problem.Distinct().ToList();
    }

    public static string? Metadaten(PdfDocument pdf)
    {
        PdfCatalog kat() => pdf.Internals.Catalog;
        // /Metadata may be an indirect reference or an inline dictionary, so both are tried.
        var meta = (kat().Elements.GetReference("/Metadata")?.Value as PdfDictionary) ?? kat().Elements.GetDictionary("/Metadata");
        // Returns the decoded stream content as UTF-8 text, or null when the catalog has no
        // metadata stream.
        return meta?.Stream is { } stream ? System.Text.Encoding.UTF8.GetString(stream.UnfilteredValue) : null;
    }

    /// <summary>
    /// The public overload opens the bytes under the lock and discards the file specification.
    /// </summary>
    public static byte[]? LeseEingebetteteXml(byte[] pdfBytes)
    {
        lock (PdfA3.Sperre)
        {
            using var geladen = PdfReader.Open(new MemoryStream(pdfBytes), PdfDocumentOpenMode.ReadOnly);
            return LeseEingebetteteXml(geladen, out _);
        }
    }

    private static byte[]? LeseEingebetteteXml(PdfDocument pdf, out PdfDictionary? spec)
    {
        spec = null;
        // Only a flat /Names array under /EmbeddedFiles is read; a name tree split into /Kids
        // yields null here.
        var namen = pdf.Internals.Catalog.Elements.GetDictionary("/Names")?.Elements.GetDictionary("/EmbeddedFiles");
        var dateien = namen?.Elements.GetArray("/Names");
        if (dateien == null) return null;

        // The array alternates name and specification; `i + 1 < Count` skips a trailing unpaired
        // name, so four elements give i = 0 and 2.
        for (var i = 0; i + 1 < dateien.Elements.Count; i += 2)
        {
            var dateiname = (dateien.Elements[i] as PdfString)?.Value;
            spec = (dateien.Elements.GetReference(i + 1)?.Value as PdfDictionary) ?? dateien.Elements.GetDictionary(i + 1);
            // Pairs without an /EF dictionary hold no file stream and are skipped.
            if (spec?.Elements.GetDictionary("/EF") is not { } ef) continue;
            var stream = (ef.Elements.GetReference("/F")?.Value as PdfDictionary) ?? ef.Elements.GetDictionary("/F");
            // The first entry whose name ends in ".xml", in any case, and has a stream is
            // returned; the name does not have to be factur-x.xml.
            if (stream?.Stream != null && dateiname?.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) == true)
                return stream.Stream.UnfilteredValue;
        }
        return null;
    }
}
