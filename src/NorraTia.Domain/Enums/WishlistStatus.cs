namespace NorraTia.Domain.Enums;

/// <summary>
/// Status of a wishlist item. WishlistItem.Create sets Wanted; readers that ask for an active
/// (still wanted) item name that same state Active.
/// </summary>
public enum WishlistStatus
{
    Wanted = 0,
    Found = 1,
    Purchased = 2,
    Active = Wanted
}
