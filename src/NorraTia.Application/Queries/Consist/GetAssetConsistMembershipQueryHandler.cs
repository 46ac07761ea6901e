/*
 * Describes the consist that one piece of rolling stock belongs to: the consist's name, whether
 * this asset leads, the asset's own name and category, the lead locomotive's id unless that is
 * this asset, and every non-deleted member with its inspection schedules. The tenant comes from
 * the tenant service, falling back to the database context's tenant. A chain of queries keyed by
 * the newest membership row loads the asset, the consist, the members, their names and then their
 * schedules, and these are joined in memory. With no tenant or no membership, an empty DTO with
 * false, blank strings and no members is returned.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Consist;

public sealed class GetAssetConsistMembershipQueryHandler
    : IQueryHandler<GetAssetConsistMembershipQuery, AssetConsistMembershipDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ITenantService _tenantService;
    private readonly ILogger<GetAssetConsistMembershipQueryHandler> _logger;

    public GetAssetConsistMembershipQueryHandler(
        IApplicationDbContext db,
        ITenantService tenantService,
        ILogger<GetAssetConsistMembershipQueryHandler> logger)
    {
        _db = db;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<AssetConsistMembershipDto> HandleAsync(
        GetAssetConsistMembershipQuery query,
        CancellationToken cancellationToken = default)
    {
        // An empty Guid from the service counts as no tenant there, so the context's nullable
        // CurrentTenantId is used instead.
        var tenantId = (_tenantService.GetCurrentTenantId() == Guid.Empty
                        ? _db.CurrentTenantId
                        : _tenantService.GetCurrentTenantId());

        // Both null and Guid.Empty count as no tenant, so the method returns before any query is
        // filtered by organization.
        if (tenantId is null || tenantId == Guid.Empty)
            return new AssetConsistMembershipDto(null, false, "", "", null, null, Array.Empty<AssetConsistMemberDto>());

        // If the asset has several non-deleted membership rows, only the most recently created one
        // decides the consist.
        var membership = await _db.LocomotiveConsistMembers
            .Where(m => m.RollingStockId == query.AssetId && m.OrganizationId == tenantId.Value && m.DeletedAt == null)
            .OrderByDescending(m => m.CreatedAt)
            .FirstOrDefaultAsync(cancellationToken);

        if (membership is null)
            return new AssetConsistMembershipDto(null, false, "", "", null, null, Array.Empty<AssetConsistMemberDto>());

        var asset = await _db.RollingStocks
            .Where(a => a.Id == query.AssetId)
            .Select(a => new
            {
                a.Name,
                CategoryName = a.Category != null ? a.Category.Name : null
            })
            .FirstOrDefaultAsync(cancellationToken);

        // LeaderAssetId is nulled when this asset is the lead locomotive itself, so it only ever
        // points at another asset: with X as lead, a query for X gives null and a query for Y
        // gives X.
        var group = await _db.LocomotiveConsists
            .Where(g => g.Id == membership.ConsistId)
            .Select(g => new
            {
                g.Name,
                LeaderAssetId = g.LeadLocomotiveId == query.AssetId ? null : g.LeadLocomotiveId
            })
            .FirstOrDefaultAsync(cancellationToken);

        // Leaders (position 1, as LocomotiveConsistMember.IsLeadLocomotive) sort first, then the rest by position.
        var groupMembers = await _db.LocomotiveConsistMembers
            .Where(m => m.ConsistId == membership.ConsistId && m.DeletedAt == null)
            .OrderByDescending(m => m.Position == 1)
            .ThenBy(m => m.Position)
            .ToListAsync(cancellationToken);

        // Names for all member ids are fetched in one query and then looked up by id, and an id
        // with no row falls back to "Unknown".
        var memberAssetIds = groupMembers.Select(m => m.RollingStockId).ToList();
        var memberAssetNames = await _db.RollingStocks
            .Where(a => memberAssetIds.Contains(a.Id))
            .Select(a => new { a.Id, a.Name })
            .ToDictionaryAsync(a => a.Id, a => a.Name, cancellationToken);

        // The members' inspection schedules; disabled ones come back too, and the last flag is true
        // only when a schedule is both enabled and not deleted.
        var schedules = await _db.InspectionSchedules
            .Where(s => s.OrganizationId == tenantId.Value
                     && memberAssetIds.Contains(s.EquipmentId))
            .OrderBy(s => s.NextDueDate)
            .Select(s => new
            {
                s.EquipmentId,
                Schedule = new AssetConsistMemberScheduleDto(
                    s.Id,
                    s.InspectionName,
                    s.NextDueDate,
                    s.IsActive,
                    s.DeletedAt == null,
                    s.IsActive && s.DeletedAt == null)
            })
            .ToListAsync(cancellationToken);

        // Filtering happens in memory against the group's schedule list, so a member only sees
        // the schedules of its own rolling stock.
        var members = groupMembers.Select(m =>
        {
            // The schedules were ordered by NextDueDate, so each member's list keeps the earliest
            // due date first.
            var memberSchedules = schedules
                .Where(s => s.EquipmentId == m.RollingStockId)
                .Select(s => s.Schedule)
                .ToList();

            // The lead flag comes from each membership row, not from the consist's
            // LeadLocomotiveId.
            return new AssetConsistMemberDto(
                m.RollingStockId,
                memberAssetNames.TryGetValue(m.RollingStockId, out var name) ? name : "Unknown",
                m.IsLeadLocomotive,
                m.Position,
                memberSchedules);
        }).ToList();

        // The null-forgiving operator assumes the group row exists for any open membership. No
        // unit summary groups are kept for a locomotive consist, so that count stays null.
        return new AssetConsistMembershipDto(
            group!.Name,
            membership.IsLeadLocomotive,
            asset?.Name ?? "Unknown",
            asset?.CategoryName ?? "",
            group.LeaderAssetId,
            null,
            members);
    }
}
