using NorraTia.Application.DTOs.Wishlist;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Wishlist;

/// <summary>
/// Command to delete a wishlist
/// </summary>
public class DeleteWishlistCommand : ICommand<WishlistOperationResultDto>
{
    /// <summary>Wishlist ID to delete</summary>
    public Guid WishlistId { get; set; }

    /// <summary>Whether to delete items in the wishlist (true) or reassign to default (false)</summary>
    public bool DeleteItems { get; set; } = false;
}
