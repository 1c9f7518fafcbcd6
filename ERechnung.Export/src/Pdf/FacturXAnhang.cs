using System.Collections.Concurrent;
using ERechnung.Core.Berechnung;
using ERechnung.Core.Belege;
using ERechnung.Core.Layout;
using ERechnung.Core.Model;
using ERechnung.Core.Texte;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Tables;
using MigraDoc.Rendering;

namespace ERechnung.Export.Pdf;

/// <summary>Eingebettete XML-Datei mit Konformitätsstufe und Dateiname.</summary>
public sealed record FacturXAnhang(byte[] Xml, string Konformitaetsstufe = "EN 16931", string Dateiname = "factur-x.xml");
