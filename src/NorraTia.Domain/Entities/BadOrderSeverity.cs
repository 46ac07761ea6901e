namespace NorraTia.Domain.Entities;

/// <summary>
/// Severity of a bad-order defect. The values rise with severity: the summaries take the worst
/// one with OrderByDescending.
/// </summary>
public enum BadOrderSeverity
{
    Low = 0,
    Minor = 1,
    Caution = 2,
    Medium = 3,
    Defective = 4,
    Serious = 5,
    High = 6,
    Major = 7,
    Bad = 8,
    Red = 9,
    Critical = 10
}
