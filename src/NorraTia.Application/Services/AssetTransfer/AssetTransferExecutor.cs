using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.RailCommand.Groups;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.ValueObjects.RailCommand;

namespace NorraTia.Application.Services.AssetTransfer;

public sealed class AssetTransferExecutor : IAssetTransferExecutor
{
    private readonly IApplicationDbContext _db;
    private readonly IMovementEventWriter _movementEventWriter;

    public AssetTransferExecutor(
        IApplicationDbContext db,
        IMovementEventWriter movementEventWriter)
    {
        _db = db;
        _movementEventWriter = movementEventWriter;
    }

    public async Task<AssetTransferResult> ExecuteAsync(
        ResolvedMovementIntent intent,
        Guid organizationId,
        Guid blockId,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(intent);

        var now = DateTime.UtcNow;

        // Resolve layout id from either source/destination group.
        var layoutId = await ResolveLayoutIdAsync(intent.FromGroupId, intent.ToGroupId, cancellationToken);

        // Pre-fetch source membership rows so we can preserve their FacingDirection
        // onto the destination.
        List<PlannedMove> plannedMoves = [];

        if (intent.AssetIds.Count > 0)
        {
            // ToDictionary throws if an asset has more than one non-deleted membership row, so
            // each asset must sit in exactly one live group.
            var existingMembers = (await _db.Set<GroupMember>()
                .Where(m => intent.AssetIds.Contains(m.AssetId) && m.DeletedAt == null)
                .ToListAsync(cancellationToken))
                .ToDictionary(m => m.AssetId);

            foreach (var assetId in intent.AssetIds)
            {
                // Every requested asset must already belong to a group; one missing asset fails
                // the whole batch before anything is staged.
                if (!existingMembers.TryGetValue(assetId, out var member))
                {
                    throw new InvalidOperationException(
                        $"Asset {assetId} is not a member of any group; cannot transfer.");
                }

                // For LiftToDestination the asset's CURRENT group is the source.
                var (fromGroup, toGroup) = ResolveDirectionForAsset(intent, member.GroupId);

                // For LiftToDestination the resolved source is the current group, so this check
                // can only fail for the other intents.
                if (member.GroupId != fromGroup)
                {
                    throw new InvalidOperationException(
                        $"Asset {assetId} is in group {member.GroupId}, expected {fromGroup}.");
                }

                plannedMoves.Add(new PlannedMove(member, fromGroup, toGroup));
            }
        }

        // Build the transfer reason from the intent.
        var reason = MapReason(intent.Intent);

        // Assign destination positions sequentially per destination group.
        // DestinationPositions tracks the running position assigned to each
        // group during this transfer batch.
        Dictionary<Guid, int> destinationPositions = [];

        // Positions are assigned in the order of intent.AssetIds, so cars keep that relative order
        // in each destination group.
        foreach (var move in plannedMoves)
        {
            // Soft-delete the source membership row.
            move.SourceMember.Remove(intent.Source.ToString());

            var nextPosition = await NextPositionAsync(move.ToGroup, destinationPositions, cancellationToken);
            // This must be written back after each call: the next car for the same group then gets
            // reserved + 1 instead of the unchanged database maximum.
            destinationPositions[move.ToGroup] = nextPosition;

            var newMember = GroupMember.Create(
                organizationId,
                move.ToGroup,
                move.SourceMember.AssetId,
                nextPosition,
                facingForward: move.SourceMember.FacingDirection == 0);

            _db.Set<GroupMember>().Add(newMember);

            move.DestinationPosition = nextPosition;
        }

        // Stage the movement event payload and transfer rows.
        var payload = MovementEventPayload.Create(
            intent.FromGroupId,
            blockId,
            intent.Intent,
            now,
            initiatedBy: MapInitiator(intent.Source));

        // Resolve the waybill already bound to each asset so we can stamp its
        // id onto the transfer row.
        var waybillByAsset = await ResolveWaybillsForTransfersAsync(
            intent,
            organizationId,
            plannedMoves,
            cancellationToken);

        // The transfer rows are built inside the callback because they need the event id the
        // writer creates.
        var movementEvent = await _movementEventWriter.WriteAsync(
            organizationId,
            layoutId,
            payload,
            eventId =>
            {
                // Select is lazy, so waybillByAsset and each DestinationPosition must be final
                // before the writer enumerates this sequence.
                return plannedMoves.Select(move =>
                {
                    var transfer = NorraTia.Domain.Entities.RailCommand.AssetTransfer.Create(
                        organizationId,
                        eventId,
                        move.SourceMember.AssetId,
                        fromGroupId: move.FromGroup,
                        toGroupId: move.ToGroup,
                        positionInDestination: move.DestinationPosition,
                        reason: reason);

                    if (waybillByAsset.TryGetValue(move.SourceMember.AssetId, out var waybillId))
                    {
                        transfer.AttachWaybill(waybillId);
                    }

                    return transfer;
                });
            },
            ct: cancellationToken);

        // Close any waybills whose assigned rolling stock just had its CURRENT
        // group move.
        await CloseWaybillsAsync(waybillByAsset.Values.Distinct().ToList(), cancellationToken);

        // The rows are read back by event id, so the result holds what the writer stored and not
        // the objects built above.
        var transfers = await _db.Set<NorraTia.Domain.Entities.RailCommand.AssetTransfer>()
            .Where(t => t.MovementEventId == movementEvent.Id)
            .ToListAsync(cancellationToken);

        return new AssetTransferResult(movementEvent.Id, transfers);
    }

    /// <summary>
    /// For intents with an explicit source and destination group the mapping is
    /// trivial. For LiftToDestination the source and destination are swapped when
    /// the asset is not currently in the intent's from-group.
    /// </summary>
    private static (Guid FromGroup, Guid ToGroup) ResolveDirectionForAsset(
        ResolvedMovementIntent intent,
        Guid currentGroup)
    {
        // Only LiftToDestination may reverse the direction. Every other intent uses the intent's
        // groups as they are.
        if (intent.Intent != MovementIntent.LiftToDestination)
        {
            return (intent.FromGroupId, intent.ToGroupId);
        }

        // If the asset is not where the intent's from-group says, swap so the
        // domain invariants line up.
        return currentGroup == intent.FromGroupId
            ? (intent.FromGroupId, intent.ToGroupId)
            : (intent.ToGroupId, intent.FromGroupId);
    }

    private static AssetTransferReason MapReason(MovementIntent intent) => intent switch
    {
        MovementIntent.FirstPlacement => AssetTransferReason.FirstOnYard,
        MovementIntent.SetDown        => AssetTransferReason.Placement,
        MovementIntent.LiftToDestination => AssetTransferReason.Lifted,
        MovementIntent.BlockShuffle => AssetTransferReason.BlockShuffle,
        MovementIntent.LoadParent => AssetTransferReason.Loaded,
        _ => AssetTransferReason.Other,
    };

    private static MovementInitiator MapInitiator(IntentResolutionSource source) => source switch
    {
        IntentResolutionSource.Manual      => MovementInitiator.Manual,
        IntentResolutionSource.Derived     => MovementInitiator.Derived,
        IntentResolutionSource.BlockShuffle => MovementInitiator.BlockShuffle,
        _                                  => MovementInitiator.Unknown,
    };

    /// <summary>
    /// Returns the next free position in a group. Positions already handed out in this batch take
    /// precedence over the database. Example: if the stored maximum is 7, the first car gets 8 and
    /// the next car gets 9. An empty group gives 1.
    /// </summary>
    private async Task<int> NextPositionAsync(
        Guid groupId,
        IReadOnlyDictionary<Guid, int> reserved,
        CancellationToken ct)
    {
        if (reserved.TryGetValue(groupId, out var reservedMax))
        {
            return reservedMax + 1;
        }

        // Casting to int? makes MaxAsync return null for a group with no live members instead of
        // throwing.
        var maxPosition = await _db.Set<GroupMember>()
            .Where(m => m.GroupId == groupId && m.DeletedAt == null)
            .Select(m => (int?)m.Position)
            .MaxAsync(ct);

        return (maxPosition ?? 0) + 1;
    }

    /// <summary>
    /// Resolves the layout that contains the from-group or to-group. Returns
    /// <see cref="Guid.Empty"/> if neither group has a layout.
    /// </summary>
    private async Task<Guid> ResolveLayoutIdAsync(Guid fromGroupId, Guid toGroupId, CancellationToken ct)
    {
        // Groups without a layout are excluded. If both groups have a layout, either one may be
        // returned.
        var layoutId = await _db.Set<Group>()
            .Where(g => (g.Id == fromGroupId || g.Id == toGroupId) && g.LayoutId != null)
            .Select(g => g.LayoutId)
            .FirstOrDefaultAsync(ct);

        return layoutId ?? Guid.Empty;
    }

    /// <summary>
    /// Builds a map of rolling-stock asset id → Waybill id, covering both the
    /// fast path (intent.WaybillId set, single asset move) and the general
    /// path (lookup by asset_id + organization). Returns an empty dictionary
    /// when there are no moves.
    /// </summary>
    private async Task<Dictionary<Guid, Guid>> ResolveWaybillsForTransfersAsync(
        ResolvedMovementIntent intent,
        Guid organizationId,
        IReadOnlyList<PlannedMove> moves,
        CancellationToken ct)
    {
        Dictionary<Guid, Guid> result = [];

        if (moves.Count == 0)
        {
            return result;
        }

        // Fast path: the caller passed an explicit waybill id for a single
        // asset move. No DB round-trip.
        if (intent.WaybillId is { } explicitWaybillId && moves.Count == 1)
        {
            result[moves[0].SourceMember.AssetId] = explicitWaybillId;
            return result;
        }

        // General path: for each asset being moved, look up any active waybill
        // currently assigned to it (Approved or InTransit status). We pick the
        // most recent one — older waybills for the same asset are stale.
        var assetIds = moves.Select(m => m.SourceMember.AssetId).ToList();

        // Only Assigned and InTransit waybills count, and they must belong to the same
        // organization and have assigned rolling stock.
        var candidates = await _db.Set<Waybill>()
            .Where(w => w.OrganizationId == organizationId
                     && w.AssignedRollingStockId.HasValue
                     && assetIds.Contains(w.AssignedRollingStockId.Value)
                     && (w.Status == WaybillStatus.Assigned || w.Status == WaybillStatus.InTransit))
            .OrderByDescending(w => w.CreatedAt)
            .Select(w => new { w.Id, AssetId = w.AssignedRollingStockId!.Value })
            .ToListAsync(ct);

        foreach (var candidate in candidates)
        {
            // First match per asset wins because of the OrderByDescending above.
            result.TryAdd(candidate.AssetId, candidate.Id);
        }

        return result;
    }

    /// <summary>
    /// Transitions any progressed waybills linked to this transfer batch.
    /// An Assigned waybill is marked InTransit, and a waybill that was already
    /// InTransit is marked Delivered.
    /// </summary>
    private async Task CloseWaybillsAsync(IReadOnlyList<Guid> waybillIds, CancellationToken ct)
    {
        if (waybillIds.Count == 0)
        {
            return;
        }

        var waybills = await _db.Set<Waybill>()
            .Where(w => waybillIds.Contains(w.Id))
            .ToListAsync(ct);

        var hasAnyTransition = false;

        // A waybill found Assigned is marked InTransit by this transfer and Delivered by a later
        // one, so each transfer moves it one step.
        foreach (var waybill in waybills)
        {
            if (waybill.Status == WaybillStatus.Assigned)
            {
                waybill.MarkInTransit();
                hasAnyTransition = true;
            }
            else if (waybill.Status == WaybillStatus.InTransit)
            {
                waybill.MarkDelivered();
                hasAnyTransition = true;
            }
        }

        // With no transition there is nothing to persist, and the database round-trip is skipped.
        if (hasAnyTransition)
        {
            await _db.SaveChangesAsync(ct);
        }
    }

    /// <summary>
    /// Holds one car's move, from the validation pass to the writer callback. DestinationPosition
    /// stays 0 until the position loop assigns it.
    /// </summary>
    private sealed class PlannedMove
    {
        public PlannedMove(GroupMember sourceMember, Guid fromGroup, Guid toGroup)
        {
            SourceMember = sourceMember;
            FromGroup = fromGroup;
            ToGroup = toGroup;
        }

        public GroupMember SourceMember { get; }

        public Guid FromGroup { get; }

        public Guid ToGroup { get; }

        public int DestinationPosition { get; set; }
    }
}
