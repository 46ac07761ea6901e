/*
 * Requests that a wishlist item be converted into a collection item, with an optional purchase
 * price and date. The result is returned directly, not wrapped in Result.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Wishlist;

public class ConvertWishlistItemToCollectionCommand : ICommand<ConvertWishlistItemToCollectionResult>
{
    public Guid WishlistItemId { get; set; }
    public Guid OrganizationId { get; set; }
    public decimal? PurchasePrice { get; set; }
    public DateTime? PurchaseDate { get; set; }
}

public class ConvertWishlistItemToCollectionResult
{
    public bool Success { get; set; }
    public Guid CollectionItemId { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Signals that conversion was blocked by a quota. SuggestedUpgradeTier may then name a tier to
    /// offer.
    /// </summary>
    public bool QuotaExceeded { get; set; }
    public string? SuggestedUpgradeTier { get; set; }
}
