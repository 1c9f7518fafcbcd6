namespace ERechnung.Core.Berechnung;

/// <summary>Eine einzelne Prüfmeldung.</summary>
/// <param name="Position">Reihenfolge der betroffenen Position, sonst null.</param>
public sealed record Pruefmeldung(Schwere Schwere, string Text, int? Position = null)
{
    public override string ToString()
        => Position is { } p
            ? $"{Schwere} (Pos. {p}): {Text}"
            : $"{Schwere}: {Text}";
}
