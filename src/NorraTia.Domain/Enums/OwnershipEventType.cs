namespace NorraTia.Domain.Enums;

/// <summary>
/// Kind of ownership event of an item.
/// </summary>
public enum OwnershipEventType
{
    Acquired = 0,
    Gifted = 1,
    Transferred = 2
}
