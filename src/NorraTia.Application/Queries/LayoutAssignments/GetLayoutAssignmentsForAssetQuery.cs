/*
 * Lists where one rolling-stock asset is placed across the current organization's layouts. The
 * query object fixes the asset id at construction, and the handler takes the tenant from
 * ITenantService. It keeps assignments for that asset and tenant whose DeletedAt is null, orders
 * them by layout name and projects them into AssetDetailLayoutAssignmentDto, named AssignmentScope
 * by the alias. A missing tenant and a failed query both yield an empty list, so callers cannot
 * tell them apart from an asset with no assignments.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.AssetManagement;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.LayoutAssignments;

using AssignmentScope = NorraTia.Application.DTOs.AssetManagement.AssetDetailLayoutAssignmentDto;

public sealed class GetLayoutAssignmentsForAssetQuery : IQuery<IReadOnlyList<AssignmentScope>>
{
    public GetLayoutAssignmentsForAssetQuery(Guid assetId)
    {
        AssetId = assetId;
    }

    public Guid AssetId { get; }
}

public sealed class GetLayoutAssignmentsForAssetQueryHandler
    : IQueryHandler<GetLayoutAssignmentsForAssetQuery, IReadOnlyList<AssignmentScope>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<GetLayoutAssignmentsForAssetQueryHandler> _logger;

    public GetLayoutAssignmentsForAssetQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<GetLayoutAssignmentsForAssetQueryHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<IReadOnlyList<AssignmentScope>> HandleAsync(
        GetLayoutAssignmentsForAssetQuery query,
        CancellationToken cancellationToken = default)
    {
        var currentTenantId = _tenantService.CurrentTenantId;
        if (currentTenantId == null)
        {
            return Array.Empty<AssignmentScope>();
        }

        try
        {
            // The asset id is matched against RollingStockId. Layout and RollingStock are reached
            // only inside Where, OrderBy and Select, so the database query joins them without an
            // Include and returns only the projected columns.
            return await _context.LayoutEquipmentAssignments
                .Where(a =>
                    a.RollingStockId == query.AssetId &&
                    a.OrganizationId == currentTenantId.Value &&
                    a.DeletedAt == null)
                .OrderBy(a => a.Layout.Name)
                .Select(a => new AssignmentScope
                {
                    AssignmentId = a.Id,
                    RollingStockId = a.RollingStockId,
                    LayoutId = a.LayoutId,
                    LayoutName = a.Layout.Name,
                    Status = a.Status,
                    CurrentBlockId = a.CurrentBlockId,
                    SpottedTrackName = a.SpottedTrackName,
                    AssignedAt = a.AssignedAt,
                    LastMovedAt = a.LastMovedAt,
                    DccAddress = a.RollingStock.DccAddress
                })
                .ToListAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            // The asset id goes into the log so the failing lookup can be traced, since the caller
            // sees only an empty list.
            _logger.LogError(ex, "Error listing layout assignments for asset {AssetId}", query.AssetId);
            return Array.Empty<AssignmentScope>();
        }
    }
}
