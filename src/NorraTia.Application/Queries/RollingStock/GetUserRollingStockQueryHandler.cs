using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RollingStock;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RollingStock;

/// <summary>
/// Returns rolling stock with its main photo and photo count, optionally leaving out items that
/// already appear on the marketplace.
/// </summary>
public class GetUserRollingStockQueryHandler : IQueryHandler<GetUserRollingStockQuery, List<RollingStockDto>>
{
    private readonly IApplicationDbContext _context;

    public GetUserRollingStockQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<List<RollingStockDto>> HandleAsync(GetUserRollingStockQuery query, CancellationToken cancellationToken)
    {
        // Build the query for rolling stock
        IQueryable<Domain.Entities.RollingStock> rollingStockQuery = _context.RollingStocks.AsQueryable();

        // If excluding listed items, get the list of rolling stock that are already in listings
        if (query.ExcludeListedItems)
        {
            // Get IDs of rolling stock in active, on-hold (pending) or sold listings
            var listedItemIds = await _context.MarketplaceListings
                .Where(l => l.Status == ListingStatus.Active || 
                           l.Status == ListingStatus.OnHold || 
                           l.Status == ListingStatus.Sold)
                .Select(l => l.RollingStockId)
                .ToListAsync(cancellationToken);

            // Filter out items that are already listed
            rollingStockQuery = rollingStockQuery.Where(r => !listedItemIds.Contains(r.Id));
        }

        // Get rolling stock - limit results for performance
        if (query.PageSize.HasValue && query.PageSize.Value > 0)
        {
            // Take is applied without an OrderBy, so which items fill the cap is not fixed by this
            // query. A null, zero or negative PageSize returns every item.
            rollingStockQuery = rollingStockQuery.Take(query.PageSize.Value);
        }

        // The cap is applied before this call, so photos are fetched only for the capped set.
        var rollingStock = await rollingStockQuery.ToListAsync(cancellationToken);
        
        // Batch load all photos in a single query instead of individual queries per item
        var rollingStockIds = rollingStock.Select(r => r.Id).ToList();
        // One query loads the photos for all returned items, filtered by the "RollingStock" entity
        // type so photos of other entity types that share an id are not picked up. This includes
        // deleted photos, which the mapping below skips.
        var photos = await _context.Photos
            .Where(p => p.EntityType == "RollingStock" && rollingStockIds.Contains(p.EntityId))
            .ToListAsync(cancellationToken);
        
        // Group photos by entity for efficient lookup
        var photosByEntity = photos.GroupBy(p => p.EntityId)
            .ToDictionary(g => g.Key, g => g.ToList());
        
        // Map entities to DTOs using pre-loaded photo data
        return rollingStock.Select(r =>
        {
            // Items with no photos get an empty list, which gives a null PrimaryPhotoUrl and a
            // PhotoCount of 0.
            var rPhotos = photosByEntity.ContainsKey(r.Id) ? photosByEntity[r.Id] : new List<Photo>();
            return new RollingStockDto
            {
                Id = r.Id,
                Name = r.Name,
                ReportingMark = r.ReportingMark,
                RoadName = r.RoadName,
                RoadNumber = r.RoadNumber,
                RollingStockType = r.RollingStockType,
                Manufacturer = r.Manufacturer,
                ModelNumber = r.ModelNumber,
                Scale = r.Scale,
                Condition = r.Condition,
                PurchasePrice = r.PurchasePrice,
                PurchaseDate = r.PurchaseDate,
                CurrentValue = r.CurrentValue,
                Notes = r.Notes,
                CreatedAt = r.CreatedAt,
                UpdatedAt = r.UpdatedAt,
                PrimaryPhotoUrl = rPhotos
                    .Where(p => !p.DeletedAt.HasValue)
                    .OrderBy(p => p.DisplayOrder)
                    .Select(p => p.Url)
                    .FirstOrDefault(),
                PhotoCount = rPhotos.Count(p => !p.DeletedAt.HasValue)
            };
        }).ToList();
    }
}
