/*
 * Immutable request and result records for rail command operations, covering switch moves,
 * coupling, hand-thrown switches, switchman tools and messaging totals. Each result type pairs a
 * Success flag with an ErrorMessage. Its static Error factory builds a failed instance with every
 * other property left at its default.
 */
using System.Collections.Generic;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.RailCommand.Contracts;

namespace NorraTia.Application.Interfaces
{
    /// <summary>Result of a switch move, with its steps, hand signals and any safety hold.</summary>
    public record SwitchMoveResult
    {
        public bool Success { get; init; }
        public string? ErrorMessage { get; init; }
        /// <summary>
        /// Kept apart from Success because a request can succeed without the move being made, as
        /// Refused shows.
        /// </summary>
        public bool MoveCompleted { get; init; }
        /// <summary>
        /// Starts as an empty list, so results built by Error or Refused never expose null Steps or
        /// HandSignalsUsed.
        /// </summary>
        public List<string> Steps { get; init; } = new();
        public List<string> HandSignalsUsed { get; init; } = new();
        public string? SafetyHold { get; init; }
        public int EstimatedMinutes { get; init; }
        public string Narrative { get; init; } = string.Empty;
        public int CreditsCharged { get; init; }

        public static SwitchMoveResult Error(string message) => new() { Success = false, ErrorMessage = message };
        /// <summary>
        /// A safety refusal has Success true and MoveCompleted false, so callers must test
        /// MoveCompleted to know whether the move happened. The hold text is used as the Narrative
        /// too.
        /// </summary>
        public static SwitchMoveResult Refused(string safetyHold) => new()
        {
            Success = true,
            MoveCompleted = false,
            SafetyHold = safetyHold,
            Narrative = safetyHold
        };
    }

    /// <summary>Coupling request.</summary>
    public record CouplingRequest
    {
        public bool IsCoupling { get; init; }
        public string AtCouplingPoint { get; init; } = string.Empty;
        public bool RequiresGoingBetweenCars { get; init; }
    }

    /// <summary>Coupling result.</summary>
    public record CouplingResult
    {
        public bool Success { get; init; }
        public string? ErrorMessage { get; init; }
        public bool Completed { get; init; }
        public bool ThreeStepProtectionApplied { get; init; }
        public string? SafetyHold { get; init; }
        public string Narrative { get; init; } = string.Empty;
        public int CreditsCharged { get; init; }

        public static CouplingResult Error(string message) => new() { Success = false, ErrorMessage = message };
    }

    /// <summary>Hand switch result.</summary>
    public record HandSwitchResult
    {
        public bool Success { get; init; }
        public string? ErrorMessage { get; init; }
        public bool Lined { get; init; }
        /// <summary>
        /// In results built by Error, this holds the enum's default value rather than a position
        /// that was actually reached.
        /// </summary>
        public SwitchPosition ResultingPosition { get; init; }
        public string? Reason { get; init; }
        public int CreditsCharged { get; init; }

        public static HandSwitchResult Error(string message) => new() { Success = false, ErrorMessage = message };
    }

    /// <summary>Switchman tool.</summary>
    public record SwitchmanTool
    {
        public string Name { get; init; } = string.Empty;
        public string Description { get; init; } = string.Empty;
        /// <summary>
        /// Defaults to true, so a tool counts as available unless it is set otherwise.
        /// </summary>
        public bool AvailableInEra { get; init; } = true;
    }

    /// <summary>System-wide messaging stats.</summary>
    public record SystemMessageStats
    {
        public int TotalMessages { get; init; }
        public int ActiveMessages { get; init; }
        public int BannerAlerts { get; init; }
        public int FeedBulletins { get; init; }
        public int TotalViews { get; init; }
        public int TotalDismissals { get; init; }
        public int TotalActionClicks { get; init; }
    }
}
