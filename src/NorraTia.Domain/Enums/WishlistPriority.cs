namespace NorraTia.Domain.Enums;

/// <summary>
/// Priority of a wishlist item.
/// </summary>
public enum WishlistPriority
{
    Low = 0,
    Medium = 1,
    High = 2,
    MostWanted = 3
}
