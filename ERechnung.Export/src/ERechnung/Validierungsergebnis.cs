namespace ERechnung.Export.ERechnung;

/// <summary>Ergebnis einer Prüfung durch einen externen Validator.</summary>
public sealed record Validierungsergebnis(bool Gueltig, string Bericht, IReadOnlyList<string> Meldungen);
