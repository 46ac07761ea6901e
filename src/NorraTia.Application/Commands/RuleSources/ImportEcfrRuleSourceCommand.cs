using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RuleSources;

/// <summary>
/// Command to import an eCFR title/part as a <c>RuleSourceDocument</c>
/// with structured <c>RuleSourceSection</c> children.
/// </summary>
public sealed class ImportEcfrRuleSourceCommand : ICommand<Result<ImportEcfrRuleSourceResult>>
{
	/// <summary>
	/// eCFR title number (e.g., 49 for Transportation).
	/// </summary>
	public int TitleNumber { get; set; } = 49;

	/// <summary>
	/// eCFR part number as a string (e.g., "217" for Railroad Operating Rules).
	/// Kept as a string so values like "195" or "965" don't need an enum refresh.
	/// </summary>
	public string PartNumber { get; set; } = "217";

	/// <summary>
	/// Effective date for the imported snapshot.
	/// </summary>
	public DateOnly EffectiveDate { get; set; } = new DateOnly(2026, 4, 30);

	/// <summary>
	/// When true, no database writes; the import pipeline runs end-to-end and
	/// the result reports what <em>would</em> happen.
	/// </summary>
	public bool DryRun { get; set; } = false;
}
