/*
 * Immutable records describe an invoice as display sections. PartiesBlock, TableBlock,
 * KeyValueBlock and TextSectionBlock all derive from Block, so they can sit in one sequence, while
 * PartyCard, Col, Row and TotalRow are the parts nested inside them.
 */
using System.Collections.Generic;

#nullable disable

namespace Pelvonor.ERechnung;

// ---- Block model (display sections) ----

/// <summary>One 'card' inside the parties block (e.g. the seller).</summary>
public sealed record PartyCard(
	string Title,
	List<(string Text, Emph Emph)> Lines,
	List<(string Key, string Value)> Details
);

/// <summary>
/// Groups the seller/buyer/alternate parties into ONE block, split into main and other parties.
/// </summary>
public sealed record PartiesBlock(
	List<PartyCard> Main,
	List<PartyCard> Others
) : Block;

/// <summary>One table column: header, relative width, alignment.</summary>
public sealed record Col(string Header, double Weight, Align Align = Align.Left);

/// <summary>One table row. The inner list holds sub-lines for the first column (e.g. period).</summary>
public sealed record Row(
	string[] Cells,
	List<(string Text, Emph Emph)> Sub,
	bool IsChild = false,
	bool Expandable = false
);

/// <summary>
/// Footnote defaults to null; equality between records compares List members by reference, so equal
/// contents in separate lists are not equal.
/// </summary>
public sealed record TableBlock(
	string Title,
	List<Col> Cols,
	List<Row> Rows,
	string Footnote = null
) : Block;

/// <summary>
/// Pairs is a tuple list rather than a dictionary, so it keeps insertion order and allows duplicate
/// keys.
/// </summary>
public sealed record KeyValueBlock(
	string Title,
	List<(string Key, string Value)> Pairs,
	string Hint = null
) : Block;

/// <summary>
/// Paragraphs carry no emphasis, unlike the lines in party cards and row sub-lines.
/// </summary>
public sealed record TextSectionBlock(
	string Title,
	List<string> Paragraphs
) : Block;

/// <summary>One row of a total block: label, amount, emphasis.</summary>
public sealed record TotalRow(string Label, string Value, Emph Style = Emph.Normal, string Hint = null);
