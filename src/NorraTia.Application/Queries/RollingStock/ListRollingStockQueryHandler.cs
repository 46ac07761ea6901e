/*
 * Lists the current tenant's rolling stock items that are not soft-deleted, as DTOs. The list can
 * be narrowed by an optional free-text search and by type, scale, condition and location filters,
 * then is ordered and optionally paged in the database. After one page of entities loads, three
 * follow-up queries fetch location names, photos and marketplace listing statuses for only those
 * items. The results are then joined in memory through dictionaries keyed by id. With no current
 * tenant, an empty list is returned without querying.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RollingStock;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RollingStock;

public class ListRollingStockQueryHandler : IQueryHandler<ListRollingStockQuery, List<RollingStockDto>>
{
    /// <summary>
    /// The context supplies every table queried here, and the tenant service supplies the
    /// organization id that scopes the main query.
    /// </summary>
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public ListRollingStockQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<List<RollingStockDto>> HandleAsync(
        ListRollingStockQuery query,
        CancellationToken cancellationToken = default)
    {
        // With no tenant there is no organization to filter by, so the handler returns an empty
        // list instead of running the query.
        var tenantId = _tenantService.CurrentTenantId;
        if (tenantId == null)
            return new List<RollingStockDto>();

        // Rows with DeletedAt set are excluded. Each step below narrows this IQueryable further,
        // and nothing runs against the database until ToListAsync.
        var queryable = _context.RollingStocks
            .Where(r => r.OrganizationId == tenantId.Value && r.DeletedAt == null);

        // Apply search
        if (!string.IsNullOrWhiteSpace(query.SearchTerm))
        {
            // Both the term and the columns are lowercased, so matching is a case-insensitive
            // substring test; for example, "atsf" matches a reporting mark "ATSF". Nullable
            // columns are null-checked before ToLower.
            var searchTerm = query.SearchTerm.ToLower();
            queryable = queryable.Where(r =>
                r.ReportingMark.ToLower().Contains(searchTerm) ||
                r.RoadName.ToLower().Contains(searchTerm) ||
                (r.Manufacturer != null && r.Manufacturer.ToLower().Contains(searchTerm)) ||
                (r.ModelNumber != null && r.ModelNumber.ToLower().Contains(searchTerm)) ||
                (r.RoadNumber != null && r.RoadNumber.ToLower().Contains(searchTerm)));
        }

        // Apply filters
        if (!string.IsNullOrWhiteSpace(query.Type))
        {
            // TryParse here is case-sensitive and also accepts numeric strings. A value that fails
            // to parse drops the filter rather than rejecting the query, so results are left
            // unfiltered by type.
            if (Enum.TryParse<Domain.Enums.RollingStockType>(query.Type, out var typeEnum))
            {
                queryable = queryable.Where(r => r.Type == typeEnum);
            }
        }

        if (!string.IsNullOrWhiteSpace(query.Scale))
        {
            // Scale is compared exactly, with no case folding, unlike the search term.
            queryable = queryable.Where(r => r.Scale == query.Scale);
        }

        if (!string.IsNullOrWhiteSpace(query.Condition))
        {
            // As with type, an unparsable condition string is ignored and no condition filter is
            // applied.
            if (Enum.TryParse<Domain.Enums.ItemCondition>(query.Condition, out var conditionEnum))
            {
                queryable = queryable.Where(r => r.Condition == conditionEnum);
            }
        }

        if (query.LocationId != null)
        {
            // Only applied when a location id is given; items with a null LocationId never match
            // it.
            queryable = queryable.Where(r => r.LocationId == query.LocationId.Value);
        }

        // Apply sorting
        queryable = query.SortBy?.ToLower() switch
        {
            "reportingmark" => query.SortDescending
                ? queryable.OrderByDescending(r => r.ReportingMark)
                : queryable.OrderBy(r => r.ReportingMark),
            "roadname" => query.SortDescending
                ? queryable.OrderByDescending(r => r.RoadName)
                : queryable.OrderBy(r => r.RoadName),
            "type" => query.SortDescending
                ? queryable.OrderByDescending(r => r.Type)
                : queryable.OrderBy(r => r.Type),
            "manufacturer" => query.SortDescending
                ? queryable.OrderByDescending(r => r.Manufacturer)
                : queryable.OrderBy(r => r.Manufacturer),
            "value" => query.SortDescending
                ? queryable.OrderByDescending(r => r.CurrentValue)
                : queryable.OrderBy(r => r.CurrentValue),
            _ => query.SortDescending
                ? queryable.OrderByDescending(r => r.CreatedAt)
                : queryable.OrderBy(r => r.CreatedAt)
        };

        // Apply pagination
        if (query.Page > 0 && query.PageSize > 0)
        {
            // Ordering is applied before Skip/Take, so a page is a slice of the sorted set; a null
            // or unrecognised SortBy sorts by CreatedAt. Page is 1-based: Page 3 with PageSize 20
            // skips 40 rows and returns rows 41 to 60. If either value is zero or negative, every
            // matching row is returned.
            queryable = queryable.Skip((query.Page - 1) * query.PageSize).Take(query.PageSize);
        }

        // Executes the assembled query, so the batch lookups below only see ids from this page.
        var items = await queryable.ToListAsync(cancellationToken);

        // Batch-load all location names in one query to avoid N+1
        var locIds = items.Where(r => r.LocationId.HasValue).Select(r => r.LocationId!.Value).Distinct().ToList();
        // Skipped when no loaded item has a location. Locations are looked up purely by the ids
        // the items reference.
        var locationNames = locIds.Any()
            ? await _context.Locations
                .Where(l => locIds.Contains(l.Id))
                .Select(l => new { l.Id, l.Name })
                .ToDictionaryAsync(x => x.Id, x => x.Name, cancellationToken)
            : new Dictionary<Guid, string>();

        // Batch-load all photos in one query to avoid N+1
        var itemIds = items.Select(r => r.Id).ToList();
        // Photos are matched on the EntityType string "RollingStock" plus EntityId. They are
        // ordered by DisplayOrder so that each item's first photo after grouping is the one with
        // the lowest display order.
        var allPhotos = itemIds.Any()
            ? await _context.Photos
                .Where(p => p.EntityType == "RollingStock" && itemIds.Contains(p.EntityId) && p.DeletedAt == null)
                .OrderBy(p => p.DisplayOrder)
                .ToListAsync(cancellationToken)
            : new List<Domain.Entities.Photo>();
        // Grouping keeps that order within each group. Items without photos have no key here.
        var photosByEntity = allPhotos.GroupBy(p => p.EntityId).ToDictionary(g => g.Key, g => g.ToList());

        // Batch-load active/sold listing status in one query
        var listingStatusByItem = new Dictionary<Guid, (bool HasActive, bool Sold)>();
        if (itemIds.Any())
        {
            // Every listing for the page's items is fetched, reduced to id and status, and folded
            // per item into two flags. An item with listings [Active, Sold] gets (true, true), and
            // an item with no listings has no entry.
            var listings = await _context.MarketplaceListings
                .Where(l => itemIds.Contains(l.RollingStockId))
                .Select(l => new { l.RollingStockId, l.Status })
                .ToListAsync(cancellationToken);

            listingStatusByItem = listings
                .GroupBy(l => l.RollingStockId)
                .ToDictionary(g => g.Key, g =>
                    (HasActive: g.Any(s => s.Status == Domain.Enums.ListingStatus.Active),
                     Sold: g.Any(s => s.Status == Domain.Enums.ListingStatus.Sold)));
        }

        // LocationName is null when the item has no location or its id was not found. Items
        // without photos get PhotoCount 0 and null PrimaryPhotoUrl and PhotoUrl, which carry the
        // same value.
        return items.Select(r =>
        {
            // DerivedStatus gives a sold listing precedence, so it yields "Sold" even when
            // IsActive is true. Otherwise IsActive chooses "Active" or "Inactive".
            return new RollingStockDto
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
                LocationId = r.LocationId,
                LocationName = r.LocationId.HasValue && locationNames.TryGetValue(r.LocationId.Value, out var name) ? name : null,
                PhotoCount = photosByEntity.ContainsKey(r.Id) ? photosByEntity[r.Id].Count : 0,
                PrimaryPhotoUrl = photosByEntity.ContainsKey(r.Id) ? photosByEntity[r.Id].FirstOrDefault()?.Url : null,
                CreatedAt = r.CreatedAt,
                UpdatedAt = r.UpdatedAt,
                RollingStockType = r.Type,
                PhotoUrl = photosByEntity.ContainsKey(r.Id) ? photosByEntity[r.Id].FirstOrDefault()?.Url : null,
                IsDuplicate = r.IsDuplicate,
                ParentItemId = r.ParentItemId,
                IsActive = r.IsActive,
                HasActiveListing = listingStatusByItem.TryGetValue(r.Id, out var ls1) && ls1.HasActive,
                DerivedStatus = listingStatusByItem.TryGetValue(r.Id, out var ls2) && ls2.Sold ? "Sold" : (r.IsActive ? "Active" : "Inactive"),
                IdentificationSystem = r.IdentificationSystem,
                EuropeanVehicleNumber = r.EuropeanVehicleNumber,
                VehicleKeeperMarking = r.VehicleKeeperMarking,
                CountryCode = r.CountryCode,
                ChineseTypePrefix = r.ChineseTypePrefix,
                ChineseSerialNumber = r.ChineseSerialNumber,
                ChineseTypeName = r.ChineseTypeName,
                JapaneseClassCode = r.JapaneseClassCode,
                JapaneseSeriesNumber = r.JapaneseSeriesNumber,
                JapaneseUnitNumber = r.JapaneseUnitNumber,
                IndianZonalCode = r.IndianZonalCode,
                IndianSerialNumber = r.IndianSerialNumber,
                IndianHindiAbbreviation = r.IndianHindiAbbreviation,
                OsjdCode = r.OsjdCode,
                AustralianOperatorCode = r.AustralianOperatorCode,
                AustralianClassNumber = r.AustralianClassNumber,
                UrvisIdentifier = r.UrvisIdentifier,
                CustomIdentifier = r.CustomIdentifier
            };
        }).ToList();
    }
}
