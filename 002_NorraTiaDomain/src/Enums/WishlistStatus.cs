namespace NorraTia.Domain.Enums;

/// <summary>
/// Status of a wishlist item.
/// </summary>
public enum WishlistStatus
{
    Wanted = 0,
    Found = 1,
    Purchased = 2,
    Active = 3
}
