/*
 * Carries a signed-in claim request (the item, its organization and the claiming user) and a
 * result holding a success flag and an optional error message.
 */
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Wishlist;

public class ClaimWishlistItemCommand : ICommand<Common.Result<ClaimWishlistItemResult>>
{
    public Guid WishlistItemId { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid UserId { get; set; }
}

public class ClaimWishlistItemResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}
