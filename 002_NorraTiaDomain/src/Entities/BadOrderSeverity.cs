namespace NorraTia.Domain.Entities;

/// <summary>
/// Severity of a bad-order defect.
/// </summary>
public enum BadOrderSeverity
{
    Medium = 0,
    Critical = 1,
    High = 2,
    Low = 3,
    Bad = 4,
    Caution = 5,
    Defective = 6,
    Red = 7,
    Minor = 8,
    Serious = 9,
    Major = 10
}
