/*
 * Walks a list of folded operations events and turns each usable one into movement-authority
 * actions. For every event with a source node, it takes a fresh list of the non-terminal
 * authorities in the layout state and asks the orchestration engine for a decision about each.
 * Occupancy advances can lead to allocating the next block, and block clearances can lead to
 * releasing a block behind. Each allocation or release goes through the authority service. The
 * returned number counts those service calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.RailCommand.Movement;
using NorraTia.Domain.RailCommand.State;

namespace NorraTia.Application.Services.RailCommand;

public interface IAuthorityRuntimeFollower
{
    Task<int> FollowAsync(
        IReadOnlyList<OperationsEvent> folded,
        LayoutState state,
        CancellationToken cancellationToken = default);
}

public sealed class AuthorityRuntimeFollower : IAuthorityRuntimeFollower
{
    private readonly IMovementAuthorityService _authorityService;
    private readonly AuthorityOrchestrationEngine _orchestrator;
    private readonly ILogger<AuthorityRuntimeFollower> _logger;

    public AuthorityRuntimeFollower(
        IMovementAuthorityService authorityService,
        AuthorityOrchestrationEngine orchestrator,
        ILogger<AuthorityRuntimeFollower> logger)
    {
        _authorityService = authorityService;
        _orchestrator = orchestrator;
        _logger = logger;
    }

    public async Task<int> FollowAsync(
        IReadOnlyList<OperationsEvent> folded,
        LayoutState state,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(folded);
        ArgumentNullException.ThrowIfNull(state);

        int applied = 0;
        foreach (var evt in folded)
        {
            // Events without a source node are skipped outright and add nothing to the count.
            if (!evt.SourceNodeId.HasValue)
            {
                continue;
            }

            var nodeId = evt.SourceNodeId.Value;
            // Event types other than these two fall through the switch and are ignored.
            switch (evt.EventType)
            {
                case OperationsEventType.OccupancyAdvanced:
                    applied += await OnOccupancyAdvancedAsync(nodeId, evt.TrainId, state, cancellationToken);
                    break;

                case OperationsEventType.BlockCleared:
                    applied += await OnBlockClearedAsync(nodeId, state, cancellationToken);
                    break;
            }
        }

        return applied;
    }

    private async Task<int> OnOccupancyAdvancedAsync(
        Guid enteredBlockId,
        Guid? trainId,
        LayoutState state,
        CancellationToken ct)
    {
        int applied = 0;
        foreach (var authority in ActiveAuthoritiesSnapshot(state))
        {
            // A null train id matches every active authority; otherwise only the authority for
            // that train is asked. For example, an event with no train on a layout with three
            // active authorities consults the orchestrator three times.
            if (trainId.HasValue && authority.TrainId != trainId.Value)
            {
                continue;
            }

            var decision = _orchestrator.OnOccupancyAdvanced(authority, enteredBlockId);
            if (decision.Kind != AuthorityOrchestrationActionKind.AllocateNext)
            {
                continue;
            }

            // Calls are awaited one at a time, and the count rises only after a call returns, so
            // an exception ends the loop and propagates with earlier calls already applied.
            await _authorityService.AllocateNextBlockAsync(authority.Id, state, ct);
            applied++;
            _logger.LogDebug(
                "[AuthorityFollower] Allocated next for {AuthorityId} after occupancy advance into {Block}",
                authority.Id, enteredBlockId);
        }
        return applied;
    }

    private async Task<int> OnBlockClearedAsync(
        Guid clearedBlockId,
        LayoutState state,
        CancellationToken ct)
    {
        int applied = 0;
        foreach (var authority in ActiveAuthoritiesSnapshot(state))
        {
            var decision = _orchestrator.OnBlockCleared(authority, clearedBlockId);
            if (decision.Kind != AuthorityOrchestrationActionKind.ReleaseBehind)
            {
                continue;
            }

            // A ReleaseBehind decision that carries no BlockId releases nothing and is not
            // counted.
            if (decision.BlockId is { } release)
            {
                await _authorityService.ReleaseBlockAsync(authority.Id, release, state, ct);
                applied++;
                _logger.LogDebug(
                    "[AuthorityFollower] Released {Block} behind {AuthorityId}",
                    release, authority.Id);
            }
        }
        return applied;
    }

    /// <summary>
    /// ToList copies the filtered authorities, so the callers' loops run over a fixed list even if
    /// a service call changes state.MovementAuthorities meanwhile.
    /// </summary>
    private static IReadOnlyList<MovementAuthority> ActiveAuthoritiesSnapshot(LayoutState state)
    {
        return state.MovementAuthorities.Values
            .Where(a => !a.IsTerminal)
            .ToList();
    }
}
