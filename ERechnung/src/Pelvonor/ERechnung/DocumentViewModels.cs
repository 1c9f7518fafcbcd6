/*
 * Three sealed records derive from Block, each holding a single list.
 */
using System.Collections.Generic;

namespace Pelvonor.ERechnung;

/// <summary>
/// Record equality compares list references, not the rows inside.
/// </summary>
public sealed record TotalsBlock(List<TotalRow> Rows) : Block;
public sealed record AttachmentsBlock(List<InvoiceAttachment> Items) : Block;
public sealed record ChecksBlock(List<CheckResult> Results) : Block;
