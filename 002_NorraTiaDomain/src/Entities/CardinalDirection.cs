namespace NorraTia.Domain.Entities;

/// <summary>
/// Compass direction.
/// </summary>
public enum CardinalDirection
{
    North = 0
}
