using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Marketplace;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Marketplace;

/// <summary>
/// Command to create a new marketplace listing.
/// </summary>
public class CreateListingCommand : ICommand<Guid>
{
    /// <summary>
    /// The organization ID.
    /// </summary>
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// The seller's user ID.
    /// </summary>
    public Guid SellerId { get; set; }

    /// <summary>
    /// Listing data.
    /// </summary>
    public CreateListingDto Dto { get; set; } = new();
}

/// <summary>
/// Handler for CreateListingCommand.
/// </summary>
public class CreateListingCommandHandler : ICommandHandler<CreateListingCommand, Guid>
{
    private readonly IApplicationDbContext _context;

    public CreateListingCommandHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<Guid> HandleAsync(
        CreateListingCommand command,
        CancellationToken cancellationToken = default)
    {
        var dto = command.Dto;

        // As in the auction handler, the item must be in the seller's organization and collection;
        // a missing ItemId matches no item and is refused here too.
        var ownsItem = await _context.RollingStocks.AnyAsync(
            rs => rs.Id == dto.ItemId && rs.OrganizationId == command.OrganizationId && rs.CreatedBy == command.SellerId.ToString(),
            cancellationToken);
        if (!ownsItem)
        {
            throw new UnauthorizedAccessException("Item not found or does not belong to your collection");
        }

        var listing = MarketplaceListing.Create(
            organizationId: command.OrganizationId,
            sellerId: command.SellerId,
            rollingStockId: dto.ItemId ?? Guid.Empty,
            title: dto.Title,
            description: dto.Description,
            askingPriceCents: (int)(dto.Price * 100),
            type: Enum.Parse<ListingType>(dto.Type),
            priceNegotiable: dto.IsNegotiable
        );

        // No duplicate-listing check runs on this path, unlike the auction handler.
        _context.MarketplaceListings.Add(listing);
        await _context.SaveChangesAsync(cancellationToken);

        return listing.Id;
    }
}
