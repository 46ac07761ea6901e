/*
 * Returns one tenant's rolling stock items that are neither deleted nor drafts, as DTOs, sorted
 * and optionally paged. It takes the tenant from ITenantService and builds one item query that
 * also loads each item's maintenance records that are not deleted. After the items are loaded, two
 * more queries fetch photos and marketplace listings for just those item ids. Those results are
 * grouped in memory into dictionaries keyed by item id, which the final projection reads for photo
 * data and listing-derived status. The paged and unpaged branches differ only in how the items are
 * loaded.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RollingStock;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Queries.RollingStock;

public class GetRollingStockListQueryHandler : IQueryHandler<GetRollingStockListQuery, List<RollingStockDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetRollingStockListQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    /// <summary>
    /// Each call runs three database queries in order: items, then photos, then listings, because
    /// the last two filter on the ids from the first.
    /// </summary>
    public async Task<List<RollingStockDto>> HandleAsync(GetRollingStockListQuery query, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.CurrentTenantId;
        // A missing tenant returns an empty list rather than throwing, so no query ever runs
        // without a tenant filter.
        if (tenantId == null)
            return new List<RollingStockDto>();

        // Load all items matching criteria + page/sort
        var queryable = _context.RollingStocks
            .Include(r => r.MaintenanceRecords.Where(m => m.DeletedAt == null))
            .Where(r => r.OrganizationId == tenantId.Value &&
                        r.DeletedAt == null &&
                        r.IsDraft == false);

        // SortBy is lower-cased, so "Name" and "name" match the same case. A null or unrecognised
        // value falls back to newest first, the same as "newest", and "name" orders by
        // ReportingMark, then RoadNumber.
        queryable = query.SortBy?.ToLower() switch
        {
            "newest" => queryable.OrderByDescending(r => r.CreatedAt),
            "oldest" => queryable.OrderBy(r => r.CreatedAt),
            "value" => queryable.OrderByDescending(r => r.CurrentValue),
            "name" => queryable.OrderBy(r => r.ReportingMark).ThenBy(r => r.RoadNumber),
            _ => queryable.OrderByDescending(r => r.CreatedAt)
        };

        // Page is 1-based and paging applies only when both values are positive: Page 3 with
        // PageSize 20 skips 40 rows and takes 20. A zero or negative value in either returns the
        // whole filtered set.
        if (query.Page > 0 && query.PageSize > 0)
        {
            var items = await queryable
                .Skip((query.Page - 1) * query.PageSize)
                .Take(query.PageSize)
                .ToListAsync(cancellationToken);

            // These ids limit the photo and listing queries to the items on this page.
            var itemIds = items.Select(r => r.Id).ToList();

            // Photos per item
            var photos = await _context.Photos
                .Where(p => p.EntityType == "RollingStock" && itemIds.Contains(p.EntityId))
                .ToListAsync(cancellationToken);

            // Deleted photos are kept here and filtered later in the projection. Items with no
            // photos have no dictionary key, which is why the projection checks ContainsKey.
            var photosByEntity = photos
                .GroupBy(p => p.EntityId)
                .ToDictionary(g => g.Key, g => g.ToList());

            // Per-entity listing status: has at least one ACTIVE or SOLD listing.
            var statuses = await _context.MarketplaceListings
                .Where(l => itemIds.Contains(l.RollingStockId))
                .Select(l => new { l.RollingStockId, l.Status })
                .ToListAsync(cancellationToken);

            // Collapses each item's listings into two flags. An item with no listings has no
            // entry, so both TryGetValue checks below give false.
            var listingStatusByItem = statuses
                .GroupBy(x => x.RollingStockId)
                .ToDictionary(g => g.Key, g => new
                {
                    HasActive = g.Any(s => s.Status == ListingStatus.Active),
                    HasSold = g.Any(s => s.Status == ListingStatus.Sold)
                });

            // MaintenanceLogCount counts only records that are not deleted, because of the
            // filtered Include. PrimaryPhotoUrl is the Url of the photo with the lowest
            // DisplayOrder among those not deleted, or null if there are none. DerivedStatus gives
            // Sold precedence over IsActive: an active item with one Sold listing becomes "Sold",
            // and an inactive item with no listings becomes "Inactive".
            return items.Select(r => new RollingStockDto
            {
                Id = r.Id,
                OrganizationId = r.OrganizationId,
                Name = r.Name,
                ReportingMark = r.ReportingMark,
                RoadNumber = r.RoadNumber,
                RoadName = r.RoadName,
                Type = r.Type,
                Scale = r.Scale,
                Manufacturer = r.Manufacturer,
                ModelNumber = r.ModelNumber,
                Condition = r.Condition,
                PurchasePrice = r.PurchasePrice,
                CurrentValue = r.CurrentValue,
                PurchaseDate = r.PurchaseDate,
                Notes = r.Notes,
                IsDuplicate = r.IsDuplicate,
                ParentItemId = r.ParentItemId,
                IsActive = r.IsActive,
                PhotoCount = photosByEntity.ContainsKey(r.Id)
                    ? photosByEntity[r.Id].Count(p => p.DeletedAt == null)
                    : 0,
                MaintenanceLogCount = r.MaintenanceRecords.Count,
                HasActiveListing = listingStatusByItem.TryGetValue(r.Id, out var ls) && ls.HasActive,
                PrimaryPhotoUrl = photosByEntity.ContainsKey(r.Id)
                    ? photosByEntity[r.Id]
                        .Where(p => p.DeletedAt == null)
                        .OrderBy(p => p.DisplayOrder)
                        .Select(p => p.Url)
                        .FirstOrDefault()
                    : null,
                CreatedAt = r.CreatedAt,
                UpdatedAt = r.UpdatedAt,
                DerivedStatus = (listingStatusByItem.TryGetValue(r.Id, out var derived) && derived.HasSold) ? "Sold" : (r.IsActive ? "Active" : "Inactive")
            }).ToList();
        }
        else
        {
            // Loads every matching item with no Skip or Take. The enrichment below repeats the
            // paged branch, so any change to the DTO mapping has to be made in both branches.
            var items = await queryable.ToListAsync(cancellationToken);
            var itemIds = items.Select(r => r.Id).ToList();

            // Fetches photos of every type for all loaded items, with no limit on the id list.
            var photos = await _context.Photos
                .Where(p => p.EntityType == "RollingStock" && itemIds.Contains(p.EntityId))
                .ToListAsync(cancellationToken);

            var photosByEntity = photos
                .GroupBy(p => p.EntityId)
                .ToDictionary(g => g.Key, g => g.ToList());

            // Per-entity listing status: has at least one ACTIVE or SOLD listing.
            var statuses = await _context.MarketplaceListings
                .Where(l => itemIds.Contains(l.RollingStockId))
                .Select(l => new { l.RollingStockId, l.Status })
                .ToListAsync(cancellationToken);

            // Builds the same HasActive and HasSold flags as in the paged branch.
            var listingStatusByItem = statuses
                .GroupBy(x => x.RollingStockId)
                .ToDictionary(g => g.Key, g => new
                {
                    HasActive = g.Any(s => s.Status == ListingStatus.Active),
                    HasSold = g.Any(s => s.Status == ListingStatus.Sold)
                });

            // This mapping must match the paged projection field for field, including the
            // Sold-first rule for DerivedStatus.
            return items.Select(r => new RollingStockDto
            {
                Id = r.Id,
                OrganizationId = r.OrganizationId,
                Name = r.Name,
                ReportingMark = r.ReportingMark,
                RoadNumber = r.RoadNumber,
                RoadName = r.RoadName,
                Type = r.Type,
                Scale = r.Scale,
                Manufacturer = r.Manufacturer,
                ModelNumber = r.ModelNumber,
                Condition = r.Condition,
                PurchasePrice = r.PurchasePrice,
                CurrentValue = r.CurrentValue,
                PurchaseDate = r.PurchaseDate,
                Notes = r.Notes,
                IsDuplicate = r.IsDuplicate,
                ParentItemId = r.ParentItemId,
                IsActive = r.IsActive,
                PhotoCount = photosByEntity.ContainsKey(r.Id)
                    ? photosByEntity[r.Id].Count(p => p.DeletedAt == null)
                    : 0,
                MaintenanceLogCount = r.MaintenanceRecords.Count,
                HasActiveListing = listingStatusByItem.TryGetValue(r.Id, out var ls) && ls.HasActive,
                PrimaryPhotoUrl = photosByEntity.ContainsKey(r.Id)
                    ? photosByEntity[r.Id]
                        .Where(p => p.DeletedAt == null)
                        .OrderBy(p => p.DisplayOrder)
                        .Select(p => p.Url)
                        .FirstOrDefault()
                    : null,
                CreatedAt = r.CreatedAt,
                UpdatedAt = r.UpdatedAt,
                DerivedStatus = (listingStatusByItem.TryGetValue(r.Id, out var derived) && derived.HasSold) ? "Sold" : (r.IsActive ? "Active" : "Inactive")
            }).ToList();
        }
    }
}
