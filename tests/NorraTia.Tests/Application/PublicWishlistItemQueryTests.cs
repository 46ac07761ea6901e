/*
 * Seeds one organization with two wishlists: one is public under a share slug, and the other was
 * made public and then private. The public list gets an item with an estimate and two prices, and
 * the other list gets a bare item. Both tests query GetPublicWishlistItemQueryHandler by slug and
 * item id. The first checks the price history, the best price and the discount against the
 * estimate. The second checks that a private list and an item belonging to another list are
 * refused, each with its own error.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Application.Queries.Wishlist;
using NorraTia.Domain.Entities;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Tests.Application;

/// <summary>
/// A wishlist item read through its list's share slug (TenantDbContext on EF InMemory).
/// </summary>
public class PublicWishlistItemQueryTests
{
    /// <summary>
    /// The context comes from the InMemoryTenantContexts factory on a unique database, and
    /// SeedAsync reads its CurrentTenantId, so the factory must already have set a tenant.
    /// </summary>
    private static TenantDbContext NewContext() => new InMemoryTenantContexts(
        new DbContextOptionsBuilder<TenantDbContext>().UseInMemoryDatabase(Guid.NewGuid().ToString()).Options).CreateDbContext();

    private static async Task<(WishlistItem Item, WishlistItem Other)> SeedAsync(TenantDbContext context)
    {
        var organization = context.CurrentTenantId!.Value;

        var shared = Wishlist.Create(organization, Guid.NewGuid(), "Birthday");
        shared.MakePublic("birthday-2026");
        var hidden = Wishlist.Create(organization, Guid.NewGuid(), "Someday");
        hidden.MakePublic("someday");
        // This list had a slug but is private now, so looking it up by that slug must fail.
        hidden.MakePrivate();
        context.Wishlists.AddRange(shared, hidden);
        await context.SaveChangesAsync();

        var item = WishlistItem.CreateInWishlist(organization, shared.Id, "GP9 Phase II");
        // The estimate of 100 is the base for the discount percentages checked later.
        item.UpdateDetails("GP9 Phase II", manufacturer: "Athearn", estimatedPrice: 100m);
        var other = WishlistItem.CreateInWishlist(organization, hidden.Id, "Caboose");
        context.WishlistItems.AddRange(item, other);
        await context.SaveChangesAsync();
        context.WishlistItemPrices.AddRange(
            WishlistItemPrice.Create(item.Id, 80m, "Hobby shop"),
            WishlistItemPrice.Create(item.Id, 120m, "Train show"));
        await context.SaveChangesAsync();
        // Clearing the tracker makes the handler load from the store rather than reuse tracked
        // instances with their in-memory navigation state.
        context.ChangeTracker.Clear();
        return (item, other);
    }

    private static GetPublicWishlistItemQueryHandler Handler(TenantDbContext context) =>
        new(context, NullLogger<GetPublicWishlistItemQueryHandler>.Instance);

    [Fact]
    public async Task Public_item_comes_with_its_prices_the_best_one_and_discounts_against_the_estimate()
    {
        using var context = NewContext();
        var (item, _) = await SeedAsync(context);

        var result = await Handler(context).HandleAsync(new GetPublicWishlistItemQuery { ShareSlug = "birthday-2026", WishlistItemId = item.Id });

        Assert.True(result.IsSuccess);
        Assert.Equal("Athearn", result.Value!.Manufacturer);
        Assert.Equal(80m, result.Value.LowestPrice);
        var best = Assert.Single(result.Value.PriceHistory, p => p.IsBestPrice);
        Assert.Equal(80m, best.Price);
        // The best price of 80 against the estimate of 100 gives (100 − 80) / 100 × 100 = 20.00
        // percent.
        Assert.Equal(20.00m, best.DiscountPercent);
        // The price of 120 is above the estimate, so it has no discount.
        Assert.Null(result.Value.PriceHistory.Single(p => p.Price == 120m).DiscountPercent);
    }

    [Fact]
    public async Task Private_list_and_items_of_other_lists_are_not_served()
    {
        using var context = NewContext();
        var (_, other) = await SeedAsync(context);
        var handler = Handler(context);

        // The first query uses the private list's slug; the second uses the public slug with an
        // item from the private list.
        var privateList = await handler.HandleAsync(new GetPublicWishlistItemQuery { ShareSlug = "someday", WishlistItemId = other.Id });
        var foreignItem = await handler.HandleAsync(new GetPublicWishlistItemQuery { ShareSlug = "birthday-2026", WishlistItemId = other.Id });

        Assert.Equal("Public wishlist not found", privateList.Error);
        // An item from another list gets its own error even when the slug it is looked up through
        // is public.
        Assert.Equal("Wishlist item not found in public wishlist", foreignItem.Error);
    }
}
