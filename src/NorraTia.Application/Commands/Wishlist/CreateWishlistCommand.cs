using NorraTia.Application.DTOs.Wishlist;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Wishlist;

/// <summary>
/// Command to create a new wishlist
/// </summary>
public class CreateWishlistCommand : ICommand<WishlistOperationResultDto>
{
    /// <summary>Organization ID</summary>
    public Guid OrganizationId { get; set; }

    /// <summary>User creating the wishlist</summary>
    public Guid UserId { get; set; }

    /// <summary>Wishlist name</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Optional description</summary>
    public string? Description { get; set; }
}
