/*
 * Lists the current tenant's MOW inventory rows for one layout as read-only DTOs. The tenant id
 * comes from the tenant service, and without one the handler returns an empty success without
 * querying. Otherwise a single untracked query does the filtering, sorting and DTO projection in
 * the database.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Engineering;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Engineering;

/// <summary>
/// Lists MOW inventory rows on a layout for the tenant's Engineering screen.
/// <see cref="GetMowAssetInventoryQuery.AssetKind"/> and/or
/// <see cref="GetMowAssetInventoryQuery.BelowReorderOnly"/> narrow the result. Rows are ordered
/// by kind then location.
/// </summary>
public class GetMowAssetInventoryQueryHandler : IQueryHandler<GetMowAssetInventoryQuery, Result<IReadOnlyList<MowAssetInventoryDto>>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetMowAssetInventoryQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<IReadOnlyList<MowAssetInventoryDto>>> HandleAsync(GetMowAssetInventoryQuery query, CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();
        // A missing tenant (Guid.Empty) gives an empty successful list rather than an error.
        if (organizationId == Guid.Empty)
            return Result<IReadOnlyList<MowAssetInventoryDto>>.Success(Array.Empty<MowAssetInventoryDto>());

        // The query keeps only rows for this tenant and layout that are not soft-deleted, and a
        // null AssetKind leaves kinds unfiltered. A row counts as below reorder only if it has a
        // reorder level and its quantity is at or under it. For example, quantity 5 with level 5
        // matches, while a null level never does. IsBelowReorder repeats the same test, so the
        // flag always agrees with the BelowReorderOnly filter.
        var rows = await _context.MowAssetInventories
            .AsNoTracking()
            .Where(a =>
                a.OrganizationId == organizationId &&
                a.DeletedAt == null &&
                a.LayoutId == query.LayoutId &&
                (query.AssetKind == null || a.AssetKind == query.AssetKind) &&
                (!query.BelowReorderOnly ||
                    (a.ReorderLevel != null && a.QtyOnHand <= a.ReorderLevel)))
            .OrderBy(a => a.AssetKind)
            .ThenBy(a => a.LocationName)
            .Select(a => new MowAssetInventoryDto
            {
                Id = a.Id,
                PublicId = a.PublicId,
                LayoutId = a.LayoutId,
                AssetKind = a.AssetKind.ToString(),
                LocationName = a.LocationName,
                QtyOnHand = a.QtyOnHand,
                Unit = a.Unit,
                ReorderLevel = a.ReorderLevel,
                EdgeId = a.EdgeId,
                IsBelowReorder = a.ReorderLevel != null && a.QtyOnHand <= a.ReorderLevel,
            })
            .ToListAsync(cancellationToken);

        // When nothing matches, the result is still a success holding an empty list.
        return Result<IReadOnlyList<MowAssetInventoryDto>>.Success(rows);
    }
}
