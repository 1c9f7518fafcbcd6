using ERechnung.Core.Berechnung;
using ERechnung.Core.Model;

namespace ERechnung.Core.Texte;

/// <summary>Der Kontext für die Ersetzung von Platzhaltern.</summary>
public sealed record Textkontext(Beleg Beleg, Firma Firma, Belegsummen Summen);

/// <summary>Beschreibt einen Platzhalter für die Anleitung.</summary>
public sealed record PlatzhalterInfo(string Name, string Beschreibung, string Beispiel);
