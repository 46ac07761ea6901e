/*
 * Defines the request and result shapes for one player's moderation history. The query carries
 * only the target UserId. The result holds report, action and appeal counts, an optional
 * reputation score and tier, and lists of the actions taken against the player and the reports
 * filed about them.
 */
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Features.Moderation.Queries;

public record GetPlayerModerationHistoryQuery : IQuery<Result<PlayerModerationHistoryDto>>
{
    public Guid UserId { get; init; }
}

public class PlayerModerationHistoryDto
{
    public Guid UserId { get; init; }
    public string UserName { get; init; } = string.Empty;
    public int TotalReportsAgainst { get; init; }
    public int TotalActionsReceived { get; init; }
    public int TotalAppeals { get; init; }
    public int AppealsGranted { get; init; }
    /// <summary>
    /// Both reputation fields are nullable, so a result can carry no score or tier at all instead
    /// of a zero value.
    /// </summary>
    public decimal? ReputationScore { get; init; }
    public string? ReputationTier { get; init; }
    /// <summary>
    /// Both lists start empty rather than null, so callers can iterate them without a null check.
    /// </summary>
    public List<ModerationActionHistoryItem> Actions { get; init; } = new();
    public List<ReportHistoryItem> ReportsAgainst { get; init; } = new();
}

public class ModerationActionHistoryItem
{
    public Guid Id { get; init; }
    public string ActionType { get; init; } = string.Empty;
    public string Reason { get; init; } = string.Empty;
    public DateTime ActionDate { get; init; }
    public string? ModeratorName { get; init; }
    public bool IsReversed { get; init; }
}

public class ReportHistoryItem
{
    public Guid Id { get; init; }
    public string Category { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public DateTime SubmittedAt { get; init; }
}
