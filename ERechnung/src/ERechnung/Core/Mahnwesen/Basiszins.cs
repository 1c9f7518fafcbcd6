namespace ERechnung.Core.Mahnwesen;

/// <summary>
/// Basiszinssatz mit dem Tag, ab dem er gilt.
/// </summary>
public sealed record Basiszins(DateOnly GueltigAb, decimal Prozent);
