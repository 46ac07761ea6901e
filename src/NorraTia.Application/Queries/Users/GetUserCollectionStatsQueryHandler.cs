using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Users;

/// <summary>
/// Query to retrieve accurate collection statistics for a specific user.
/// Filters strictly by the user's Home Primary Company to ensure asset isolation.
/// </summary>
public class GetUserCollectionStatsQuery : IQuery<GetUserCollectionStatsResult>
{
    public Guid UserId { get; set; }
}

/// <summary>
/// Handler for GetUserCollectionStatsQuery.
/// Implements enterprise-grade isolation by cross-referencing OrganizationMembership.IsHomeOrganization.
/// </summary>
public class GetUserCollectionStatsQueryHandler : IQueryHandler<GetUserCollectionStatsQuery, GetUserCollectionStatsResult>
{
    private readonly IApplicationDbContext _context;

    public GetUserCollectionStatsQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<GetUserCollectionStatsResult> HandleAsync(GetUserCollectionStatsQuery query, CancellationToken cancellationToken)
    {
        // 1. Resolve the user's absolute HOME organization
        var homeOrgId = await _context.OrganizationMemberships
            .Where(m => m.UserId == query.UserId && m.IsHomeOrganization)
            .Select(m => m.OrganizationId)
            .FirstOrDefaultAsync(cancellationToken);

        // FirstOrDefaultAsync yields Guid.Empty when the user has no home membership, so such
        // users get an all-default result without querying assets.
        if (homeOrgId == Guid.Empty)
        {
            return new GetUserCollectionStatsResult();
        }

        // 2. Query RollingStock isolated to the Home Organization
        var rollingStockCounts = await _context.RollingStocks
            .Where(r => r.OrganizationId == homeOrgId && r.DeletedAt == null)
            .GroupBy(r => r.Type)
            .Select(g => new { Type = g.Key, Count = g.Count() })
            .ToListAsync(cancellationToken);

        // Sums every type group, so TotalAssets also counts types not broken out below and can
        // exceed the three counts combined.
        var totalAssets = rollingStockCounts.Sum(r => r.Count);
        // A type with no assets has no group, so the null result falls back to 0.
        var locoCount = rollingStockCounts.FirstOrDefault(r => r.Type == RollingStockType.Locomotive)?.Count ?? 0;
        var freightCount = rollingStockCounts.FirstOrDefault(r => r.Type == RollingStockType.FreightCar)?.Count ?? 0;
        var passengerCount = rollingStockCounts.FirstOrDefault(r => r.Type == RollingStockType.PassengerCar)?.Count ?? 0;

        // 3. Query Photos isolated to the Home Organization
        var photos = await _context.Photos
            .Where(p => p.OrganizationId == homeOrgId && p.DeletedAt == null)
            .CountAsync(cancellationToken);

        return new GetUserCollectionStatsResult
        {
            IsSuccess = true,
            TotalAssets = totalAssets,
            Locomotives = locoCount,
            FreightCars = freightCount,
            PassengerCars = passengerCount,
            Photos = photos
        };
    }
}
