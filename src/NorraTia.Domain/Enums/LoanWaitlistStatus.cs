namespace NorraTia.Domain.Enums;

/// <summary>
/// Status of a waitlist request.
/// </summary>
public enum LoanWaitlistStatus
{
    /// <summary>
    /// Pending is 0, the default for a new unset request.
    /// </summary>
    Pending = 0,
    Notified = 1,
    Fulfilled = 2,
    Expired = 3,
    Cancelled = 4
}
