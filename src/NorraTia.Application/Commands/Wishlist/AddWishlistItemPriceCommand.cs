/*
 * Records one observed price against a wishlist item that belongs to the given organization. The
 * handler loads the item by id, organization and a null DeletedAt, so an item from another
 * organization and a soft-deleted item both come back as "not found". It then rejects negative
 * prices, builds the price with WishlistItemPrice.Create, adds it and saves. Failures come back as
 * a result with Success false and a message rather than as exceptions.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Wishlist;

public class AddWishlistItemPriceCommand : ICommand<AddWishlistItemPriceResult>
{
    public Guid WishlistItemId { get; set; }
    public Guid OrganizationId { get; set; }
    public decimal Price { get; set; }
    public string? Source { get; set; }
    public string? Url { get; set; }
    public string? Notes { get; set; }
    public DateTime? ObservedAt { get; set; }
}

public class AddWishlistItemPriceResult
{
    public bool Success { get; set; }
    public Guid PriceId { get; set; }
    public string? ErrorMessage { get; set; }
}

public class AddWishlistItemPriceCommandHandler
    : ICommandHandler<AddWishlistItemPriceCommand, AddWishlistItemPriceResult>
{
    private readonly IApplicationDbContext _context;

    public AddWishlistItemPriceCommandHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<AddWishlistItemPriceResult> HandleAsync(
        AddWishlistItemPriceCommand command, CancellationToken cancellationToken = default)
    {
        // The item check runs before the price check, so a command with an unknown item and a
        // price of -5 reports the missing item, not the negative price.
        var exists = await _context.WishlistItems
            .FirstOrDefaultAsync(w =>
                w.Id == command.WishlistItemId &&
                w.OrganizationId == command.OrganizationId &&
                w.DeletedAt == null,
                cancellationToken);

        if (exists == null)
        {
            return new AddWishlistItemPriceResult
            {
                Success = false,
                ErrorMessage = "Wishlist item not found"
            };
        }

        // Zero passes; only values below zero are refused.
        if (command.Price < 0)
        {
            return new AddWishlistItemPriceResult
            {
                Success = false,
                ErrorMessage = "Price cannot be negative"
            };
        }

        var price = WishlistItemPrice.Create(
            command.WishlistItemId,
            command.Price,
            command.Source,
            command.Url,
            command.Notes,
            command.ObservedAt);

        await _context.WishlistItemPrices.AddAsync(price, cancellationToken);
        await _context.SaveChangesAsync(cancellationToken);

        // PriceId is read after SaveChangesAsync; the failure results above leave it at
        // Guid.Empty.
        return new AddWishlistItemPriceResult
        {
            Success = true,
            PriceId = price.Id
        };
    }
}
