#pragma warning disable CS9113 // Parameter is unread.
namespace ERechnung.Anwendung;

/// <summary>
/// Ergebnis eines Aufbaus des Lastschriftauftrags.
/// </summary>
/// <param name="Xml">Der Inhalt der Datei als XML.</param>
/// <param name="Dateiname">Vorgeschlagener Dateiname.</param>
/// <param name="Anzahl">Wie viele Rechnungen eingezogen werden.</param>
/// <param name="Summe">Die gesamte Forderung.</param>
public sealed record Lastschriftdateiergebnis(byte[] Xml, string Dateiname, int Anzahl, decimal Summe);
