/*
 * Runs a filtered, sorted and paged search over active marketplace listings, and returns one page
 * of flattened listing rows along with the total number of matches. HandleAsync starts from active
 * listings with their rolling stock, seller and organization loaded. It then adds one Where clause
 * for each filter the query sets and leaves unset filters out. The count is taken after filtering
 * but before sorting and paging, so it covers every matching listing rather than just the page.
 * Each row is then projected into MarketplaceListingDto, with empty strings in place of missing
 * rolling stock text fields.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Marketplace;

/// <summary>
/// Handler for SearchMarketplaceQuery
/// </summary>
public class SearchMarketplaceQueryHandler : IQueryHandler<SearchMarketplaceQuery, MarketplaceSearchResult>
{
    /// <summary>
    /// Database context supplied through the constructor; each search reads listings through it
    /// without change tracking.
    /// </summary>
    private readonly IApplicationDbContext _context;

    public SearchMarketplaceQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Filters are composed onto one IQueryable, so nothing reaches the database until CountAsync
    /// and then ToListAsync run; these two calls issue separate queries over the same filters.
    /// </summary>
    public async Task<MarketplaceSearchResult> HandleAsync(SearchMarketplaceQuery query, CancellationToken cancellationToken)
    {
        // Base query - only show active listings
        var queryable = _context.MarketplaceListings
            .AsNoTracking()
            .Include(l => l.RollingStock)
            .Include(l => l.Seller)
            .Include(l => l.Organization)
            .Where(l => l.Status == ListingStatus.Active)
            .AsQueryable();

        // Apply search text filter
        if (!string.IsNullOrWhiteSpace(query.SearchText))
        {
            // Both the search term and each field are lowercased, which makes the match
            // case-insensitive. A listing matches when any one of title, description, road name,
            // manufacturer or model number contains the term, and null rolling stock fields are
            // skipped rather than compared.
            var searchLower = query.SearchText.ToLower();
            queryable = queryable.Where(l =>
                l.Title.ToLower().Contains(searchLower) ||
                l.Description.ToLower().Contains(searchLower) ||
                (l.RollingStock != null &&
                    ((l.RollingStock.RoadName != null && l.RollingStock.RoadName.ToLower().Contains(searchLower)) ||
                     (l.RollingStock.Manufacturer != null && l.RollingStock.Manufacturer.ToLower().Contains(searchLower)) ||
                     (l.RollingStock.ModelNumber != null && l.RollingStock.ModelNumber.ToLower().Contains(searchLower))))
            );
        }

        // Apply category filter (based on RollingStock Type)
        if (!string.IsNullOrWhiteSpace(query.Category))
        {
            // Only the five known category names map to a rolling stock type, compared without
            // regard to case; any other value falls through and leaves the results unfiltered.
            queryable = query.Category.ToLower() switch
            {
                "locomotives" => queryable.Where(l => l.RollingStock.Type == RollingStockType.Locomotive),
                "freight" => queryable.Where(l => l.RollingStock.Type == RollingStockType.Freight),
                "passenger" => queryable.Where(l => l.RollingStock.Type == RollingStockType.Passenger),
                "caboose" => queryable.Where(l => l.RollingStock.Type == RollingStockType.Caboose),
                "maintenance" => queryable.Where(l => l.RollingStock.Type == RollingStockType.MaintenanceOfWay),
                _ => queryable
            };
        }

        // Apply scale filter
        if (!string.IsNullOrWhiteSpace(query.Scale))
        {
            // Unlike category, the scale is matched against the stored value as given, with no
            // lowercasing.
            queryable = queryable.Where(l => l.RollingStock.Scale == query.Scale);
        }

        // Apply condition filter
        if (!string.IsNullOrWhiteSpace(query.Condition))
        {
            // Parsing ignores case; a value that names no ItemCondition member adds no filter
            // instead of failing.
            if (Enum.TryParse<ItemCondition>(query.Condition, true, out var condition))
            {
                queryable = queryable.Where(l => l.RollingStock.Condition == condition);
            }
        }

        // Apply price filters
        if (query.MinPriceCents.HasValue)
        {
            // Both price bounds are inclusive, so a minimum of 1000 and a maximum of 1000 returns
            // listings priced at exactly 1000 cents.
            queryable = queryable.Where(l => l.AskingPriceCents >= query.MinPriceCents.Value);
        }

        if (query.MaxPriceCents.HasValue)
        {
            queryable = queryable.Where(l => l.AskingPriceCents <= query.MaxPriceCents.Value);
        }

        // Apply shipping filters
        if (query.FreeShippingOnly)
        {
            // A listing with no domestic shipping charge recorded counts as free shipping, just
            // like one with a zero charge.
            queryable = queryable.Where(l => l.ShippingOptions.DomesticShippingCents == 0 || l.ShippingOptions.DomesticShippingCents == null);
        }

        if (query.LocalPickupOnly)
        {
            queryable = queryable.Where(l => l.ShippingOptions.LocalPickupAvailable);
        }

        // Apply negotiable filter
        if (query.NegotiableOnly)
        {
            queryable = queryable.Where(l => l.PriceNegotiable);
        }

        // Get total count before pagination
        var totalCount = await queryable.CountAsync(cancellationToken);

        // Apply sorting
        queryable = query.SortBy?.ToLower() switch
        {
            "price_low" => queryable.OrderBy(l => l.AskingPriceCents),
            "price_high" => queryable.OrderByDescending(l => l.AskingPriceCents),
            "popular" => queryable.OrderByDescending(l => l.ViewCount),
            _ => queryable.OrderByDescending(l => l.CreatedAt) // Default to newest
        };

        // Apply pagination
        var listings = await queryable
            .Skip((query.Page - 1) * query.PageSize)
            .Take(query.PageSize)
            .Select(l => new MarketplaceListingDto
            {
                Id = l.Id,
                Title = l.Title,
                Description = l.Description,
                AskingPriceCents = l.AskingPriceCents,
                PriceNegotiable = l.PriceNegotiable,
                Status = l.Status,
                CreatedAt = l.CreatedAt,
                ViewCount = l.ViewCount,
                WatcherCount = l.WatcherCount,
                IsFeatured = l.IsFeatured,
                Scale = l.RollingStock.Scale ?? string.Empty,
                Condition = l.RollingStock.Condition.ToString(),
                Manufacturer = l.RollingStock.Manufacturer ?? string.Empty,
                RoadName = l.RollingStock.RoadName ?? string.Empty,
                ModelNumber = l.RollingStock.ModelNumber ?? string.Empty,
                SellerId = l.SellerId,
                SellerName = l.Seller.DisplayName ?? string.Empty,
                Location = l.Organization.Address != null
                    ? l.Organization.Address.City + ", " + l.Organization.Address.State
                    : "Location not provided",
                PrimaryPhotoUrl = null,
                ShippingOptions = l.ShippingOptions
            })
            .ToListAsync(cancellationToken);

        // Page and PageSize are echoed as requested. With Page 3 and PageSize 24, the listing
        // query skipped 48 rows and took up to 24, while TotalCount still reflects all matches.
        return new MarketplaceSearchResult
        {
            Listings = listings,
            TotalCount = totalCount,
            Page = query.Page,
            PageSize = query.PageSize
        };
    }
}
