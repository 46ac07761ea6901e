/*
 * Defines the request and result shapes for unclaiming a wishlist item within an organization,
 * naming the item and organization and reporting success or an error message.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Wishlist;

public class UnclaimWishlistItemCommand : ICommand<Result<UnclaimWishlistItemResult>>
{
    public Guid WishlistItemId { get; set; }
    public Guid OrganizationId { get; set; }
}

public class UnclaimWishlistItemResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}
