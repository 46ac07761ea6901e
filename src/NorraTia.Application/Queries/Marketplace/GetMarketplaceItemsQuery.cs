/*
 * Builds a page of marketplace listings for browsing. The handler starts from listings that are
 * not soft-deleted, with their rolling stock and seller loaded. It can narrow them to active ones,
 * then orders them by the requested sort key and applies paging. Finally it runs the query and
 * maps each row to a DTO in memory. Of the query's inputs, the handler reads OnlyActive, SortBy,
 * PageNumber and PageSize.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Marketplace;

public class GetMarketplaceItemsQuery : IQuery<List<DTOs.MarketplaceListingDto>>
{
    public string? SearchTerm { get; set; }
    public string? Category { get; set; }
    public decimal? MinPrice { get; set; }
    public decimal? MaxPrice { get; set; }
    public string? SortBy { get; set; }
    /// <summary>
    /// One-based, so page 1 skips nothing.
    /// </summary>
    public int PageNumber { get; set; } = 1;
    public int PageSize { get; set; } = 10;
    public bool OnlyActive { get; set; } = true;
}

public class GetMarketplaceItemsQueryHandler : IQueryHandler<GetMarketplaceItemsQuery, List<DTOs.MarketplaceListingDto>>
{
    private readonly IApplicationDbContext _context;

    public GetMarketplaceItemsQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<List<DTOs.MarketplaceListingDto>> HandleAsync(
        GetMarketplaceItemsQuery query, 
        CancellationToken cancellationToken = default)
    {
        // The Include calls load RollingStock and Seller in the same query, so the mapping below,
        // which runs after ToListAsync, finds them populated.
        var queryable = _context.MarketplaceListings
            .Include(l => l.RollingStock)
            .Include(l => l.Seller)
            .Where(l => l.DeletedAt == null)
            .AsQueryable();

        // ✅ Filter by status
        if (query.OnlyActive)
        {
            // OnlyActive defaults to true, so callers must set it to false to see listings in any
            // other status.
            queryable = queryable.Where(l => l.Status == Domain.Enums.ListingStatus.Active);
        }

        // ✅ Sorting
        queryable = query.SortBy?.ToLower() switch
        {
            "price_low" => queryable.OrderBy(l => l.AskingPriceCents),
            "price_high" => queryable.OrderByDescending(l => l.AskingPriceCents),
            "newest" => queryable.OrderByDescending(l => l.CreatedAt),
            "ending_soon" => queryable.Where(l => l.ExpiresAt.HasValue).OrderBy(l => l.ExpiresAt),
            _ => queryable.OrderByDescending(l => l.IsFeatured).ThenByDescending(l => l.CreatedAt)
        };

        // ✅ Pagination
        if (query.PageNumber > 0 && query.PageSize > 0)
        {
            // Skips (PageNumber − 1) × PageSize rows; for example, page 3 with size 10 skips 20
            // rows and takes 10. If either value is zero or negative, this block is skipped and
            // every matching row is returned.
            queryable = queryable
                .Skip((query.PageNumber - 1) * query.PageSize)
                .Take(query.PageSize);
        }

        // The query runs here. By now the ending_soon sort has dropped listings with no ExpiresAt,
        // and the default sort has put featured listings first, newest within each group. The
        // mapping below runs in memory, where casting before dividing keeps the cents, so 1999
        // becomes 19.99.
        var listings = await queryable.ToListAsync(cancellationToken);

        // ✅ Map to DTO
        return listings.Select(l => new DTOs.MarketplaceListingDto
        {
            Id = l.Id,
            RollingStockId = l.RollingStockId,
            Title = l.Title,
            Description = l.Description,
            AskingPrice = (decimal)l.AskingPriceCents / 100,
            Status = l.Status.ToString(),
            ViewCount = l.ViewCount,
            WatcherCount = l.WatcherCount,
            IsFeatured = l.IsFeatured,
            AllowOffers = l.PriceNegotiable,
            MinimumOfferAmount = null,
            CreatedAt = l.CreatedAt,
            ExpiresAt = l.ExpiresAt,  
            SellerName = l.Seller?.DisplayName ?? "Unknown",
            SellerId = l.SellerId,
            PrimaryPhotoUrl = null,
            PhotoCount = 0,
            ReportingMark = l.RollingStock?.ReportingMark,
            RoadNumber = l.RollingStock?.RoadNumber,
            RoadName = l.RollingStock?.RoadName,
            Scale = l.RollingStock?.Scale,
            Condition = l.RollingStock?.Condition.ToString(),
            Era = l.RollingStock?.Era,
            Manufacturer = l.RollingStock?.Manufacturer,
            ModelNumber = l.RollingStock?.ModelNumber
        }).ToList();
    }
}
