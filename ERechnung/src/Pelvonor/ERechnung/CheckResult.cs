/*
 * One validation finding: level, title, optional detail and rule.
 */
namespace Pelvonor.ERechnung;

public sealed record CheckResult(CheckLevel Level, string Title, string? Detail = null, string? Rule = null);
