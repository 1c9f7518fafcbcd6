namespace ERechnung.Core.Texte;

/// <summary>Ein fachliches Textstueck mit optionalen Hervorhebungen oder Verweis.</summary>
public sealed record Textstueck(string Text, bool Fett = false, bool Kursiv = false, bool Code = false,
    string? Verweis = null);

/// <summary>Abstrakte Vaterklasse fuer Bloecke der eingebauten Hilfe.</summary>
public abstract record Hilfeblock;

/// <summary>Ueberschrift eines Hilfeabschnitts.</summary>
public sealed record Hilfeueberschrift(int Ebene, string Id, string Text) : Hilfeblock;

/// <summary>Absatz der eingebauten Hilfe.</summary>
public sealed record Hilfeabsatz(IReadOnlyList<Textstueck> Teile, bool Hinweis = false) : Hilfeblock;

/// <summary>Punkt einer geordneten oder ungeordneten Liste.</summary>
public sealed record Listenpunkt(IReadOnlyList<Textstueck> Teile, int Ebene, int? Nummer);

/// <summary>Liste der eingebauten Hilfe.</summary>
public sealed record Hilfeliste(IReadOnlyList<Listenpunkt> Punkte) : Hilfeblock;

/// <summary>Zelle einer eingebauten Hilfetabelle.</summary>
public sealed record Tabellenzelle(IReadOnlyList<Textstueck> Teile, bool Kopf);

/// <summary>Tabelle der eingebauten Hilfe.</summary>
public sealed record Hilfetabelle(IReadOnlyList<IReadOnlyList<Tabellenzelle>> Zeilen) : Hilfeblock;

/// <summary>Bildverweis der eingebauten Hilfe.</summary>
public sealed record Hilfebild(string Quelle, string Text) : Hilfeblock;
