/*
 * Holds plain result objects for moderation: a content-filtering outcome, a summary of automated
 * rule actions with per-action details, and an auto-ban decision. None of them contain logic, so
 * the code that fills them decides how their fields relate.
 */
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Result of content moderation filtering
/// </summary>
public class ContentModerationResult
{
    /// <summary>
    /// Defaults to true, so a result that no check has touched reads as allowed.
    /// </summary>
    public bool IsAllowed { get; set; } = true;
    public string? FilteredContent { get; set; }
    /// <summary>
    /// Starts as an empty list, like BlockedUrls, so reasons can be appended without a null check.
    /// </summary>
    public List<string> ViolationReasons { get; set; } = new();
    public bool ContainsProfanity { get; set; }
    public decimal ToxicityScore { get; set; }
    public bool ContainsSpam { get; set; }
    public int SpamScore { get; set; }
    public bool ContainsMaliciousLinks { get; set; }
    public List<string> BlockedUrls { get; set; } = new();
    public ModerationActionRecommendation? RecommendedAction { get; set; }
}

/// <summary>
/// Result of automated moderation rule execution
/// </summary>
public class ActionExecutionResult
{
    public int ActionsExecuted { get; set; }
    public long ExecutionTimeMs { get; set; }
    /// <summary>
    /// Starts empty rather than null, so details can be added directly.
    /// </summary>
    public List<ActionExecutionDetail> Details { get; set; } = new();
}

/// <summary>
/// Details of an individual action execution
/// </summary>
public class ActionExecutionDetail
{
    public string ActionType { get; set; } = string.Empty;
    public Guid? TargetEntityId { get; set; }
    public string? NewValue { get; set; }
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Decision from auto-ban evaluation
/// </summary>
public class AutoBanDecision
{
    public bool ShouldBan { get; set; }
    public string Reason { get; set; } = string.Empty;
    public int ReportCount { get; set; }
    public int Threshold { get; set; }
    public BanDuration Duration { get; set; }
}
