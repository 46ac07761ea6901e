/*
 * Builds a milestone summary of the current user's organization's rolling-stock collection: item
 * count, rolling-stock photo count, a manufacturer ranking, the three newest photos and the summed
 * current value. Each figure is its own database query filtered by the organization id read once
 * from the current user service. The handler then combines them into one result, copying the
 * milestone number from the query unchanged.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RollingStock;

public class GetCollectionMilestoneQueryHandler : IQueryHandler<GetCollectionMilestoneQuery, CollectionMilestoneResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;

    public GetCollectionMilestoneQueryHandler(IApplicationDbContext context, ICurrentUserService currentUser)
    {
        _context = context;
        _currentUser = currentUser;
    }

    /// <summary>
    /// The five queries are awaited one after another on the same context, because an EF Core
    /// context does not allow concurrent operations.
    /// </summary>
    public async Task<CollectionMilestoneResult> HandleAsync(GetCollectionMilestoneQuery query, CancellationToken cancellationToken = default)
    {
        // 1. Total Assets
        var organizationId = _currentUser.OrganizationId;
        // This counts every item in the organization, including items with no manufacturer or
        // value.
        var totalItems = await _context.RollingStocks
            .Where(r => r.OrganizationId == organizationId)
            .CountAsync(cancellationToken);

        // 2. Total Photos of rolling stock
        var totalPhotos = await _context.Photos
            .Where(p => p.EntityType == "RollingStock" && p.OrganizationId == organizationId)
            .CountAsync(cancellationToken);

        // 3. Top Manufacturer
        var topManufacturer = await _context.RollingStocks
            .Where(r => r.OrganizationId == organizationId && r.Manufacturer != null && r.Manufacturer != "")
            .GroupBy(r => r.Manufacturer)
            .Select(g => new { Manufacturer = g.Key, Count = g.Count() })
            .OrderByDescending(g => g.Count)
            .ToListAsync(cancellationToken);

        // 4. Recent Photos
        var recentPhotos = await _context.Photos
            .Where(p => p.EntityType == "RollingStock" && p.OrganizationId == organizationId)
            .OrderByDescending(p => p.CreatedAt)
            .Take(3)
            .Select(p => new MilestonePhotoDto
            {
                PhotoId = p.Id
            })
            .ToListAsync(cancellationToken);

        // 5. Total Estimated Value (sum of CurrentValue)
        var totalValue = await _context.RollingStocks
            .Where(r => r.OrganizationId == organizationId && r.CurrentValue.HasValue)
            .SumAsync(r => r.CurrentValue!.Value, cancellationToken);

        // TotalManufacturers counts the manufacturer groups, skipping null or empty names.
        // TopManufacturer is the first group by count, with ties not ordered further, and is null
        // when there are none. For example, three "A" and one "B" give 2 and "A". Only a null
        // DisplayName falls back to "Collector".
        return new CollectionMilestoneResult
        {
            TotalItems = totalItems,
            MilestoneReached = query.MilestoneCount,
            TotalPhotos = totalPhotos,
            TotalManufacturers = topManufacturer.Count,
            TopManufacturer = topManufacturer.FirstOrDefault()?.Manufacturer,
            TotalEstimatedValue = totalValue,
            TopPhotos = recentPhotos,
            UserDisplayName = _currentUser.DisplayName ?? "Collector"
        };
    }
}
