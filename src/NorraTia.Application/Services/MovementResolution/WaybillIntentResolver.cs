namespace NorraTia.Application.Services.MovementResolution;

using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Constants;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.ValueObjects.RailCommand;

/// <summary>
/// Resolves a movement intent from waybill data after a group header tag has been decoded.
/// <para>
/// Using <see cref="IntentResolutionContext.BlockId"/> and
/// <see cref="IntentResolutionContext.GroupId"/>, this resolver searches two categories of
/// loaded car data:
/// </para>
/// <list type="number">
///   <item>
///     <description>
///       <b>Wireless assignments</b> — Waybills in this organization with
///       <see cref="WaybillStatus.Open"/> or
///       <see cref="WaybillStatus.InTransit"/>
///       assigned to a car that is an active member of the context group.
///     </description>
///   </item>
///   <item>
///     <description>
///       <b>Physical side-by-side intent</b> — Open/in-transit waybills assigned to cars
///       currently on groups whose <see cref="Group.HeadBlockId"/> matches the decoded block ID.
///       These represent cars that must switch groups to enter the decoded loading block.
///     </description>
///   </item>
/// </list>
/// <para>
/// This resolver returns only the raw match: no waybill match and
/// no side-car matches yield <c>null</c>.
/// </para>
/// <para>
/// A match means the open/in-transit car is assigned to the loading block; it does not imply
/// an official block-arrival event.
/// </para>
/// </summary>
public sealed class WaybillIntentResolver : IMovementIntentResolver
{
    private readonly IApplicationDbContext _db;

    /// <summary>
    /// Initializes a new instance of <see cref="WaybillIntentResolver"/>.
    /// </summary>
    /// <param name="db">Application DB context used to query groups, waybills, and group members.</param>
    public WaybillIntentResolver(IApplicationDbContext db)
    {
        this._db = db;
    }

    /// <summary>
    /// Attempts to resolve a movement intent from wireless waybill and physical side-group data.
    /// Returns a <see cref="MovementIntent.ScanMountWithGroupChange"/> intent when both categories
    /// are present, a <see cref="MovementIntent.ScanMount"/> intent when only open/in-transit
    /// waybills of the context group's cars are found, and a
    /// <see cref="MovementIntent.SideScanGroupChange"/> intent when only cars on groups headed at
    /// the decoded block are found. Returns <c>null</c> if both categories are absent or no group
    /// is headed at the decoded block.
    /// </summary>
    /// <param name="context">Resolution context for the current scan session.</param>
    /// <param name="cancellationToken">Token to cancel the operation.</param>
    /// <returns>
    /// A <see cref="ResolvedMovementIntent"/> when one or both categories are present;
    /// <c>null</c> otherwise.
    /// </returns>
    public async Task<ResolvedMovementIntent?> TryResolveAsync(
        IntentResolutionContext context,
        CancellationToken cancellationToken)
    {
        // The context is dereferenced in every query, so it is checked before any database work.
        ArgumentNullException.ThrowIfNull(context);

        // ── Step 1a: Find groups headed at the decoded block ──────────────────
        // Must be in this org, not deleted, and of type 2 or 1.
        var sideGroups = await this._db.Set<Group>()
            .Where(g =>
                g.OrganizationId == context.OrganizationId
                && g.HeadBlockId == context.BlockId
                && g.DeletedAt == null
                && ((int)g.Type == 2 || (int)g.Type == 1))
            .OrderBy(g => g.Id)
            .Select(g => g.Id)
            .ToListAsync(cancellationToken);

        // ── Step 1b: Load active members (not deleted) from the current group ──
        var trainCarIds = await this._db.Set<GroupMember>()
            .Where(m => m.GroupId == context.GroupId && m.DeletedAt == null)
            .Select(m => m.AssetId)
            .ToListAsync(cancellationToken);

        // ── Step 2a: Match Open/InTransit waybills assigned to current-group cars ──
        var trainWaybillMatches = trainCarIds.Count == 0
            ? []
            : await this._db.Set<Waybill>()
                .Where(w =>
                    w.OrganizationId == context.OrganizationId
                    && w.AssignedRollingStockId.HasValue
                    && trainCarIds.Contains(w.AssignedRollingStockId!.Value)
                    && (w.Status == WaybillStatus.Open || w.Status == WaybillStatus.InTransit))
                .Select(w => new WaybillMatch(w.Id, w.AssignedRollingStockId!.Value))
                .ToListAsync(cancellationToken);

        // ── Step 2b: Load all members (not deleted) currently on groups headed at the block ──
        var sideMembers = sideGroups.Count == 0
            ? []
            : await this._db.Set<GroupMember>()
                .Where(m => sideGroups.Contains(m.GroupId) && m.DeletedAt == null)
                .Select(m => new SideMember(m.GroupId, m.AssetId))
                .ToListAsync(cancellationToken);
        var sideCarIds = sideMembers.Select(m => m.AssetId).ToList();

        // ── Step 3: Match Open/InTransit waybills assigned to side-group cars ──
        var sideMatches = sideCarIds.Count == 0
            ? []
            : await this._db.Set<Waybill>()
                .Where(w =>
                    w.OrganizationId == context.OrganizationId
                    && w.AssignedRollingStockId.HasValue
                    && sideCarIds.Contains(w.AssignedRollingStockId!.Value)
                    && (w.Status == WaybillStatus.Open || w.Status == WaybillStatus.InTransit))
                .Select(w => new WaybillMatch(w.Id, w.AssignedRollingStockId!.Value))
                .ToListAsync(cancellationToken);

        var hasTrainWaybills = trainWaybillMatches.Count > 0;
        var hasSideCars = sideMatches.Count > 0;

        // Both lists are empty whenever their key list was empty, because those queries are
        // skipped rather than run with an empty filter.
        if (!hasTrainWaybills && !hasSideCars)
        {
            return null;
        }

        // The side group is the first group, by ID, headed at the decoded block that holds a car
        // with a matched waybill; only that group's cars take part. Without such a car the first
        // group headed at the block is used.
        var side2Id = sideGroups
            .Where(g => sideMembers.Any(m => m.GroupId == g && sideMatches.Any(s => s.AssetId == m.AssetId)))
            .Select(g => (Guid?)g)
            .FirstOrDefault() ?? (sideGroups.Count > 0 ? sideGroups[0] : null);
        if (side2Id.HasValue)
        {
            sideMatches = sideMatches
                .Where(s => sideMembers.Any(m => m.GroupId == side2Id.Value && m.AssetId == s.AssetId))
                .ToList();
        }

        // Branch: Waybill promise AND car in a different group → mixed mount and group change.
        if (hasTrainWaybills && hasSideCars && side2Id.HasValue)
        {
            // A car found both in the context group and in a side group appears once; 3 context
            // cars plus 2 side cars sharing one ID gives 4 participants.
            var allCars = trainWaybillMatches
                .Select(c => c.AssetId)
                .Concat(sideMatches.Select(c => c.AssetId))
                .Distinct()
                .ToList();

            // In the mixed case no single waybill is chosen, because the matches span two groups.
            return new ResolvedMovementIntent(
                Intent: MovementIntent.ScanMountWithGroupChange,
                AssetIds: allCars,
                FromGroupId: context.GroupId,
                ToGroupId: side2Id.Value,
                WaybillId: null,
                Source: IntentResolutionSource.Waybill);
        }

        // Branch: Waybill promise only → wireless arrival at the scanner's group.
        if (hasTrainWaybills && side2Id.HasValue)
        {
            // A car can carry several open or in-transit waybills, so car IDs are made distinct;
            // with two waybills on one car the count is 2 but only one participant remains.
            var allCarIds = trainWaybillMatches.Select(c => c.AssetId).Distinct().ToList();
            // The target waybill is set only when exactly one waybill matched. With two or more,
            // even on the same car, it stays null.
            return new ResolvedMovementIntent(
                Intent: MovementIntent.ScanMount,
                AssetIds: allCarIds,
                FromGroupId: context.GroupId,
                ToGroupId: side2Id.Value,
                WaybillId: trainWaybillMatches.Count == 1
                    ? trainWaybillMatches[0].WaybillId
                    : null,
                Source: IntentResolutionSource.Waybill);
        }

        // Branch: Car in a different Group × Session × Loading Group → Group Change.
        if (hasSideCars && side2Id.HasValue)
        {
            var allCarIds = sideMatches.Select(c => c.AssetId).Distinct().ToList();
            // The direction is reversed from the mount branches: the side group is the source and
            // the scanned group is the target.
            return new ResolvedMovementIntent(
                Intent: MovementIntent.SideScanGroupChange,
                AssetIds: allCarIds,
                FromGroupId: side2Id.Value,
                ToGroupId: context.GroupId,
                WaybillId: sideMatches.Count == 1
                    ? sideMatches[0].WaybillId
                    : null,
                Source: IntentResolutionSource.Waybill);
        }

        // This is reached when waybills matched but no group is headed at the block. Context-group
        // matches alone never produce an intent without a side group.
        return null;
    }

    /// <summary>
    /// Pairs a waybill with the car it is assigned to. Several entries may share the same asset ID.
    /// </summary>
    private readonly record struct WaybillMatch(Guid WaybillId, Guid AssetId);

    /// <summary>
    /// Pairs a car with the side group it is currently on.
    /// </summary>
    private readonly record struct SideMember(Guid GroupId, Guid AssetId);
}
