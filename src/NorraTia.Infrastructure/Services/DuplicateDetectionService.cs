/*
 * Groups rolling stock items in the current tenant that share type, scale, reporting mark and road
 * number, keeping group membership through EF Core. EvaluateAsync loads one item, queries its
 * matching peers ordered by creation time, then reuses a group already held by a match or creates
 * a new one whose parent is the oldest item. It marks every member and commits with a single
 * SaveChangesAsync. GetGroupAsync reads a group with its members, and ConfirmAsync and
 * DismissAsync pass a reviewer decision to the group and save it. A tenant must be set before
 * EvaluateAsync runs, or it throws.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Detects duplicate rolling stock items by type + scale + reporting mark + road number.
/// Matches join an existing duplicate group when one exists; otherwise they form a new group
/// whose parent is the oldest item.
/// </summary>
public class DuplicateDetectionService : IDuplicateDetectionService
{
    private readonly TenantDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<DuplicateDetectionService> _logger;

    public DuplicateDetectionService(
        TenantDbContext context,
        ITenantService tenantService,
        ICurrentUserService currentUserService,
        ILogger<DuplicateDetectionService> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    /// <summary>
    /// Throws InvalidOperationException when no tenant is set or the item id is unknown. Otherwise
    /// it returns a result with no GroupId and Low confidence when nothing can be grouped, or High
    /// confidence with the full member list once grouping is done.
    /// </summary>
    public async Task<DuplicateGroupDetectionResult> EvaluateAsync(Guid rollingStockId, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.CurrentTenantId
            ?? throw new InvalidOperationException("No tenant context set before duplicate evaluation.");

        var item = await _context.RollingStocks.FirstOrDefaultAsync(r => r.Id == rollingStockId, cancellationToken)
            ?? throw new InvalidOperationException("RollingStock item not found");

        // No reliable matching fields — nothing to group on
        if (string.IsNullOrWhiteSpace(item.ReportingMark) && string.IsNullOrWhiteSpace(item.RoadNumber))
        {
            // Only items with both fields blank stop here. An item with just one of them filled
            // still goes on to matching.
            return new DuplicateGroupDetectionResult
            {
                ParentItemId = item.Id,
                Method = DuplicateDetectionMethod.Exact,
                Confidence = DuplicateConfidenceLevel.Low,
                CreatedNewGroup = false
            };
        }

        // Find existing items that match on the shared fields, excluding this one
        var matches = await _context.RollingStocks
            .Where(r =>
                r.Id != item.Id &&
                r.OrganizationId == tenantId &&
                r.Type == item.Type &&
                r.Scale == item.Scale &&
                r.ReportingMark == item.ReportingMark &&
                (r.RoadNumber == item.RoadNumber || (r.RoadNumber == null && item.RoadNumber == null)))
            .OrderBy(r => r.CreatedAt)
            .Select(r => new { r.Id, r.CreatedAt, r.DuplicateGroupId })
            .ToListAsync(cancellationToken);

        // No peers means no group is made or joined, so nothing is saved and the result has the
        // same shape as the blank-fields case.
        if (matches.Count == 0)
        {
            return new DuplicateGroupDetectionResult
            {
                ParentItemId = item.Id,
                Method = DuplicateDetectionMethod.Exact,
                Confidence = DuplicateConfidenceLevel.Low,
                CreatedNewGroup = false
            };
        }

        // If any match is already in a group, join that group; otherwise create a new one
        var existingGroupId = matches.FirstOrDefault(m => m.DuplicateGroupId.HasValue)?.DuplicateGroupId;
        // Because matches are sorted by CreatedAt, existingGroupId comes from the earliest-created
        // match that has a group. Matches that sit in other groups are moved into this one by the
        // loop below.
        DuplicateGroup? group = null;
        var createdNew = false;

        if (existingGroupId.HasValue)
        {
            group = await _context.Set<DuplicateGroup>()
                .FirstOrDefaultAsync(g => g.Id == existingGroupId.Value, cancellationToken);
        }

        // Reached when no match has a group, or when the referenced group row was not found. In
        // both cases a new group is created.
        if (group == null)
        {
            // The evaluated item is included here so that it can become the parent. With matches
            // created at t=5 and t=9 and the item at t=3, the item is picked as the parent.
            var oldestMatchId = matches
                .Select(m => (m.Id, m.CreatedAt))
                .Append((item.Id, item.CreatedAt))
                .OrderBy(x => x.CreatedAt)
                .ToList()
                .First().Id;

            var now = DateTime.UtcNow;
            // An empty current user id is stored as a null creator.
            group = DuplicateGroup.Create(
                organizationId: tenantId,
                parentItemId: oldestMatchId,
                method: DuplicateDetectionMethod.Exact,
                confidence: DuplicateConfidenceLevel.High,
                createdAtUtc: now,
                createdBy: _currentUserService.UserId == Guid.Empty ? null : _currentUserService.UserId);

            _context.Set<DuplicateGroup>().Add(group);
            createdNew = true;
        }

        // The query above already excludes item.Id, so Distinct only guards the list. For two
        // matches the list holds three ids.
        var allMemberIds = matches.Select(m => m.Id).Append(item.Id).Distinct().ToList();

        var members = await _context.RollingStocks
            .Where(r => allMemberIds.Contains(r.Id))
            .ToListAsync(cancellationToken);

        // The parent is taken from the group, so joining an existing group keeps its parent. The
        // evaluated item is flagged as parent only if it is that parent.
        var parentId = group.ParentItemId;
        foreach (var member in members)
        {
            member.AssignToDuplicateGroup(group.Id, member.Id == parentId);
        }

        // This one save commits the new group, if any, together with every member's assignment.
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Duplicate evaluation complete for {ItemId}: group {GroupId} (created={Created}) members={Count}",
            rollingStockId, group.Id, createdNew, allMemberIds.Count);

        return new DuplicateGroupDetectionResult
        {
            GroupId = group.Id,
            ParentItemId = parentId,
            MemberItemIds = allMemberIds,
            Method = DuplicateDetectionMethod.Exact,
            Confidence = DuplicateConfidenceLevel.High,
            CreatedNewGroup = createdNew
        };
    }

    /// <summary>
    /// Returns null for an unknown id. Members are loaded eagerly, so callers can read them without
    /// further queries.
    /// </summary>
    public async Task<DuplicateGroup?> GetGroupAsync(Guid groupId, CancellationToken cancellationToken = default)
    {
        return await _context.Set<DuplicateGroup>()
            .Include(g => g.Members)
            .FirstOrDefaultAsync(g => g.Id == groupId, cancellationToken);
    }

    /// <summary>
    /// Throws when the group is missing. Any state rules for confirming are enforced inside
    /// DuplicateGroup.Confirm, before the save.
    /// </summary>
    public async Task ConfirmAsync(Guid groupId, Guid userId, string? notes = null, CancellationToken cancellationToken = default)
    {
        var group = await _context.Set<DuplicateGroup>().FirstOrDefaultAsync(g => g.Id == groupId, cancellationToken)
            ?? throw new InvalidOperationException("DuplicateGroup not found");

        group.Confirm(userId, DateTime.UtcNow, notes);
        await _context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// This mirrors ConfirmAsync, but records a dismissal through DuplicateGroup.Dismiss.
    /// </summary>
    public async Task DismissAsync(Guid groupId, Guid userId, string? notes = null, CancellationToken cancellationToken = default)
    {
        var group = await _context.Set<DuplicateGroup>().FirstOrDefaultAsync(g => g.Id == groupId, cancellationToken)
            ?? throw new InvalidOperationException("DuplicateGroup not found");

        group.Dismiss(userId, DateTime.UtcNow, notes);
        await _context.SaveChangesAsync(cancellationToken);
    }
}
