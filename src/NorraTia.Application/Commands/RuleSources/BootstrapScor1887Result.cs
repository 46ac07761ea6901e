using NorraTia.Application.Services.Rules;

namespace NorraTia.Application.Commands.RuleSources;

/// <summary>
/// Result returned by <see cref="BootstrapScor1887PilotCommand"/>. Collects
/// the per-phase outcomes so a caller (probably a CLI wrapper or a future
/// onboarding flow) can short-circuit on a hard phase if needed.
/// </summary>
public sealed record BootstrapScor1887Result
{
	public Guid SystemRulebookId { get; init; }
	public Guid RuleSourceDocumentId { get; init; }
	public bool DocumentExisted { get; init; }
	public bool RulebookExisted { get; init; }

	/// <summary>
	/// One entry per area file walked (e.g. "train-superiority"). Order
	/// matches the handler's fixed list of areas.
	/// </summary>
	public IReadOnlyList<ScorAreaResult> Areas { get; init; } = Array.Empty<ScorAreaResult>();

	/// <summary>
	/// Counts only successful section upserts, so this equals TotalSectionsCreated plus
	/// TotalSectionsUpdated.
	/// </summary>
	public int TotalSectionsProcessed { get; init; }
	public int TotalSectionsCreated { get; init; }
	public int TotalSectionsUpdated { get; init; }
	/// <summary>
	/// The sum of RulesParsed across areas; areas with no rules file add 0.
	/// </summary>
	public int TotalRulesProcessed { get; init; }
	public int TotalRulesCreated { get; init; }
	public int TotalRulesUpdated { get; init; }
	public int TotalRulesValidationFailed { get; init; }
	public int TotalRulesHardFailed { get; init; }

	/// <summary>
	/// Free-text warnings collected during the chain — e.g. an area file
	/// missing from disk. Plain strings rather than a tuple so JSON
	/// serialization stays straightforward in any future Web UI surface.
	/// </summary>
	public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Per-area slice of the bootstrap result: the section counters plus
/// the rule seeder's result, scoped to this one area.
/// </summary>
public sealed record ScorAreaResult
{
	public string AreaName { get; init; } = string.Empty;

	/// <summary>
	/// Whether the area's <c>sections/&lt;area&gt;.json</c> file existed
	/// on disk. A missing file produces zeroes and a warning rather than
	/// failing the whole bootstrap.
	/// </summary>
	public bool SectionsFileExisted { get; init; }

	/// <summary>
	/// Same as above for the area's <c>rules/&lt;area&gt;.json</c> file.
	/// </summary>
	public bool RulesFileExisted { get; init; }

	public int SectionsProcessed { get; init; }
	public int SectionsCreated { get; init; }
	public int SectionsUpdated { get; init; }

	/// <summary>
	/// Null when the rules file was missing, which means the seeder never ran for this area.
	/// </summary>
	public SystemRuleSeederBatchResult? RuleSeederResult { get; init; }
}
