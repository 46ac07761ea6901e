namespace NorraTia.Application.Interfaces;

/// <summary>
/// Contribution granularity per managed pack.
/// Anonymous = strip all identifying fields; Attributed = include user display info;
/// Verified = attributed + workload-verified author badge for clubs.
/// </summary>
public enum ContributionLevel
{
    /// <summary>
    /// Each level includes the one before it: Verified adds a badge to Attributed.
    /// </summary>
    Anonymous = 0,
    Attributed = 1,
    Verified = 2
}
