/*
 * Lists a boxcar through CreateListingCommandHandler. The context's tenant and user are set to the
 * seller before the boxcar is saved. The same command is built for the seller and for another
 * user. The seller's listing must be stored under their id. The other user's attempt must throw
 * UnauthorizedAccessException and leave no second listing.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Commands.Marketplace;
using NorraTia.Application.DTOs.Marketplace;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Tests.Application;

/// <summary>
/// Listing an item through CreateListingCommandHandler on the device-side TenantDbContext (EF InMemory).
/// </summary>
public class CreateListingCommandTests
{
    [Fact]
    public async Task A_seller_lists_an_item_of_their_own_collection_but_not_another_members_item()
    {
        var (organization, seller, other) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        using var context = new TenantDbContext(InMemoryTenantContexts.NewDatabase());
        context.SetTenantId(organization);
        // The user is set before the boxcar is saved, and the test treats the boxcar as the
        // seller's item.
        context.SetUserId(seller);
        var boxcar = RollingStock.Create(organization, "GN", "Great Northern", RollingStockType.FreightCar, "HO");
        context.RollingStocks.Add(boxcar);
        await context.SaveChangesAsync();
        var handler = new CreateListingCommandHandler(context);
        // Builds identical commands except for SellerId, so only the user decides whether the
        // listing is allowed.
        CreateListingCommand ListBy(Guid user) => new()
        {
            OrganizationId = organization, SellerId = user,
            Dto = new CreateListingDto { ItemId = boxcar.Id, Title = "GN boxcar", Description = "Weathered", Price = 45m, Type = "FixedPrice" },
        };

        // HandleAsync returns the new listing's id, which is used below to look the listing up.
        var listed = await handler.HandleAsync(ListBy(seller));

        Assert.Equal(seller, (await context.MarketplaceListings.SingleAsync(l => l.Id == listed)).SellerId);
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => handler.HandleAsync(ListBy(other)));
        // A count of 1 shows that the refused attempt stored nothing.
        Assert.Equal(1, await context.MarketplaceListings.CountAsync());
    }
}
