using System;
using System.Collections.Generic;
using System.Linq;

namespace NorraTia.Application.Interfaces
{
    /// <summary>
    /// Result from the Hostler Decision Agent -- tells the yard foreman
    /// what to do with each locomotive in the consist based on demand,
    /// state of good repair, and sizing algorithm outputs.
    /// </summary>
    public record HostlerDecisionResult
    {
        /// <summary>
        /// Check this before reading the other members; ErrorMessage is set only through Error, and
        /// Success is true only via NoAction or an explicit initializer.
        /// </summary>
        public bool Success { get; init; }
        public string? ErrorMessage { get; init; }

        /// <summary>One-sentence summary for the foreman's screen</summary>
        public string Summary { get; init; } = string.Empty;

        /// <summary>Recommended action for each locomotive</summary>
        public List<HostlerAction> Actions { get; init; } = new();

        /// <summary>How many locos are ready (no shopping or cutting needed)</summary>
        public int ReadyUnitCount { get; init; }

        /// <summary>Credits charged for this analysis</summary>
        public int CreditsCharged { get; init; }
        public string ModelUsed { get; init; } = string.Empty;
        public int ResponseTimeMs { get; init; }

        /// <summary>
        /// Failure result: Success is false and every other member keeps its default, so Summary is
        /// empty, Actions is an empty list and the counts are zero.
        /// </summary>
        public static HostlerDecisionResult Error(string message) => new()
        {
            Success = false,
            ErrorMessage = message
        };

        /// <summary>
        /// Success with no per-locomotive work: Actions stays an empty list and ReadyUnitCount is
        /// zero, so callers can tell "nothing to do" from Error by Success alone.
        /// </summary>
        public static HostlerDecisionResult NoAction(string summary) => new()
        {
            Success = true,
            Summary = summary
        };
    }

    /// <summary>
    /// One action the hostler should take on a specific locomotive.
    /// </summary>
    public record HostlerAction
    {
        /// <summary>
        /// ready_to_run | needs_lubrication | needs_fitting | 
        /// out_of_compliance | at_shop | reassign | reduce_units
        /// </summary>
        public string ActionType { get; init; } = string.Empty;

        /// <summary>
        /// 1=fix this now   2=fix today   3=schedule this week
        /// </summary>
        public int Priority { get; init; }

        /// <summary>Plain English -- what to tell the mechanic and why</summary>
        public string Description { get; init; } = string.Empty;

        /// <summary>
        /// Has no default, unlike the other strings here, so it is null unless the initializer sets
        /// it.
        /// </summary>
        public string TargetLocomotive { get; init; }
    }

    /// <summary>
    /// A tool the hostler agent can request -- simulates that
    /// a hostler would use in real life to answer questions about their
    /// operation before making recommendations.
    /// </summary>
    public record HostlerTool
    {
        public string Name { get; init; } = string.Empty;
        public string Description { get; init; } = string.Empty;
        /// <summary>
        /// Defaults to true, so a tool counts as available in the 1800s era unless marked
        /// otherwise.
        /// </summary>
        public bool AvailableInEra { get; init; } = true; // true = 1800s, false = 2026
    }

public record CarTypeCompatibility
    {
        public string AarCarType { get; init; } = string.Empty;            // e.g. "T105"
        public string CarTypeDescription { get; init; } = string.Empty;    // e.g. "Tank Car"
        /// <summary>
        /// The 1 to 10 range is stated, not enforced; nothing here clamps or validates the value.
        /// </summary>
        public int CompatibilityScore { get; init; }                        // 1-10 (higher = better match)
        public bool IsPrimary { get; init; }                                // true = preferred match
        public string? Notes { get; init; }                                 // e.g. "Consider HAZMAT certification"
    }

    public record WaybillSuggestion
    {
        public Guid CarCardId { get; init; }
        public string ReportingMarks { get; init; } = string.Empty;
        public string CarType { get; init; } = string.Empty;
        public Guid OriginIndustryId { get; init; }
        public string OriginIndustryName { get; init; } = string.Empty;
        public Guid DestinationIndustryId { get; init; }
        public string DestinationIndustryName { get; init; } = string.Empty;
        public string Commodity { get; init; } = string.Empty;
        public int MatchScore { get; init; }  // how well this matches your past patterns
        /// <summary>
        /// No default, so Reason is null when the creator omits it, while the other strings here
        /// start empty.
        /// </summary>
        public string Reason { get; init; } // why this move was suggested
    }
}
