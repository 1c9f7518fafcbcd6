namespace ERechnung.Core.Export;

/// <summary>Wie der Buchungstext gebildet wird.</summary>
public enum Buchungstextquelle { Kunde, Positionen }

/// <summary>Wie die Zeilen je Beleg gebildet werden.</summary>
public enum Zeilenbildung { JeSteuersatz, JePosition }
