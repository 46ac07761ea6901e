/*
 * Result holders for the ruleset migration: one per ruleset attempt, and a batch wrapper whose
 * totals count the results by outcome.
 */
using System.Collections.Generic;

namespace NorraTia.Application.Services.RulebookEngine.Migration
{
    /// <summary>
    /// Outcome of a single-ruleset migration attempt.
    /// </summary>
    public sealed class MigrationResult
    {
        public System.Guid LayoutRulesetId { get; init; }
        /// <summary>
        /// Guid.Empty when the requested ruleset id was not found.
        /// </summary>
        public System.Guid LayoutId { get; init; }
        public MigrationOutcome Outcome { get; init; }
        /// <summary>
        /// Both counts stay 0 on skips and on failures before persistence.
        /// </summary>
        public int RulesParsed { get; init; }
        public int LayoutRulesCreated { get; init; }
        public string? SkipReason { get; init; }
        /// <summary>
        /// Defaults to an empty array, so callers get an empty list rather than null when no error
        /// was recorded.
        /// </summary>
        public IReadOnlyList<string> Errors { get; init; } = System.Array.Empty<string>();
    }

    /// <summary>
    /// Outcome of a migration batch across all un-migrated rulesets.
    /// </summary>
    public sealed class MigrationBatchResult
    {
        public IReadOnlyList<MigrationResult> Results { get; init; } = System.Array.Empty<MigrationResult>();
        public int TotalSucceeded { get; init; }
        public int TotalSkipped { get; init; }
        public int TotalFailed { get; init; }
    }
}
