/*
 * Lists the review stages of a creator application.
 */
namespace NorraTia.Domain.Enums;

public enum CreatorStatus
{
    Applied = 0,
    UnderReview = 1,
    Approved = 2,
    Rejected = 3,
    Suspended = 4,
    /// <summary>
    /// Pending is 5, not 0, so an unset value reads as Applied.
    /// </summary>
    Pending = 5
}
