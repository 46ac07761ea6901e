using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Consist;

/// <summary>
/// Resolves the consist group an asset currently belongs to, with each active member and the
/// schedules assigned to it, scoped to the current tenant.
/// </summary>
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
        // The tenant service wins unless it reports Guid.Empty, in which case the database
        // context's tenant is used.
        var tenantId = (_tenantService.GetCurrentTenantId() == Guid.Empty
                        ? _db.CurrentTenantId
                        : _tenantService.GetCurrentTenantId());

        // With no usable tenant, the caller gets an empty result with IsPart false rather than an
        // exception.
        if (tenantId is null || tenantId == Guid.Empty)
            return new AssetConsistMembershipDto(null, false, "", "", null, null, Array.Empty<AssetConsistMemberDto>());

        // An asset with several open memberships resolves to the most recently added one.
        var membership = await _db.AssetConsistMemberships
            .Where(m => m.AssetId == query.AssetId && m.OrganizationId == tenantId.Value && m.LeftAt == null)
            .OrderByDescending(m => m.AddedAt)
            .FirstOrDefaultAsync(cancellationToken);

        if (membership is null)
            return new AssetConsistMembershipDto(null, false, "", "", null, null, Array.Empty<AssetConsistMemberDto>());

        // The asset lookup is not filtered by tenant; only the membership query above is.
        var asset = await _db.Assets
            .Where(a => a.Id == query.AssetId)
            .Select(a => new
            {
                a.Name,
                CategoryName = a.Category != null ? a.Category.Name : null
            })
            .FirstOrDefaultAsync(cancellationToken);

        // LeaderAssetId comes back null when the requested asset is itself the leader, so it only
        // names another asset.
        var group = await _db.AssetConsistGroups
            .Where(g => g.Id == membership.AssetConsistGroupId)
            .Select(g => new
            {
                g.Name,
                LeaderAssetId = g.LeaderAssetId == query.AssetId ? (Guid?)null : g.LeaderAssetId
            })
            .FirstOrDefaultAsync(cancellationToken);

        // Leaders sort first, then the rest by position.
        var groupMembers = await _db.AssetConsistMemberships
            .Where(m => m.AssetConsistGroupId == membership.AssetConsistGroupId && m.LeftAt == null)
            .OrderByDescending(m => m.IsLeader)
            .ThenBy(m => m.Position)
            .ToListAsync(cancellationToken);

        var memberAssetIds = groupMembers.Select(m => m.AssetId).ToList();
        var memberAssetNames = await _db.Assets
            .Where(a => memberAssetIds.Contains(a.Id))
            .Select(a => new { a.Id, a.Name })
            .ToDictionaryAsync(a => a.Id, a => a.Name, cancellationToken);

        var unitGroups = await _db.UnitSummaryGroups
            .Where(m => m.ConsistGroupId == membership.AssetConsistGroupId)
            .Select(m => m.UnitGroupId)
            .ToListAsync(cancellationToken);

        // Schedules come back as disabled or soft-deleted too; the last flag is true only when a
        // schedule is both enabled and not deleted.
        var schedules = await _db.Schedules
            .Where(s => s.OrganizationId == tenantId.Value
                     && s.ConsistGroupId == membership.AssetConsistGroupId)
            .OrderBy(s => s.DueDate)
            .Select(s => new AssetConsistMemberScheduleDto(
                s.Id,
                s.Name,
                s.DueDate,
                s.IsEnabled,
                s.DeletedAt == null,
                s.IsEnabled && s.DeletedAt == null))
            .ToListAsync(cancellationToken);

        // Filtering happens in memory against the group's schedule list, so a member only sees
        // schedules belonging to this consist group.
        var members = groupMembers.Select(m =>
        {
            var memberSchedules = schedules
                .Where(s => m.AssignedScheduleIds.Contains(s.Id))
                .ToList();

            return new AssetConsistMemberDto(
                m.AssetId,
                memberAssetNames.TryGetValue(m.AssetId, out var name) ? name : "Unknown",
                m.IsLeader,
                m.Position,
                memberSchedules);
        }).ToList();

        // The null-forgiving operator assumes the group row exists for any open membership.
        return new AssetConsistMembershipDto(
            group!.Name,
            membership.IsLeader,
            asset?.Name ?? "Unknown",
            asset?.CategoryName ?? "",
            group.LeaderAssetId,
            unitGroups.Count,
            members);
    }
}
