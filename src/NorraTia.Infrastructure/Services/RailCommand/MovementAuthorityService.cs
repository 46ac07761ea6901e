using System.Text.Json;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Services.RailCommand;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.RailCommand.Movement;
using NorraTia.Domain.RailCommand.State;

namespace NorraTia.Infrastructure.Services.RailCommand;

/// <summary>
/// Movement authorities as ops-log facts: each step is checked against the
/// <see cref="MovementAuthority"/> aggregate, appended to the event store and applied to the live
/// <see cref="LayoutState"/>, so a replay of the session rebuilds the same authorities. A step the
/// aggregate refuses throws and records nothing.
/// A block can't be granted or allocated while another authority holds it, an active route not
/// reserved for this authority locks it, or another train occupies it.
/// </summary>
public sealed class MovementAuthorityService : IMovementAuthorityService
{
    private readonly IEventStore _eventStore;
    private readonly ILogger<MovementAuthorityService> _logger;

    public MovementAuthorityService(IEventStore eventStore, ILogger<MovementAuthorityService> logger)
    {
        _eventStore = eventStore;
        _logger = logger;
    }

    public Task<MovementAuthority> RequestAuthorityAsync(MovementAuthorityRequest request, LayoutState state, CancellationToken cancellationToken = default) =>
        RecordAsync(state, OperationsEventType.MovementAuthorityRequested, new MovementAuthorityEventPayload
        {
            AuthorityId = request.AuthorityId,
            TrainId = request.TrainId,
            BlockOrder = request.BlockOrder.ToList(),
            DetectionMode = request.DetectionMode,
            AutomationLevel = request.AutomationLevel
        }, cancellationToken);

    /// <summary>
    /// Grants the block the train stands in (when it is on the authority's order) and the
    /// <paramref name="lookAheadBlocks"/> blocks after it; a train not yet on the order gets the
    /// first blocks. A conflict on any of them refuses the whole grant.
    /// </summary>
    public async Task<MovementAuthorityGrantResult> GrantAuthorityAsync(Guid authorityId, LayoutState state, int lookAheadBlocks = 2, CancellationToken cancellationToken = default)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(lookAheadBlocks);
        var authority = Get(state, authorityId);
        var current = state.Trains.TryGetValue(authority.TrainId, out var train) && train.BlockId is { } block
            ? authority.BlockOrder.ToList().IndexOf(block)
            : -1;
        var blocks = current < 0
            ? authority.BlockOrder.Take(lookAheadBlocks).ToList()
            : authority.BlockOrder.Skip(current).Take(lookAheadBlocks + 1).ToList();

        foreach (var candidate in blocks)
        {
            if (FindConflict(authority, candidate, state) is { } conflict)
            {
                _logger.LogInformation("Movement authority {AuthorityId} not granted: {Reason}", authorityId, conflict.Reason);
                return MovementAuthorityGrantResult.Conflict(authority, conflict.RouteId, conflict.Reason);
            }
        }

        // A grant's payload lists the granted blocks as its block order: the projection reads
        // them as the allocation and keeps the order the request gave.
        var granted = await RecordAsync(state, OperationsEventType.MovementAuthorityGranted, new MovementAuthorityEventPayload
        {
            AuthorityId = authority.Id,
            TrainId = authority.TrainId,
            BlockOrder = blocks,
            DetectionMode = authority.DetectionMode,
            AutomationLevel = authority.AutomationLevel,
            ReservedRouteId = authority.ReservedRouteId
        }, cancellationToken);
        return MovementAuthorityGrantResult.Success(granted);
    }

    /// <summary>
    /// Allocates the first block ahead of everything held or released. With nothing ahead, or the
    /// next block in conflict, the authority comes back unchanged.
    /// </summary>
    public async Task<MovementAuthority> AllocateNextBlockAsync(Guid authorityId, LayoutState state, CancellationToken cancellationToken = default)
    {
        var authority = Get(state, authorityId);
        var next = authority.UnallocatedAhead.Cast<Guid?>().FirstOrDefault();
        if (next is null)
            return authority;

        if (FindConflict(authority, next.Value, state) is { } conflict)
        {
            _logger.LogInformation("Movement authority {AuthorityId} waits for block {Block}: {Reason}", authorityId, next, conflict.Reason);
            return authority;
        }

        return await RecordAsync(state, OperationsEventType.MovementAuthorityBlockAllocated, Payload(authority, next.Value), cancellationToken);
    }

    /// <summary>
    /// Gives a held block back; once every block of the order has been given back the authority
    /// is completed.
    /// </summary>
    public async Task<MovementAuthority> ReleaseBlockAsync(Guid authorityId, Guid blockId, LayoutState state, CancellationToken cancellationToken = default)
    {
        var released = await RecordAsync(state, OperationsEventType.MovementAuthorityBlockReleased, Payload(Get(state, authorityId), blockId), cancellationToken);
        if (released.BlockOrder.All(released.ReleasedBlocks.Contains))
        {
            released = await RecordAsync(state, OperationsEventType.MovementAuthorityCompleted,
                Payload(released, null, "Every block of the authority has been released."), cancellationToken);
        }
        return released;
    }

    public Task<MovementAuthority> RevokeAuthorityAsync(Guid authorityId, LayoutState state, string reason, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        return RecordAsync(state, OperationsEventType.MovementAuthorityRevoked, Payload(Get(state, authorityId), null, reason), cancellationToken);
    }

    private static MovementAuthority Get(LayoutState state, Guid authorityId) =>
        state.MovementAuthorities.TryGetValue(authorityId, out var authority)
            ? authority
            : throw new InvalidOperationException($"Movement authority {authorityId} was never requested.");

    private static MovementAuthorityEventPayload Payload(MovementAuthority authority, Guid? blockId, string? reason = null) => new()
    {
        AuthorityId = authority.Id,
        TrainId = authority.TrainId,
        DetectionMode = authority.DetectionMode,
        AutomationLevel = authority.AutomationLevel,
        ReservedRouteId = authority.ReservedRouteId,
        BlockId = blockId,
        Reason = reason
    };

    private static (Guid? RouteId, string Reason)? FindConflict(MovementAuthority authority, Guid block, LayoutState state)
    {
        var holder = state.MovementAuthorities.Values.FirstOrDefault(a =>
            a.Id != authority.Id && !a.IsTerminal && a.AllocatedBlocks.Contains(block));
        if (holder is not null)
            return (holder.ReservedRouteId, $"Block {block} is held by movement authority {holder.Id}.");

        var route = state.Routes.Values.FirstOrDefault(r =>
            r.IsActive && r.RouteId != authority.ReservedRouteId && r.LockedBlockIds.Contains(block));
        if (route is not null)
            return (route.RouteId, $"Block {block} is locked by route {route.RouteId}.");

        if (state.Blocks.TryGetValue(block, out var blockState) && blockState.IsOccupied
            && blockState.OccupyingTrainId != authority.TrainId)
            return (null, $"Block {block} is occupied by another train.");

        return null;
    }

    private async Task<MovementAuthority> RecordAsync(LayoutState state, OperationsEventType type, MovementAuthorityEventPayload payload, CancellationToken ct)
    {
        state.MovementAuthorities.TryGetValue(payload.AuthorityId, out var existing);
        // The same fact the state's projection builds from the event; the aggregate throws for a
        // step out of order before anything is appended.
        MovementAuthority.Apply(existing, new MovementAuthorityFact
        {
            EventType = type,
            AuthorityId = payload.AuthorityId,
            TrainId = payload.TrainId,
            BlockOrder = payload.BlockOrder,
            AllocatedBlocks = payload.BlockId is { } allocated ? [allocated] : payload.BlockOrder,
            DetectionMode = payload.DetectionMode,
            AutomationLevel = payload.AutomationLevel,
            ReservedRouteId = payload.ReservedRouteId,
            BlockId = payload.BlockId,
            Reason = payload.Reason
        });

        var evt = OperationsEvent.Create(state.LayoutId, state.OrganizationId, type, payload.BlockId, JsonSerializer.Serialize(payload));
        evt.SetTrain(payload.TrainId);
        evt.SetSession(state.SessionId);
        await _eventStore.AppendAsync([evt], ct);
        state.Apply(evt);
        return state.MovementAuthorities[payload.AuthorityId];
    }
}
