using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Features.Moderation.Commands;

/// <summary>
/// Command to take moderation action against a user
/// </summary>
public record TakeModerationActionCommand : ICommand<Result<Guid>>
{
    /// <summary>
    /// ID of the user to moderate
    /// </summary>
    public Guid TargetUserId { get; init; }

    /// <summary>
    /// Related report ID (if action is based on a report)
    /// </summary>
    public Guid? ReportId { get; init; }

    /// <summary>
    /// Type of action (For UI grouping)
    /// E.g. "Warning", "Suspension", "Ban"
    /// </summary>
    public string ActionType { get; init; } = string.Empty;

    /// <summary>
    /// Specific category of the violation for analytics
    /// E.g. "Harassment", "Cheating", "ToxicContent"
    /// </summary>
    public string ActionCategory { get; init; } = string.Empty;

    /// <summary>
    /// Severity of the action
    /// </summary>
    public string Severity { get; init; } = "Moderate";

    /// <summary>
    /// Reason for the action (internal)
    /// </summary>
    public string Reason { get; init; } = string.Empty;

    /// <summary>
    /// Message to send to user (optional)
    /// </summary>
    public string? PublicMessage { get; init; }

    /// <summary>
    /// Internal notes (optional)
    /// </summary>
    public string? InternalNotes { get; init; }

    /// <summary>
    /// Duration in hours (for temporary bans)
    /// </summary>
    public int? DurationHours { get; init; }

    /// <summary>
    /// Whether to create a suspension record
    /// </summary>
    public bool CreateSuspension { get; init; }

    /// <summary>
    /// E.g. Full, ChatOnly
    /// </summary>
    public string? SuspensionScope { get; init; }
}
