namespace NorraTia.Domain.Enums;

/// <summary>
/// Lifecycle status of a player report. A report the moderation feature submits is Submitted,
/// the same state the queue and the moderation services call Pending.
/// </summary>
public enum PlayerReportStatus
{
    Pending = 0,
    Dismissed = 1,
    ActionTaken = 2,
    Investigating = 3,
    Duplicate = 4,
    Resolved = 5,
    Rejected = 6,
    UnderReview = 7,
    Submitted = Pending
}
