using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RuleSources;

/// <summary>
/// Chain every C1.7-7a piece together: SCOR 1887 document + ruleset
/// + sections + rules in one call. Intended as a one-shot "make the
/// pilot retrievable" endpoint for developer machines. Idempotent:
/// a re-run against the same DB only refreshes hashes and updates
/// rule rows; nothing is duplicated.
///
/// <para>Why a chained command (instead of telling operators to call
/// SeedScor1887Document → BulkUpsertSources → BulkSeedRulesFromFile
/// in turn)?</para>
/// <para><b>One-click pilot.</b> The eventual C2.x pilot-review UI
/// will be a single "Set up SCOR 1887" button. That button can't
/// reasonably issue three sequential commands and then guess the
/// rulebook ID the SeedScor1887DocumentCommand created. Doing the
/// chaining here keeps the UI surface to one command.</para>
/// <para><b>Atomic outcome.</b> The bootstrap result reports a single
/// pass/fail with one combined summary, which is what a wizard or
/// CLI wants to display.</para>
/// </summary>
public sealed class BootstrapScor1887PilotCommand : ICommand<Result<BootstrapScor1887Result>>
{
	/// <summary>
	/// Seed file root directory. An absolute path is used as is; a
	/// relative path is resolved against the host's content root and
	/// then against each ancestor of it, up to the repo root.
	/// </summary>
	public string? SeedDirectoryPath { get; set; }
}
