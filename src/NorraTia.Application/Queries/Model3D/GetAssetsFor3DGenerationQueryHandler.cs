/*
 * Lists the current organization's non-deleted rolling stock for 3D model generation, but only
 * when the organization has an active subscription whose plan tier is at least Professional.
 * Otherwise it returns an upgrade-required result with no assets. The handler resolves the tenant,
 * checks the subscription, loads the assets, then loads their photo positions in one grouped query
 * and joins the two in memory. Each asset is flagged by whether all six 360-degree positions are
 * present, and the list puts complete sets first, then sorts by name.
 */
using NorraTia.Application.Common;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Queries.Model3D;

/// <summary>
/// Query to get rolling stock assets with their photo completion status
/// </summary>
public record GetAssetsFor3DGenerationQuery() : IQuery<GetAssetsFor3DGenerationResult>;

/// <summary>
/// Handler for GetAssetsFor3DGenerationQuery
/// </summary>
public class GetAssetsFor3DGenerationQueryHandler : IQueryHandler<GetAssetsFor3DGenerationQuery, GetAssetsFor3DGenerationResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    
    // Minimum tier required for 3D model generation
    private const SubscriptionTier MinimumRequiredTier = SubscriptionTier.Professional;

    public GetAssetsFor3DGenerationQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<GetAssetsFor3DGenerationResult> HandleAsync(
        GetAssetsFor3DGenerationQuery query,
        CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();
        // A missing tenant id gets the same upgrade result as a missing subscription, so no asset
        // or photo query runs.
        if (organizationId == Guid.Empty)
        {
            return new GetAssetsFor3DGenerationResult
            {
                RequiresUpgrade = true,
                RequiredTier = MinimumRequiredTier.ToString()
            };
        }

        // Check subscription tier
        var subscription = await _context.OrganizationSubscriptions
            .AsNoTracking()
            .Include(s => s.Plan)
            .FirstOrDefaultAsync(s => 
                s.OrganizationId == organizationId && 
                s.Status == SubscriptionStatus.Active,
                cancellationToken);

        // The check uses the first active subscription found and compares tiers by their enum
        // order, so any plan tier ordered below Professional fails.
        if (subscription == null || subscription.Plan.Tier < MinimumRequiredTier)
        {
            return new GetAssetsFor3DGenerationResult
            {
                RequiresUpgrade = true,
                RequiredTier = MinimumRequiredTier.ToString()
            };
        }

        // Query rolling stock
        var rollingStockData = await _context.RollingStocks
            .AsNoTracking()
            .Where(rs => rs.OrganizationId == organizationId && rs.DeletedAt == null)
            .Select(rs => new
            {
                rs.Id,
                rs.Name,
                rs.ReportingMark,
                rs.RoadNumber,
                rs.Scale,
                rs.Model3DUrl,
                rs.Model3DStatus
            })
            .ToListAsync(cancellationToken);

        // Get photos for these assets
        var rollingStockIds = rollingStockData.Select(rs => rs.Id).ToList();
        
        // Photos are grouped by EntityId in the query, so each loaded asset with live photos
        // yields one row holding all its positions; the EntityType text must match exactly.
        var photos = await _context.Photos
            .AsNoTracking()
            .Where(p => rollingStockIds.Contains(p.EntityId) &&
                        p.EntityType == "RollingStock" &&
                        p.DeletedAt == null)
            .GroupBy(p => p.EntityId)
            .Select(g => new { EntityId = g.Key, Positions = g.Select(p => p.Position).ToList() })
            .ToListAsync(cancellationToken);

        // Keys are unique because the rows were already grouped by EntityId.
        var photoPositionLookup = photos.ToDictionary(p => p.EntityId, p => p.Positions);

        // Build result
        var assets = rollingStockData.Select(rs =>
        {
            // An asset with no photos falls back to an empty list, so every position flag comes
            // out false.
            var positions = photoPositionLookup.GetValueOrDefault(rs.Id, new List<PhotoPosition>());
            
            var hasFront = positions.Contains(PhotoPosition.A_360_Front);
            var hasBack = positions.Contains(PhotoPosition.B_360_Back);
            var hasLeft = positions.Contains(PhotoPosition.C_360_Left);
            var hasRight = positions.Contains(PhotoPosition.D_360_Right);
            var hasTop = positions.Contains(PhotoPosition.E_360_Top);
            var hasUnderside = positions.Contains(PhotoPosition.F_360_Underside);
            // Extra or repeated positions do not matter; for example, an asset with Front, Back,
            // Left, Right and Top but no Underside gets false.
            var hasAll6Photos = hasFront && hasBack && hasLeft && hasRight && hasTop && hasUnderside;
            // Both null and empty URLs count as no model, whatever Model3DStatus says.
            var hasModel3D = !string.IsNullOrEmpty(rs.Model3DUrl);

            return new AssetFor3DDto
            {
                Id = rs.Id,
                Name = rs.Name,
                ReportingMark = rs.ReportingMark,
                RoadNumber = rs.RoadNumber,
                Scale = rs.Scale,
                HasAll6Photos = hasAll6Photos,
                HasModel3D = hasModel3D,
                Model3DStatus = rs.Model3DStatus
            };
        }).OrderByDescending(a => a.HasAll6Photos).ThenBy(a => a.Name).ToList();

        // The list is empty when the organization has no live rolling stock.
        return new GetAssetsFor3DGenerationResult { Assets = assets };
    }
}
