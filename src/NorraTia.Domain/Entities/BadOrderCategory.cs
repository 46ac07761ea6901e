namespace NorraTia.Domain.Entities;

/// <summary>
/// Category of a bad-order defect.
/// </summary>
public enum BadOrderCategory
{
    Other = 0
}
