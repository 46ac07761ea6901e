using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.PanelPro;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Infrastructure.Services.PanelPro;

/// <summary>
/// Evaluates signal aspects based on operating rules:
///   Signal can only clear to Clear if all downstream blocks in the path are unoccupied.
///   If a destination signal is at Stop, this signal clears to Approach.
///   If a destination signal is at Approach, this signal clears to Advance Approach.
/// Also supports auto-discovery of rules from the track topology.
/// </summary>
public class SignalMastLogicService : ISignalMastLogicService
{
    private readonly IApplicationDbContext _context;
    private readonly IBlockOccupancyService _blockOccupancyService;
    private readonly ILogger<SignalMastLogicService> _logger;

    public SignalMastLogicService(
        IApplicationDbContext context,
        IBlockOccupancyService blockOccupancyService,
        ILogger<SignalMastLogicService> logger)
    {
        _context = context;
        _blockOccupancyService = blockOccupancyService;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<Result<string>> CalculateAspectAsync(
        Guid signalMastId, Guid layoutId, CancellationToken ct = default)
    {
        // The mast must belong to the given layout and must not be soft-deleted; otherwise a
        // failure is returned.
        var mast = await _context.LayoutSignalMasts
            .FirstOrDefaultAsync(m => m.Id == signalMastId && m.LayoutId == layoutId && m.DeletedAt == null, ct);
        if (mast is null)
            return Result<string>.Failure($"Signal mast {signalMastId} not found");

        // Only enabled, non-deleted rules take part, in priority order, matching the order
        // EvaluateRules relies on.
        var rules = await _context.SignalLogicRules
            .Where(r => r.SignalMastId == signalMastId && r.IsEnabled && r.DeletedAt == null)
            .OrderBy(r => r.Priority)
            .ToListAsync(ct);

        // If no custom rules, fall back to current_aspect stored on the mast
        if (rules.Count == 0)
            return Result<string>.Success(mast.CurrentAspect);

        var aspect = EvaluateRules(rules, layoutId, mast);
        return Result<string>.Success(aspect);
    }

    /// <inheritdoc />
    public async Task<Result<Dictionary<Guid, string>>> EvaluateAllSignalsAsync(
        Guid layoutId, CancellationToken ct = default)
    {
        var masts = await _context.LayoutSignalMasts
            .Where(m => m.LayoutId == layoutId && m.DeletedAt == null)
            .ToListAsync(ct);

        // Load all rules for this layout, grouped by signal mast
        var allRules = await _context.SignalLogicRules
            .Where(r => r.LayoutId == layoutId && r.IsEnabled && r.DeletedAt == null)
            .OrderBy(r => r.Priority)
            .ToListAsync(ct);

        // Rules keep their priority order within each group because grouping preserves the source
        // order.
        var rulesBySignal = allRules.GroupBy(r => r.SignalMastId)
            .ToDictionary(g => g.Key, g => g.ToList());

        var results = new Dictionary<Guid, string>();
        foreach (var mast in masts)
        {
            // Masts without enabled rules keep their stored CurrentAspect, the same fallback
            // CalculateAspectAsync uses.
            if (rulesBySignal.TryGetValue(mast.Id, out var rules) && rules.Count > 0)
            {
                results[mast.Id] = EvaluateRules(rules, layoutId, mast);
            }
            else
            {
                results[mast.Id] = mast.CurrentAspect; // passthrough
            }
        }

        _logger.LogDebug("Evaluated {Count} signal masts for layout {LayoutId}", masts.Count, layoutId);
        return Result<Dictionary<Guid, string>>.Success(results);
    }

    /// <inheritdoc />
    public async Task<Result<int>> AutoDiscoverRulesAsync(
        Guid layoutId, CancellationToken ct = default)
    {
        // Load all signal masts for this layout
        var masts = await _context.LayoutSignalMasts
            .Where(m => m.LayoutId == layoutId && m.DeletedAt == null)
            .ToListAsync(ct);

        // Returning here saves nothing, so existing auto-discovered rules stay in place when the
        // layout has no masts.
        if (masts.Count == 0)
            return Result<int>.Success(0);

        // Load all layout graph edges
        var edges = await _context.LayoutGraphEdges
            .Where(e => e.LayoutId == layoutId && e.DeletedAt == null)
            .ToListAsync(ct);

        // Load all graph nodes
        var nodes = await _context.LayoutGraphNodes
            .Where(n => n.LayoutId == layoutId && n.DeletedAt == null)
            .ToListAsync(ct);

        // Load panel IDs for this layout
        var panelIds = await _context.SwitchboardPanels
            .Where(p => p.LayoutId == layoutId && p.DeletedAt == null)
            .Select(p => p.Id)
            .ToListAsync(ct);

        // Load switchboard cells representing block segments
        var signalCells = await _context.SwitchboardCells
            .Where(c => panelIds.Contains(c.PanelId) && c.IsBlockSegment && c.DeletedAt == null)
            .Select(c => new {
                c.Id,
                c.GraphNodeId,
                c.GraphEdgeId,
                c.Name
            })
            .ToListAsync(ct);

        // Clear old auto-discovered rules
        var oldRules = await _context.SignalLogicRules
            .Where(r => r.LayoutId == layoutId && r.IsAutoDiscovered && r.DeletedAt == null)
            .ToListAsync(ct);
        // Old auto-discovered rules are soft-deleted before new ones are added. Hand-made rules
        // are left untouched. Both changes are committed together by the single SaveChanges below.
        foreach (var old in oldRules)
            old.Delete();

        // Build a node-to-cell mapping
        var cellByNode = signalCells
            .Where(c => c.GraphNodeId.HasValue)
            .GroupBy(c => c.GraphNodeId!.Value)
            .ToDictionary(g => g.Key, g => g.First());

        // Build forward adjacency from graph edges
        var adjacencyList = new Dictionary<Guid, List<Guid>>();
        var reverseAdjacency = new Dictionary<Guid, List<Guid>>();
        foreach (var edge in edges)
        {
            if (!adjacencyList.ContainsKey(edge.SourceNodeId))
                adjacencyList[edge.SourceNodeId] = new List<Guid>();
            adjacencyList[edge.SourceNodeId].Add(edge.TargetNodeId);

            if (edge.IsBidirectional)
            {
                if (!reverseAdjacency.ContainsKey(edge.TargetNodeId))
                    reverseAdjacency[edge.TargetNodeId] = new List<Guid>();
                reverseAdjacency[edge.TargetNodeId].Add(edge.SourceNodeId);
            }
        }

        // Node lookup helper
        var nodeById = nodes.ToDictionary(n => n.Id);

        // Auto-discover: for each signal mast, find downstream signals via graph adjacency
        var discoveredCount = 0;
        foreach (var mast in masts)
        {
            // Find the graph node for this signal mast
            var signalNode = nodes.FirstOrDefault(n =>
                n.NodeType == GraphNodeType.SignalMast &&
                n.Name == mast.SystemName);

            // Masts are matched to graph nodes by SystemName equal to node Name. A mast with no
            // matching SignalMast node gets no rule.
            if (signalNode is null) continue;

            // Inspect the direct neighbors of the signal node
            var nextSignalCellId = (Guid?)null;
            var nextDestSignalId = (Guid?)null;

            // Only direct neighbours are inspected. When several neighbours qualify, the last one
            // in edge order wins for both the block and the destination.
            if (adjacencyList.TryGetValue(signalNode.Id, out var neighbors))
            {
                foreach (var neighborNodeId in neighbors)
                {
                    if (!nodeById.TryGetValue(neighborNodeId, out var neighbor))
                        continue;

                    // If the neighbor has a switchboard cell, it's a downstream block
                    if (cellByNode.TryGetValue(neighborNodeId, out var neighborCell))
                        nextSignalCellId = neighborCell.Id;

                    // If the neighbor is also a signal mast, it's a destination signal
                    if (neighbor.NodeType == GraphNodeType.SignalMast)
                    {
                        var nextMast = masts.FirstOrDefault(m => m.SystemName == neighbor.Name);
                        if (nextMast != null)
                            nextDestSignalId = nextMast.Id;
                    }
                }
            }

            // Create an auto-discovered rule if we found a watched block
            if (nextSignalCellId.HasValue)
            {
                // A rule is created only when a watched block was found. The destination is
                // optional and may stay null. All discovered rules share priority 0.
                var rule = SignalLogicRule.Create(
                    organizationId: mast.OrganizationId,
                    layoutId: layoutId,
                    signalMastId: mast.Id,
                    watchedTurnoutId: null,
                    watchedBlockId: nextSignalCellId,
                    destinationSignalId: nextDestSignalId,
                    isAutoDiscovered: true,
                    priority: 0);
                _context.SignalLogicRules.Add(rule);
                discoveredCount++;
            }
        }

        // This is the one save for both the deletions above and the new rules.
        await _context.SaveChangesAsync(ct);
        _logger.LogInformation("Auto-discovered {Count} signal logic rules for layout {LayoutId}",
            discoveredCount, layoutId);

        return Result<int>.Success(discoveredCount);
    }

    /// <inheritdoc />
    public async Task<Result<List<SignalLogicRuleSummary>>> GetRulesForSignalAsync(
        Guid signalMastId, CancellationToken ct = default)
    {
        // Unlike evaluation, this listing includes disabled rules, so callers can see and
        // re-enable them.
        var rules = await _context.SignalLogicRules
            .Where(r => r.SignalMastId == signalMastId && r.DeletedAt == null)
            .OrderBy(r => r.Priority)
            .Select(r => new SignalLogicRuleSummary
            {
                Id = r.Id,
                SignalMastId = r.SignalMastId,
                WatchedTurnoutId = r.WatchedTurnoutId,
                WatchedBlockId = r.WatchedBlockId,
                DestinationSignalId = r.DestinationSignalId,
                IsAutoDiscovered = r.IsAutoDiscovered,
                IsEnabled = r.IsEnabled,
                Priority = r.Priority
            })
            .ToListAsync(ct);

        return Result<List<SignalLogicRuleSummary>>.Success(rules);
    }

    /// <summary>
    /// Evaluates an ordered list of SignalLogicRule against current block/turnout state.
    /// Returns the aspect string that the signal should display.
    /// </summary>
    private string EvaluateRules(List<SignalLogicRule> rules, Guid layoutId, LayoutSignalMast mast)
    {
        // Default aspect based on whether all rules pass
        var aspect = "Clear";

        // Rules are walked in ascending Priority order. An aspect only ever moves down from Clear
        // and never back up. For example, if a block rule yields Approach and a later destination
        // is at Approach, the result stays Approach rather than becoming Advance Approach.
        foreach (var rule in rules)
        {
            // Rule with watched block: if any watched block is occupied → Stop
            if (rule.WatchedBlockId.HasValue)
            {
                // Occupancy is looked up by the watched block id in its string form, so block
                // names in the occupancy service must match that form.
                var blockName = rule.WatchedBlockId.Value.ToString();
                if (_blockOccupancyService.IsBlockOccupied(layoutId, blockName))
                {
                    aspect = "Stop";
                    // Once Stop is reached, later rules are not consulted at all, including their
                    // destination checks.
                    break; // an occupied block overrides all other rules
                }
                // Approach is applied only while the aspect is still Clear, so an earlier
                // downgrade is never overwritten.
                if (_blockOccupancyService.GetApproachState(layoutId, blockName).IsApproaching && aspect == "Clear")
                {
                    aspect = "Approach";
                }
            }

            // Rule with destination signal: if destination is at Stop → Approach at minimum
            if (rule.DestinationSignalId.HasValue)
            {
                // This runs one query per rule that has a destination. It reads the destination's
                // stored CurrentAspect, not an aspect evaluated in the same pass. A deleted or
                // missing destination adds no restriction.
                var destMast = _context.LayoutSignalMasts
                    .FirstOrDefault(m => m.Id == rule.DestinationSignalId.Value && m.DeletedAt == null);
                if (destMast != null)
                {
                    var destAspect = destMast.CurrentAspect;
                    // Each destination check applies only while the aspect is still Clear. Stop
                    // gives Approach, Approach gives Advance Approach, and any other destination
                    // aspect leaves Clear.
                    if (destAspect == "Stop" && aspect == "Clear")
                        aspect = "Approach";
                    else if (destAspect == "Approach" && aspect == "Clear")
                        aspect = "Advance Approach";
                }
            }
        }

        return aspect;
    }
}
