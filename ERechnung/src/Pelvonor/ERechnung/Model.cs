/*
 * Defines display blocks; a header block carries a kind, number, optional badge and ordered
 * label-value pairs.
 */
namespace Pelvonor.ERechnung;

/// <summary>Ein standardisiertes Anzeigeelement.</summary>
public abstract record Block;
public sealed record HeaderBlock(string Kind, string Number, string? Badge, List<(string Label, string Value)> Meta) : Block;
