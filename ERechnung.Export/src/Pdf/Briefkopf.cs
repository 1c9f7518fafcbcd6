namespace ERechnung.Export.Pdf;

/// <summary>
/// Gestaltung des Briefkopfs der PDF-Darstellung.
/// </summary>
/// <param name="Logo">Logo anzeigen?</param>
/// <param name="Kopfzeile">Kopfzeile anzeigen?</param>
/// <param name="Fusszeile">Seitenfuß anzeigen?</param>
/// <param name="Pflichtangaben">Position der Pflichtangaben.</param>
public sealed record Briefkopf(
  bool Logo = true,
  bool Kopfzeile = true,
  bool Fusszeile = true,
  Pflichtangabenposition Pflichtangaben = Pflichtangabenposition.Keine)
{
  /// <summary>Keine Vorgaben – der vorgedruckte Briefbogen gilt.</summary>
  public static Briefkopf VorgedrucktesPapier { get; } = new(Logo: false, Kopfzeile: false, Fusszeile: false);

  /// <summary>Logo, Kopf- und Fußzeile.</summary>
  public static Briefkopf Vollstaendig { get; } = new();

  /// <summary>Entspricht <see cref="Kopfzeile"/>.</summary>
  public bool MitBriefkopf => Kopfzeile;
}
