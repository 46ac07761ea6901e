using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Wishlist;

/// <summary>
/// Anonymous claim of a wishlist item, used when the visitor isn't logged in.
/// </summary>
public class ClaimWishlistItemAnonymousCommand
    : ICommand<Common.Result<ClaimWishlistItemAnonymousResult>>
{
    public Guid WishlistItemId { get; set; }
    public string ShareSlug { get; set; } = string.Empty;
    public string ClaimerName { get; set; } = string.Empty;
    public string? ClaimerEmail { get; set; }
}

/// <summary>
/// Has a writable bool Success, a parameterless constructor and a string ErrorMessage, so it
/// matches the shape the runtime-authority factory can fill.
/// </summary>
public class ClaimWishlistItemAnonymousResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public string? ItemName { get; set; }
}
