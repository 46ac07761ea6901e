/*
 * Covers two flows on EF InMemory contexts scoped to one organization. The first is auction
 * listing and bidding through the marketplace command handlers. The second is the internal
 * inventory passing through ingestor, routing service and product catalog sink. The first test
 * builds a service provider as a host would, so a bid's events travel through
 * DomainEventDispatcher to AuctionBidNotificationHandler, which stores a notice for the seller.
 * The second test gives the dispatcher an empty provider, so only the bidding outcome is checked.
 * The pipeline tests turn saved rolling stock into product records and route them to the catalog,
 * where a blank record is not stored and records sharing a catalog number become one product.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.App.Desktop.Hosting;
using NorraTia.Application.Commands.Marketplace;
using NorraTia.Application.Common;
using NorraTia.Application.DataPipeline.Ingestors;
using NorraTia.Application.DataPipeline.Interfaces;
using NorraTia.Application.DataPipeline.Services;
using NorraTia.Application.DataPipeline.Sinks;
using NorraTia.Application.Events.Marketplace;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Services;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Models;
using NorraTia.Infrastructure.Configuration;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Services;
using NorraTia.SharedKernel;

namespace NorraTia.Tests.Infrastructure;

/// <summary>
/// An auction listed and bid on, its bid events carried by 008's DomainEventDispatcher to the
/// auction notification handler; the internal inventory ingested and routed to the product catalog.
/// On TenantDbContext (EF InMemory), the 008 classes registered as a host would.
/// </summary>
public class ThirdBatchAuctionAndPipelineTests
{
    /// <summary>
    /// Every context and command here uses this organization as the tenant.
    /// </summary>
    private static readonly Guid Org = LocalOperatorCurrentUserService.DevOrganizationId;

    [Fact]
    public async Task An_auction_without_description_is_listed_and_its_seller_is_told_of_a_bid()
    {
        var database = InMemoryTenantContexts.NewDatabase();
        var services = new ServiceCollection().AddLogging();
        // The context is built by hand so it receives the scoped IDomainEventService and the
        // tenant id; IApplicationDbContext below resolves to this same instance within a scope.
        services.AddScoped(sp =>
        {
            var context = new TenantDbContext(database, sp.GetRequiredService<IDomainEventService>());
            context.SetTenantId(Org);
            return context;
        });
        services.AddScoped<IDomainEventService, DomainEventService>();
        services.AddScoped<IApplicationDbContext>(sp => sp.GetRequiredService<TenantDbContext>());
        // VapidOptions is left at its defaults, giving PushNotificationService an options instance
        // to bind.
        services.Configure<VapidOptions>(_ => { });
        services.AddScoped<IPushNotificationService, PushNotificationService>();
        services.AddScoped<INotificationService, NotificationService>();
        // The dispatcher is a singleton while the handlers are scoped, and both bid events map to
        // the same handler class.
        services.AddSingleton<IDomainEventDispatcher, DomainEventDispatcher>();
        services.AddScoped<IDomainEventHandler<BidPlacedEvent>, AuctionBidNotificationHandler>();
        services.AddScoped<IDomainEventHandler<BidOutbidEvent>, AuctionBidNotificationHandler>();
        using var provider = services.BuildServiceProvider();
        using var scope = provider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<TenantDbContext>();
        var events = scope.ServiceProvider.GetRequiredService<IDomainEventDispatcher>();
        var seller = Guid.NewGuid();
        var stock = RollingStock.Create(Org, "GN", "Great Northern", RollingStockType.Boxcar, "HO");
        // The stock is marked as created by the seller who also appears as SellerId in the listing
        // command.
        stock.CreatedBy = seller.ToString();
        context.RollingStocks.Add(stock);
        await context.SaveChangesAsync();

        // The listing carries no description. Success needs both the outer Result and its inner
        // Success flag, and the assertion message shows whichever error is present.
        var listed = await new CreateAuctionListingCommandHandler(context, events, NullLogger<CreateAuctionListingCommandHandler>.Instance)
            .HandleAsync(new CreateAuctionListingCommand { OrganizationId = Org, RollingStockId = stock.Id, SellerId = seller, Title = "GN boxcar", StartingBidCents = 1000 }, default);
        Assert.True(listed.IsSuccess && listed.Value!.Success, listed.Error ?? listed.Value?.ErrorMessage);
        // A 1500-cent bid tops the 1000-cent starting bid.
        var bid = await new PlaceBidCommandHandler(context, events, NullLogger<PlaceBidCommandHandler>.Instance)
            .HandleAsync(new PlaceBidCommand { OrganizationId = Org, ListingId = listed.Value.ListingId, BidderId = Guid.NewGuid(), BidAmountCents = 1500 }, default);

        Assert.True(bid.Value!.Success, bid.Value.ErrorMessage);
        // IgnoreQueryFilters reads past the tenant filter, and SingleAsync requires exactly one
        // notice in the store.
        var notice = await context.Notifications.IgnoreQueryFilters().SingleAsync();
        Assert.Equal((seller, "New Bid Received"), (notice.UserId, notice.Title));
    }

    [Fact]
    public async Task A_challenger_whose_maximum_tops_the_leaders_proxy_takes_the_lead()
    {
        using var context = new InMemoryTenantContexts(InMemoryTenantContexts.NewDatabase()).CreateDbContext();
        // An empty provider leaves the dispatcher no handlers to resolve.
        var events = new DomainEventDispatcher(new ServiceCollection().BuildServiceProvider(), NullLogger<DomainEventDispatcher>.Instance);
        var seller = Guid.NewGuid();
        var stock = RollingStock.Create(Org, "GN", "Great Northern", RollingStockType.Boxcar, "HO");
        stock.CreatedBy = seller.ToString();
        context.RollingStocks.Add(stock);
        await context.SaveChangesAsync();
        var listed = await new CreateAuctionListingCommandHandler(context, events, NullLogger<CreateAuctionListingCommandHandler>.Instance)
            .HandleAsync(new CreateAuctionListingCommand { OrganizationId = Org, RollingStockId = stock.Id, SellerId = seller, Title = "GN boxcar", StartingBidCents = 1000 }, default);
        var bids = new PlaceBidCommandHandler(context, events, NullLogger<PlaceBidCommandHandler>.Instance);

        // The leader bids 1500 with a 3000 maximum, and the challenger bids 2000 with a 5000
        // maximum. 5000 tops 3000, so the challenger wins without being outbid by the leader's
        // proxy, while the leader's bid was winning when placed.
        var leader = await bids.HandleAsync(new PlaceBidCommand { OrganizationId = Org, ListingId = listed.Value!.ListingId, BidderId = Guid.NewGuid(), BidAmountCents = 1500, MaxBidAmountCents = 3000 }, default);
        var challenger = await bids.HandleAsync(new PlaceBidCommand { OrganizationId = Org, ListingId = listed.Value.ListingId, BidderId = Guid.NewGuid(), BidAmountCents = 2000, MaxBidAmountCents = 5000 }, default);

        Assert.True(leader.Value!.IsWinningBid, leader.Value.ErrorMessage);
        Assert.True(challenger.Value!.IsWinningBid, challenger.Value.ErrorMessage);
        Assert.False(challenger.Value.WasOutbidByProxy);
    }

    [Fact]
    public async Task Inventory_is_ingested_whole_and_only_the_records_a_sink_accepts_are_stored()
    {
        using var context = new InMemoryTenantContexts(InMemoryTenantContexts.NewDatabase()).CreateDbContext();
        var stock = RollingStock.Create(Org, "GN", "Great Northern", RollingStockType.Boxcar, "HO");
        // The specs are saved with the stock, so the ingestor reads them from the store.
        stock.UpdateTechnicalSpecs("Atlas", "3001");
        context.RollingStocks.Add(stock);
        await context.SaveChangesAsync();
        var ingestor = new NorraTiaInventoryIngestor(context, NullLogger<NorraTiaInventoryIngestor>.Instance);

        // Fetch comes first and Normalize after; one saved car yields one record that takes the
        // stock id as its external id.
        var record = Assert.Single(await ingestor.NormalizeAsync(await ingestor.FetchDataAsync(new IngestionContext())));
        Assert.Equal((stock.Id.ToString(), stock.Name), (record.ExternalId, record.ProductName));
        // This record carries only a source and a confidence score; routing counts it neither as
        // written nor as failed, and it is not stored.
        var blank = new ProductDataRecord { SourceSystem = "Manual", ConfidenceScore = 10 };
        var routing = new DataRoutingService([new ProductCatalogSink(context, NullLogger<ProductCatalogSink>.Instance)], NullLogger<DataRoutingService>.Instance);
        var routed = await routing.RouteProductDataAsync([record, blank], "Internal", DataSourceType.Internal);

        Assert.Equal((1, 0), (routed.RecordsWritten, routed.RecordsFailed));
        // Only the inventory record reaches the catalog.
        Assert.Equal(stock.Name, (await context.MasterProductCatalog.IgnoreQueryFilters().SingleAsync()).ProductName);
    }

    [Fact]
    public async Task Two_inventory_cars_of_one_catalog_number_are_stored_as_one_catalog_product()
    {
        using var context = new InMemoryTenantContexts(InMemoryTenantContexts.NewDatabase()).CreateDbContext();
        // Two cars differ in road number but share manufacturer and catalog number.
        foreach (var roadNumber in new[] { "3001", "3002" })
        {
            var stock = RollingStock.Create(Org, "GN", "Great Northern", RollingStockType.Boxcar, "HO", roadNumber);
            stock.UpdateTechnicalSpecs("Atlas", "3001");
            context.RollingStocks.Add(stock);
        }
        await context.SaveChangesAsync();
        var ingestor = new NorraTiaInventoryIngestor(context, NullLogger<NorraTiaInventoryIngestor>.Instance);
        var records = await ingestor.NormalizeAsync(await ingestor.FetchDataAsync(new IngestionContext()));
        var routing = new DataRoutingService([new ProductCatalogSink(context, NullLogger<ProductCatalogSink>.Instance)], NullLogger<DataRoutingService>.Instance);

        var routed = await routing.RouteProductDataAsync(records, "Internal", DataSourceType.Internal);

        // Both records count as written although they end in one product with an observation count
        // of 2.
        Assert.Equal((2, 0), (routed.RecordsWritten, routed.RecordsFailed));
        var product = Assert.Single(await context.MasterProductCatalog.IgnoreQueryFilters().ToListAsync());
        Assert.Equal(("Atlas", "3001", 2), (product.ManufacturerName, product.CatalogNumber, product.ObservationCount));
    }
}
