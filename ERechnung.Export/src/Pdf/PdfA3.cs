/*
 * Renders a MigraDoc document to PDF bytes as PDF/A-3b, optionally with an embedded XML invoice
 * attachment. Rendering, the sRGB output intent and the optional watermark happen in one PDFsharp
 * pass. The result is saved, reopened in Modify mode for version, Info fields and attachment, and
 * saved again. An XMP packet built from that saved state is then appended as an incremental
 * revision written by hand. All rendering and font setup runs under the shared Sperre lock.
 */
using System.Globalization;
using System.Security;
using MigraDoc.DocumentObjectModel;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace ERechnung.Export.Pdf;

/// <summary>
/// Rendert ein MigraDoc-Dokument als PDF/A-3b, optional mit eingebetteter
/// <see cref="FacturXAnhang">Factur-X/ZUGFeRD-XML</see> und passenden XMP-Metadaten.
/// </summary>
public static class PdfA3
{
  /// <summary>
  /// Serialises font setup, rendering and the image decoding in PdfBild, which locks the same
  /// object, so library-global state is never touched by two threads at once.
  /// </summary>
  internal static readonly Lock Sperre = new();

  private static bool _schriftenEingerichtet;

  /// <summary>Erzeugerin der Datei (Creator-Metadatum).</summary>
  public const string Erzeuger = "AVO-Kontor";

  /// <summary>
  /// Richtet die Schriften ein, die beim Rendern gebraucht werden (Idempotent – mehrfacher Aufruf
  /// tut nichts). Bewusst von außen rufbar, damit fehlende Schriftquellen sofort auffallen statt
  /// erst beim ersten PDF-Druck.
  /// </summary>
  public static void SchriftenEinrichten()
  {
    lock (Sperre)
    {
      // The flag is set only after configuration succeeds, so a setup that throws is retried on
      // the next call.
      if (_schriftenEingerichtet)
        return;

      if (OperatingSystem.IsWindows())
      {
        // Unter Windows werden die Systemschriften verwendet.
        GlobalFontSettings.UseWindowsFontsUnderWindows = true;
      }
      else
      {
        // On other systems the font resolver is replaced by a FreieSchriften instance, which must
        // be set before the first render.
        GlobalFontSettings.FontResolver = new FreieSchriften();
      }

      _schriftenEingerichtet = true;
    }
  }

  /// <param name="anhang">
  /// Zu bettende XML; fehlt sie, entsteht ein normales PDF/A-3b.
  /// </param>
  /// <param name="zeitpunkt">Zeitpunkt für Erstellungs- und Änderungsdatum; ohne Angabe gilt DateTime.Now.</param>
  public static byte[] Erzeuge(Document dokument, FacturXAnhang? anhang = null, DateTime? zeitpunkt = null)
  {
    lock (Sperre)
      return ErzeugeGesperrt(dokument, anhang, zeitpunkt);
  }

  private static byte[] ErzeugeGesperrt(Document dokument, FacturXAnhang? anhang, DateTime? zeitpunkt)
  {
    // Runs while Sperre is already held by Erzeuge, so setup and rendering cannot interleave with
    // another thread.
    SchriftenEinrichten();

    // Ohne Zeitpunkt gilt die aktuelle Lokalzeit.
    var jetzt = zeitpunkt ?? DateTime.Now;

    var renderer = new MigraDoc.Rendering.PdfDocumentRenderer { Document = dokument };
    renderer.PdfDocument = new PdfDocument();
    renderer.RenderDocument();
    // The watermark is drawn only for this exact Keywords value, after rendering and before the
    // first save, so it ends up in the page content.
    if (dokument.Info.Keywords == "AVO-Kontor:Musterrechnung")
      Wasserzeichen.Zeichnen(renderer.PdfDocument);

    // Added before saving so the output intent is part of the bytes that are reopened below.
    SetzeOutputIntent(renderer.PdfDocument);

    // Gerendertes Dokument speichern und zum Ergänzen von Metadaten und Anhang neu öffnen.
    using var pdf = new MemoryStream();
    // The second argument leaves the stream open; the position is reset so PdfReader reads from
    // the start.
    renderer.PdfDocument.Save(pdf, false);
    pdf.Position = 0;

    using var aktuell = PdfReader.Open(pdf, PdfDocumentOpenMode.Modify);
    // Ausgabe als PDF 1.7.
    aktuell.Version = 17;
    var info = aktuell.Info;
    // Missing MigraDoc values become empty strings, so the XMP later built from these fields never
    // receives null.
    info.Title = dokument.Info.Title ?? "";
    info.Author = dokument.Info.Author ?? "";
    info.Subject = dokument.Info.Subject ?? "";
    info.Creator = Erzeuger;
    info.CreationDate = jetzt;
    info.ModificationDate = jetzt;

    // Without an attachment no name tree, AF entry or Factur-X XMP schema is written.
    if (anhang is not null)
      BetteXmlEin(aktuell, anhang, jetzt);

    using var ausgabe = new MemoryStream();
    aktuell.Save(ausgabe, false);
    var daten = ausgabe.ToArray();

    // XMP aus den Angaben des gespeicherten Stands bauen.
    using var fertig = PdfReader.Open(new MemoryStream(daten), PdfDocumentOpenMode.Import);
    // Values are read back from the saved file so the XMP matches the Info dictionary exactly,
    // including the Producer, which this code never sets.
    var xmp = BaueXmp(
      fertig.Info.Title, fertig.Info.Author, fertig.Info.Subject, fertig.Info.Producer,
      fertig.Info.CreationDate, fertig.Info.ModificationDate, anhang);

    // The XMP is appended as a new revision instead of through PDFsharp, so every byte of the
    // saved file stays unchanged.
    return InkrementellesMetadatenUpdate(daten, xmp);
  }

  /// <summary>
  /// Hängt eine Revision mit neuem XMP-Metadaten-Stream, dem darauf verweisenden Katalog und
  /// einer neuen Querverweistabelle ans Dokument an.
  /// </summary>
  internal static byte[] InkrementellesMetadatenUpdate(byte[] pdf, byte[] xmp)
  {
    // Latin-1 maps each byte to exactly one char, so string indexes equal byte offsets and binary
    // stream content survives unchanged.
    var latin = System.Text.Encoding.Latin1;
    var roh = latin.GetString(pdf);
    // The last trailer belongs to the newest revision, which is the one to extend.
    var ende = roh.LastIndexOf("trailer", StringComparison.Ordinal);
    var trailer = roh[ende..];

    // Returns the first capture group as an integer, e.g. "/Size 12" with the /Size pattern gives
    // 12; a missing key leaves an empty string, which int.Parse rejects.
    int Nummer(string muster) => int.Parse(
      System.Text.RegularExpressions.Regex.Match(trailer, muster).Groups[1].Value,
      NumberStyles.Integer, CultureInfo.InvariantCulture);

    var größe = Nummer(@"/Size\s+(\d+)");
    var rootZahl = Nummer(@"/Root\s+(\d+)\s+0\s+R");
    var infoZahl = Nummer(@"/Info\s+(\d+)\s+0\s+R");
    // The whole /ID array is copied verbatim into the new trailer; it is empty when the trailer
    // has none.
    var id = System.Text.RegularExpressions.Regex.Match(trailer, @"/ID\s*\[[^\]]*\]").Value;
    // The number after the last startxref is the offset of the previous cross-reference section
    // and becomes /Prev.
    var prev = long.Parse(
      System.Text.RegularExpressions.Regex.Match(roh[roh.LastIndexOf("startxref", StringComparison.Ordinal)..], @"startxref\s+(\d+)")
        .Groups[1].Value,
      CultureInfo.InvariantCulture);

    // Catalog aus dem bisherigen Stand ziehen und nur den Metadata-Eintrag ergänzen/ersetzen.
    var katalogKopfEnde = roh.LastIndexOf($"\n{rootZahl} 0 obj", StringComparison.Ordinal) + 1;
    // The +1 above skips the newline before the object header; the body runs from after "N 0 obj"
    // to the next endobj.
    var katalogEnde = roh.IndexOf("endobj", katalogKopfEnde, StringComparison.Ordinal);
    var katalog = roh[(katalogKopfEnde + $"{rootZahl} 0 obj".Length)..katalogEnde].Trim();
    // The old /Size is the first unused object number, e.g. Size 12 gives XMP object 12 and a new
    // Size of 13.
    var xmpZahl = größe;
    // An existing /Metadata reference is redirected; otherwise the entry is inserted right after
    // the first "<<" of the catalog.
    katalog = System.Text.RegularExpressions.Regex.IsMatch(katalog, @"/Metadata\s+\d+\s+0\s+R")
      ? System.Text.RegularExpressions.Regex.Replace(katalog, @"/Metadata\s+\d+\s+0\s+R", $"/Metadata {xmpZahl} 0 R")
      : katalog.Insert(katalog.IndexOf("<<", StringComparison.Ordinal) + 2, $"/Metadata {xmpZahl} 0 R");

    using var ms = new MemoryStream();
    ms.Write(pdf);
    // Ensures the appended objects start on their own line.
    if (pdf[^1] != (byte)'\n')
      Schreibe("\n");

    // Offsets are taken before each object is written, because the xref entries must point at the
    // object header.
    var xmpOffset = ms.Position;
    // The stream is written unfiltered, so /Length is simply the XMP byte count.
    Schreibe($"{xmpZahl} 0 obj\n<</Type/Metadata/Subtype/XML/Length {xmp.Length}>>\nstream\n");
    ms.Write(xmp);
    Schreibe("\nendstream\nendobj\n");

    var katalogOffset = ms.Position;
    // Rewrites the catalog under its existing number; the newer xref entry overrides the old
    // object.
    Schreibe($"{rootZahl} 0 obj\n{katalog}\nendobj\n");

    var xrefOffset = ms.Position;
    Schreibe("xref\n");
    // One subsection per object in ascending order; each entry is exactly 20 bytes, e.g. offset
    // 5123 becomes "0000005123 00000 n\r\n".
    foreach (var (zahl, offset) in new[] { (rootZahl, katalogOffset), (xmpZahl, xmpOffset) }.OrderBy(x => x.Item1))
      Schreibe($"{zahl} 1\n{offset:0000000000} 00000 n\r\n");

    // /Prev chains to the earlier xref, so readers still find every object not redefined here.
    Schreibe($"trailer\n<</Size {xmpZahl + 1}/Root {rootZahl} 0 R/Info {infoZahl} 0 R{id}/Prev {prev}>>\nstartxref\n{xrefOffset}\n%%EOF\n");

    return ms.ToArray();

    // Uses Latin-1 as well, so written byte counts match the string lengths used for offsets.
    void Schreibe(string s) => ms.Write(latin.GetBytes(s));
  }

  private static byte[] SrgbProfil()
  {
    // Das sRGB-Farbprofil für den PDF/A-Output-Intent liegt als eingebettete Ressource in PDFsharp.
    var assembly = typeof(PdfDocument).Assembly;
    // Single throws unless exactly one resource name ends with the profile file name.
    var ressource = assembly.GetManifestResourceNames().Single(n => n.EndsWith("sRGB2014.icc", StringComparison.Ordinal));
    using var strom = assembly.GetManifestResourceStream(ressource)!;
    using var kopie = new MemoryStream();
    strom.CopyTo(kopie);
    return kopie.ToArray();
  }

  private static void SetzeOutputIntent(PdfDocument pdf)
  {
    var profil = new PdfDictionary(pdf);
    profil.CreateStream(SrgbProfil());
    // /N 3 declares three colour components, matching an RGB profile.
    profil.Elements.SetInteger("/N", 3);
    pdf.Internals.AddObject(profil);

    var intent = new PdfDictionary(pdf);
    intent.Elements.SetName("/Type", "/OutputIntent");
    intent.Elements.SetName("/S", "/GTS_PDFA1");
    intent.Elements["/OutputConditionIdentifier"] = new PdfString("sRGB IEC61966-2.1");
    intent.Elements["/Info"] = new PdfString("sRGB IEC61966-2.1");
    intent.Elements["/DestOutputProfile"] = profil.Reference;
    pdf.Internals.AddObject(intent);

    var intents = new PdfArray(pdf);
    intents.Elements.Add(intent.Reference);
    // Replaces any existing /OutputIntents with a one-element array.
    pdf.Internals.Catalog.Elements["/OutputIntents"] = intents;
  }

  private static void BetteXmlEin(PdfDocument pdf, FacturXAnhang anhang, DateTime jetzt)
  {
    // EmbeddedFile-Stream.
    var datei = new PdfDictionary(pdf);
    // The stream holds the raw XML bytes; /Params records their size and uses the same timestamp
    // as the document dates.
    datei.CreateStream(anhang.Xml);
    datei.Elements.SetName("/Type", "/EmbeddedFile");
    datei.Elements["/Subtype"] = new PdfName("/text/xml");
    var dateiParams = new PdfDictionary(pdf);
    dateiParams.Elements.SetInteger("/Size", anhang.Xml.Length);
    dateiParams.Elements["/ModDate"] = new PdfDate(jetzt);
    datei.Elements["/Params"] = dateiParams;
    pdf.Internals.AddObject(datei);

    // Filespec mit AFRelationship /Alternative.
    var filespec = new PdfDictionary(pdf);
    filespec.Elements.SetName("/Type", "/Filespec");
    // The name is written both as /F and as Unicode /UF, and /EF points both at the same stream.
    filespec.Elements["/F"] = new PdfString(anhang.Dateiname);
    filespec.Elements["/UF"] = new PdfString(anhang.Dateiname, PdfStringEncoding.Unicode);
    filespec.Elements["/Desc"] = new PdfString("Factur-X/ZUGFeRD Rechnungsdaten");
    filespec.Elements.SetName("/AFRelationship", "/Alternative");
    var ef = new PdfDictionary(pdf);
    ef.Elements["/F"] = datei.Reference;
    ef.Elements["/UF"] = datei.Reference;
    filespec.Elements["/EF"] = ef;
    pdf.Internals.AddObject(filespec);

    // Namensbaum und AF im Katalog.
    var katalog = pdf.Internals.Catalog;
    // An existing /Names dictionary is reused, but its /EmbeddedFiles entry is replaced by a tree
    // holding only this file.
    var namen = katalog.Elements.GetDictionary("/Names");
    if (namen is null)
    {
      namen = new PdfDictionary(pdf);
      katalog.Elements["/Names"] = namen;
    }
    var eingebettet = new PdfDictionary(pdf);
    var eintraege = new PdfArray(pdf);
    eintraege.Elements.Add(new PdfString(anhang.Dateiname));
    eintraege.Elements.Add(filespec.Reference);
    eingebettet.Elements["/Names"] = eintraege;
    namen.Elements["/EmbeddedFiles"] = eingebettet;

    var af = new PdfArray(pdf);
    af.Elements.Add(filespec.Reference);
    // /AF associates the file with the document itself; any existing /AF array is replaced.
    katalog.Elements["/AF"] = af;
  }

  private static byte[] BaueXmp(string titel, string autor, string beschreibung, string producer,
    DateTime erstellt, DateTime geaendert, FacturXAnhang? anhang)
  {
    // E escapes XML special characters; D writes the local time with its offset as ±hh:mm.
    static string E(string s) => SecurityElement.Escape(s) ?? "";
    static string D(DateTime n) => n.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);

    // ModifyDate and MetadataDate both take the modification time.
    var jetzt = D(geaendert);
    var sb = new System.Text.StringBuilder();
    sb.Append("<?xpacket begin=\"\uFEFF\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?>\n");
    sb.Append("<x:xmpmeta xmlns:x=\"adobe:ns:meta/\">\n<rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\">\n");
    // Declares PDF/A part 3, conformance level B.
    sb.Append("<rdf:Description rdf:about=\"\" xmlns:pdfaid=\"http://www.aiim.org/pdfa/ns/id/\"><pdfaid:part>3</pdfaid:part><pdfaid:conformance>B</pdfaid:conformance></rdf:Description>\n");
    sb.Append("<rdf:Description rdf:about=\"\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\">");
    sb.Append("<dc:format>application/pdf</dc:format>");
    sb.Append($"<dc:title><rdf:Alt><rdf:li xml:lang=\"x-default\">{E(titel)}</rdf:li></rdf:Alt></dc:title>");
    sb.Append($"<dc:creator><rdf:Seq><rdf:li>{E(autor)}</rdf:li></rdf:Seq></dc:creator>");
    sb.Append($"<dc:description><rdf:Alt><rdf:li xml:lang=\"x-default\">{E(beschreibung)}</rdf:li></rdf:Alt></dc:description>");
    sb.Append("</rdf:Description>\n");
    sb.Append($"<rdf:Description rdf:about=\"\" xmlns:pdf=\"http://ns.adobe.com/pdf/1.3/\"><pdf:Producer>{E(producer)}</pdf:Producer></rdf:Description>\n");
    sb.Append($"<rdf:Description rdf:about=\"\" xmlns:xmp=\"http://ns.adobe.com/xap/1.0/\"><xmp:CreatorTool>{Erzeuger}</xmp:CreatorTool><xmp:CreateDate>{D(erstellt)}</xmp:CreateDate><xmp:ModifyDate>{jetzt}</xmp:ModifyDate><xmp:MetadataDate>{jetzt}</xmp:MetadataDate></rdf:Description>\n");

    if (anhang is not null)
    {
      // Custom namespaces in PDF/A XMP must be declared through this extension schema before the
      // fx properties below may be used.
      sb.Append("<rdf:Description rdf:about=\"\" xmlns:pdfaExtension=\"http://www.aiim.org/pdfa/ns/extension/\" xmlns:pdfaSchema=\"http://www.aiim.org/pdfa/ns/schema#\" xmlns:pdfaProperty=\"http://www.aiim.org/pdfa/ns/property#\">\r\n" +
                "<pdfaExtension:schemas><rdf:Bag><rdf:li rdf:parseType=\"Resource\">\r\n" +
                "<pdfaSchema:schema>Factur-X PDFA Extension Schema</pdfaSchema:schema>\r\n" +
                "<pdfaSchema:namespaceURI>urn:factur-x:pdfa:CrossIndustryDocument:invoice:1p0#</pdfaSchema:namespaceURI>\r\n" +
                "<pdfaSchema:prefix>fx</pdfaSchema:prefix>\r\n" +
                "<pdfaSchema:property><rdf:Seq>\r\n" +
                "<rdf:li rdf:parseType=\"Resource\"><pdfaProperty:name>DocumentFileName</pdfaProperty:name><pdfaProperty:valueType>Text</pdfaProperty:valueType><pdfaProperty:category>external</pdfaProperty:category><pdfaProperty:description>The name of the embedded XML document</pdfaProperty:description></rdf:li>\r\n" +
                "<rdf:li rdf:parseType=\"Resource\"><pdfaProperty:name>DocumentType</pdfaProperty:name><pdfaProperty:valueType>Text</pdfaProperty:valueType><pdfaProperty:category>external</pdfaProperty:category><pdfaProperty:description>The type of the hybrid document in capital letters, e.g. INVOICE or ORDER</pdfaProperty:description></rdf:li>\r\n" +
                "<rdf:li rdf:parseType=\"Resource\"><pdfaProperty:name>Version</pdfaProperty:name><pdfaProperty:valueType>Text</pdfaProperty:valueType><pdfaProperty:category>external</pdfaProperty:category><pdfaProperty:description>The actual version of the standard applying to the embedded XML document</pdfaProperty:description></rdf:li>\r\n" +
                "<rdf:li rdf:parseType=\"Resource\"><pdfaProperty:name>ConformanceLevel</pdfaProperty:name><pdfaProperty:valueType>Text</pdfaProperty:valueType><pdfaProperty:category>external</pdfaProperty:category><pdfaProperty:description>The conformance level of the embedded XML document</pdfaProperty:description></rdf:li>\r\n" +
                "</rdf:Seq></pdfaSchema:property>\r\n" +
                "</rdf:li></rdf:Bag></pdfaExtension:schemas>\r\n" +
                "</rdf:Description>\r\n");
      sb.Append("<rdf:Description rdf:about=\"\" xmlns:fx=\"urn:factur-x:pdfa:CrossIndustryDocument:invoice:1p0#\">");
      // DocumentType and Version are fixed; only file name and conformance level come from the
      // attachment.
      sb.Append($"<fx:DocumentType>INVOICE</fx:DocumentType><fx:DocumentFileName>{E(anhang.Dateiname)}</fx:DocumentFileName>");
      sb.Append($"<fx:Version>1.0</fx:Version><fx:ConformanceLevel>{E(anhang.Konformitaetsstufe)}</fx:ConformanceLevel>");
      sb.Append("</rdf:Description>\n");
    }

    // The trailing packet marker declares the packet writable.
    sb.Append("</rdf:RDF>\n</x:xmpmeta>\n<?xpacket end=\"w\"?>");
    return System.Text.Encoding.UTF8.GetBytes(sb.ToString());
  }
}
