/*
 * Defines three severity levels with implicit values 0 to 2, from Hinweis to Fehler.
 */
namespace ERechnung.Core.Berechnung;

public enum Schwere { Hinweis, Warnung, Fehler }
