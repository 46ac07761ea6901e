namespace NorraTia.Domain.Enums;

/// <summary>
/// The four ascending tiers of the Railroad Operations Diploma track.
/// </summary>
public enum DegreeLevel
{
    /// <summary>Foundational Associate Degree.</summary>
    Associate = 0,

    /// <summary>Specialization Bachelor's Degree.</summary>
    Bachelor = 1,

    /// <summary>Advanced Master's Degree.</summary>
    Master = 2,

    /// <summary>Senior Executive Diploma.</summary>
    Executive = 3
}
