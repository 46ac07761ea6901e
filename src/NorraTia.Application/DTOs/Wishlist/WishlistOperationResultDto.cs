/*
 * Reports whether a wishlist operation succeeded, with an optional error, wishlist ID and share
 * URL.
 */
namespace NorraTia.Application.DTOs.Wishlist;

public class WishlistOperationResultDto
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public Guid? WishlistId { get; set; }
    public string? ShareUrl { get; set; }
}
