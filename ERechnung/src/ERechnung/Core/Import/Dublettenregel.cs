using ERechnung.Core.Model;

namespace ERechnung.Core.Import;

/// <summary>Wie mit bereits vorhandenen Stammdaten umgegangen wird.</summary>
public enum Dublettenregel { Ueberspringen, Aktualisieren }

/// <summary>Welche Stammdaten eingelesen werden.</summary>
public enum Importziel { Kunden, Artikel }

/// <summary>Was mit einem einzelnen Datensatz geschieht.</summary>
public enum Importaktion { Neu, Aktualisieren, Ueberspringen, Fehler }
