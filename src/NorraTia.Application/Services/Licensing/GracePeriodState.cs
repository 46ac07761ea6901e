namespace NorraTia.Application.Services.Licensing;

/// <summary>
/// Effective access state of a subscription after warning and grace periods are applied.
/// </summary>
public sealed class GracePeriodState
{
    /// <summary>
    /// Only the Active, Warning and Trialing outcomes set IsPaid; Grace keeps access while IsPaid
    /// is false.
    /// </summary>
    public bool IsPaid { get; init; }
    public bool IsInWarningPeriod { get; init; }
    public bool IsInGracePeriod { get; init; }
    public bool IsLocked { get; init; }
    public bool DesktopAccessAllowed { get; init; }
    /// <summary>
    /// Set only in the Grace state; null everywhere else.
    /// </summary>
    public int? GraceDaysRemaining { get; init; }
    public DateTime? ExpiresAt { get; init; }
    public DateTime? TrialEndsAt { get; init; }
    /// <summary>
    /// One of None, Active, Warning, Trialing, Grace or Locked.
    /// </summary>
    public string EffectiveStatus { get; init; } = "None";
    /// <summary>
    /// Holds the plan tier enum name as text, or "Free" when there is no plan.
    /// </summary>
    public string Tier { get; init; } = "Free";
}
