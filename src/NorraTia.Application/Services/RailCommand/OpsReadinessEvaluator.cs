/*
 * Scores how prepared one layout in the current tenant is to run an operating session.
 * EvaluateAsync first confirms that the tenant and the layout exist. It then collects eight counts
 * through the private counting helpers and turns them into weighted checklist items with
 * BuildItems. The weights of the complete items are summed into a score, and GetBlockingReason
 * explains why the layout is not ready. Each query is limited to the current tenant's
 * OrganizationId and to rows whose DeletedAt is null, and no query writes anything.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Application.Services.RailCommand;

/// <summary>
/// Evaluates whether a layout has enough operational infrastructure for a meaningful operating session.
/// </summary>
public class OpsReadinessEvaluator : IOpsReadinessEvaluator
{
    /// <summary>
    /// Pass mark for the summed item weights. The eight weights in BuildItems add up to 100, so the
    /// score runs from 0 to 100 and can be shown as a percentage. For example, yard (20),
    /// industries (15), equipment (15) and traffic profile (10) reach exactly 60.
    /// </summary>
    private const int RequiredScore = 60;

    /// <summary>
    /// Every count below is a separate query on this context, and each one is awaited before the
    /// next starts.
    /// </summary>
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public OpsReadinessEvaluator(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<OpsReadinessDto?> EvaluateAsync(
        Guid layoutId,
        CancellationToken cancellationToken = default)
    {
        // With no current tenant there is nothing to scope the queries to, so the evaluation stops
        // and returns null.
        var tenantId = _tenantService.CurrentTenantId;
        if (!tenantId.HasValue)
        {
            return null;
        }

        // Projects only the three columns the result needs. A missing layout, a soft-deleted
        // layout and a layout owned by another organization all give null here, so a caller cannot
        // tell these cases apart.
        var layout = await _context.Layouts
            .Where(l => l.Id == layoutId
                && l.OrganizationId == tenantId.Value
                && l.DeletedAt == null)
            .Select(l => new { l.Id, l.Name, l.SupportsOperations })
            .FirstOrDefaultAsync(cancellationToken);

        if (layout == null)
        {
            return null;
        }

        // Each count is awaited in turn inside the initializer, so only one query runs on the
        // context at a time. An Entity Framework Core context does not support concurrent
        // operations.
        var counts = new OpsReadinessCountsDto
        {
            YardCount = await CountYardsAsync(layoutId, tenantId.Value, cancellationToken),
            ActiveIndustryCount = await _context.LayoutIndustries
                .CountAsync(i => i.LayoutId == layoutId
                    && i.OrganizationId == tenantId.Value
                    && i.DeletedAt == null
                    && i.IsActive,
                    cancellationToken),
            StagingOrInterchangeCount = await CountStagingOrInterchangeAsync(
                layoutId,
                tenantId.Value,
                cancellationToken),
            AvailableEquipmentCount = await _context.LayoutEquipmentAssignments
                .CountAsync(e => e.LayoutId == layoutId
                    && e.OrganizationId == tenantId.Value
                    && e.DeletedAt == null
                    && (e.Status == EquipmentAssignmentStatus.OnLayout
                        || e.Status == EquipmentAssignmentStatus.Idle
                        || e.Status == EquipmentAssignmentStatus.BadOrdered),
                    cancellationToken),
            HasTrafficProfile = await _context.LayoutTrafficProfiles
                .AnyAsync(p => p.LayoutId == layoutId
                    && p.OrganizationId == tenantId.Value
                    && p.DeletedAt == null,
                    cancellationToken),
            NetworkConnectionCount = await _context.LayoutNetworkConnections
                .CountAsync(c => c.LayoutId == layoutId
                    && c.OrganizationId == tenantId.Value
                    && c.DeletedAt == null
                    && c.IsActive,
                    cancellationToken),
            TrainSymbolCount = await CountTrainSymbolsAsync(
                layoutId,
                tenantId.Value,
                cancellationToken),
            BlockCount = await CountBlocksAsync(
                layoutId,
                tenantId.Value,
                cancellationToken),
        };

        // The items carry both the weights and the completion flags, so the score and the
        // completed count are both derived from this one list.
        var items = BuildItems(layoutId, counts);
        var score = items.Where(i => i.IsComplete).Sum(i => i.Weight);
        // Readiness needs both the layout's SupportsOperations flag and the pass mark. A layout
        // scoring 100 with SupportsOperations false is still not ready.
        var isReady = layout.SupportsOperations && score >= RequiredScore;

        // BlockingReason is null exactly when IsReady is true, because GetBlockingReason tests the
        // same two conditions.
        return new OpsReadinessDto
        {
            LayoutId = layout.Id,
            LayoutName = layout.Name,
            Score = score,
            RequiredScore = RequiredScore,
            SupportsOperations = layout.SupportsOperations,
            IsReady = isReady,
            BlockingReason = GetBlockingReason(layout.SupportsOperations, score),
            CompletedItemCount = items.Count(i => i.IsComplete),
            TotalItemCount = items.Count,
            Counts = counts,
            Items = items,
        };
    }

    /// <summary>
    /// Adds up yards from three separate sources: operations locations of type Yard, graph nodes
    /// whose TrackClass string is "Yard", and yard-class block-segment cells that have no graph
    /// node. The totals are simply added, and nothing removes overlap between the sources.
    /// </summary>
    private async Task<int> CountYardsAsync(
        Guid layoutId,
        Guid tenantId,
        CancellationToken cancellationToken)
    {
        var locationYards = await _context.OperationsLocations
            .CountAsync(l => l.LayoutId == layoutId
                && l.OrganizationId == tenantId
                && l.DeletedAt == null
                && l.LocationType == OperationsLocationType.Yard,
                cancellationToken);

        // TrackClass on graph nodes is compared as a string, while switchboard cells use the
        // OperationalTrackClass enum.
        var graphYards = await _context.LayoutGraphNodes
            .CountAsync(n => n.LayoutId == layoutId
                && n.OrganizationId == tenantId
                && n.DeletedAt == null
                && n.TrackClass == "Yard",
                cancellationToken);

        var orphanYardCells = await CountOrphanBlockSegmentCellsAsync(
            layoutId,
            tenantId,
            OperationalTrackClass.Yard,
            cancellationToken);

        return locationYards + graphYards + orphanYardCells;
    }

    /// <summary>
    /// Sums five sources of staging or interchange points into one count. The staging item only
    /// needs this total to be at least 1, so any single source can satisfy it.
    /// </summary>
    private async Task<int> CountStagingOrInterchangeAsync(
        Guid layoutId,
        Guid tenantId,
        CancellationToken cancellationToken)
    {
        // A location counts if it is staging or a fiddle yard, or if its IsInterchange flag is
        // set, whatever its type.
        var locationConnections = await _context.OperationsLocations
            .CountAsync(l => l.LayoutId == layoutId
                && l.OrganizationId == tenantId
                && l.DeletedAt == null
                && (l.LocationType == OperationsLocationType.Staging
                    || l.LocationType == OperationsLocationType.FiddleYard
                    || l.IsInterchange),
                cancellationToken);

        // Only active connections with no GraphNodeId are taken here. Connections tied to a graph
        // node are left to the graph-node query that follows.
        var orphanNetworkConnections = await _context.LayoutNetworkConnections
            .CountAsync(c => c.LayoutId == layoutId
                && c.OrganizationId == tenantId
                && c.DeletedAt == null
                && c.IsActive
                && c.GraphNodeId == null
                && (c.ConnectionType == NetworkConnectionType.Staging
                    || c.ConnectionType == NetworkConnectionType.Interchange),
                cancellationToken);

        // CountAsync counts rows, so a node that meets several of these conditions (for example
        // NetworkGateway type plus IsNetworkGateway) still adds only 1.
        var graphConnections = await _context.LayoutGraphNodes
            .CountAsync(n => n.LayoutId == layoutId
                && n.OrganizationId == tenantId
                && n.DeletedAt == null
                && (n.NodeType == GraphNodeType.StagingExit
                    || n.NodeType == GraphNodeType.NetworkGateway
                    || n.TrackClass == "Staging"
                    || n.TrackClass == "Interchange"
                    || n.IsNetworkGateway),
                cancellationToken);

        var orphanStagingCells = await CountOrphanBlockSegmentCellsAsync(
            layoutId,
            tenantId,
            OperationalTrackClass.Staging,
            cancellationToken);

        var orphanInterchangeCells = await CountOrphanBlockSegmentCellsAsync(
            layoutId,
            tenantId,
            OperationalTrackClass.Interchange,
            cancellationToken);

        // The five partial counts are added as they are, with no cross-source de-duplication.
        return locationConnections
            + orphanNetworkConnections
            + graphConnections
            + orphanStagingCells
            + orphanInterchangeCells;
    }

    /// <summary>
    /// Adds active schedules to the number of distinct non-empty train symbols assigned to
    /// equipment. A symbol that has a schedule and also appears on assignments therefore
    /// contributes to both terms.
    /// </summary>
    private async Task<int> CountTrainSymbolsAsync(
        Guid layoutId,
        Guid tenantId,
        CancellationToken cancellationToken)
    {
        var scheduleSymbols = await _context.OperationsSchedules
            .CountAsync(s => s.LayoutId == layoutId
                && s.OrganizationId == tenantId
                && s.DeletedAt == null
                && s.IsActive,
                cancellationToken);

        // Distinct is applied before counting, so three cars all assigned to the same symbol add
        // 1. Null and empty symbols are filtered out first, which is why the null-forgiving
        // projection is used.
        var assignmentSymbols = await _context.LayoutEquipmentAssignments
            .Where(e => e.LayoutId == layoutId
                && e.OrganizationId == tenantId
                && e.DeletedAt == null
                && e.AssignedTrainSymbol != null
                && e.AssignedTrainSymbol != string.Empty)
            .Select(e => e.AssignedTrainSymbol!)
            .Distinct()
            .CountAsync(cancellationToken);

        return scheduleSymbols + assignmentSymbols;
    }

    /// <summary>
    /// Counts Block-type graph nodes plus block-segment cells of any track class that are not yet
    /// linked to a graph node.
    /// </summary>
    private async Task<int> CountBlocksAsync(
        Guid layoutId,
        Guid tenantId,
        CancellationToken cancellationToken)
    {
        var graphBlocks = await _context.LayoutGraphNodes
            .CountAsync(n => n.LayoutId == layoutId
                && n.OrganizationId == tenantId
                && n.DeletedAt == null
                && n.NodeType == GraphNodeType.Block,
                cancellationToken);

        // Passing null drops the track-class filter in the helper, so every unlinked block-segment
        // cell counts here, whatever its class.
        var orphanBlockCells = await CountOrphanBlockSegmentCellsAsync(
            layoutId,
            tenantId,
            trackClass: null,
            cancellationToken);

        return graphBlocks + orphanBlockCells;
    }

    /// <summary>
    /// Counts switchboard cells that are block segments without a GraphNodeId, on the layout's
    /// non-deleted panels, optionally limited to one track class. Cells already linked to a graph
    /// node are left out, since the callers count graph nodes directly. The panel lookup runs again
    /// on every call, so one evaluation repeats it five times.
    /// </summary>
    private async Task<int> CountOrphanBlockSegmentCellsAsync(
        Guid layoutId,
        Guid tenantId,
        OperationalTrackClass? trackClass,
        CancellationToken cancellationToken)
    {
        // Panel ids are loaded into memory so that the cell query below can filter with Contains,
        // which is translated into a SQL IN list.
        var panelIds = await _context.SwitchboardPanels
            .Where(p => p.LayoutId == layoutId
                && p.OrganizationId == tenantId
                && p.DeletedAt == null)
            .Select(p => p.Id)
            .ToListAsync(cancellationToken);

        // A layout with no live panels has no cells to count, so the second query is skipped.
        if (panelIds.Count == 0)
        {
            return 0;
        }

        var query = _context.SwitchboardCells
            .Where(c => panelIds.Contains(c.PanelId)
                && c.OrganizationId == tenantId
                && c.DeletedAt == null
                && c.IsBlockSegment
                && c.GraphNodeId == null);

        // The filter is added only when a class is given. A null argument therefore means every
        // class, not only cells whose class is null.
        if (trackClass.HasValue)
        {
            query = query.Where(c => c.TrackClass == trackClass.Value);
        }

        return await query.CountAsync(cancellationToken);
    }

    /// <summary>
    /// Builds the fixed list of eight checklist items, always in the same order and with the same
    /// weights, from the counts. Only IsComplete and Evidence depend on the data. The links point
    /// at the screens where each missing piece can be added.
    /// </summary>
    private static List<OpsReadinessItemDto> BuildItems(
        Guid layoutId,
        OpsReadinessCountsDto counts)
    {
        // Shared by the traffic-profile and network-connection items. Both send the user to the
        // layout's operations tab.
        var builderHref = $"/app/railcommand/layouts/{layoutId}?tab=operations";
        var editorHref = $"/app/railcommand/editor/{layoutId}";
        var locationsHref = $"/app/railcommand/locations/{layoutId}";

        // Thresholds are at least 1, except industries, which needs 2. Evidence uses the singular
        // only for exactly 1, so a count of 0 reads, for example, "0 yards found". The
        // network-connection item counts every active connection, while the staging item counts
        // only staging, interchange and gateway sources, so the same connection can help complete
        // both.
        return new List<OpsReadinessItemDto>
        {
            CreateItem(
                "yard",
                "At least 1 yard defined",
                "Yards give the session a place for classification, train building, and yardmaster work.",
                weight: 20,
                isComplete: counts.YardCount >= 1,
                evidence: counts.YardCount == 1 ? "1 yard found" : $"{counts.YardCount} yards found",
                actionKey: "track-editor.define-yard",
                actionSurface: "TrackEditor",
                actionLabel: "Define yard",
                actionHref: $"{locationsHref}?quickAdd=yard",
                actionHint: "Add an operations yard, or mark a yard block in the track editor."),
            CreateItem(
                "industries",
                "At least 2 industries defined",
                "Industries create switching work, car spots, and waybill demand.",
                weight: 15,
                isComplete: counts.ActiveIndustryCount >= 2,
                evidence: counts.ActiveIndustryCount == 1
                    ? "1 active industry found"
                    : $"{counts.ActiveIndustryCount} active industries found",
                actionKey: "operations.add-industries",
                actionSurface: "Locations",
                actionLabel: "Add industries",
                actionHref: $"{locationsHref}?quickAdd=spur",
                actionHint: "Create spur locations for the industries that generate switching work."),
            CreateItem(
                "staging-interchange",
                "At least 1 staging or interchange connection",
                "Staging and interchange tracks represent the rest of the railroad world.",
                weight: 15,
                isComplete: counts.StagingOrInterchangeCount >= 1,
                evidence: counts.StagingOrInterchangeCount == 1
                    ? "1 staging/interchange point found"
                    : $"{counts.StagingOrInterchangeCount} staging/interchange points found",
                actionKey: "operations.add-staging-or-interchange",
                actionSurface: "Locations",
                actionLabel: "Add connection",
                actionHref: $"{locationsHref}?quickAdd=staging",
                actionHint: "Create a staging or interchange location, or define a network connection."),
            CreateItem(
                "equipment",
                "Equipment assigned",
                "Assigned rolling stock gives operators cars and locomotives to move.",
                weight: 15,
                isComplete: counts.AvailableEquipmentCount >= 1,
                evidence: counts.AvailableEquipmentCount == 1
                    ? "1 available assignment found"
                    : $"{counts.AvailableEquipmentCount} available assignments found",
                actionKey: "layout.assign-equipment",
                actionSurface: "Equipment",
                actionLabel: "Assign equipment",
                actionHref: $"/app/railcommand/layouts/{layoutId}?tab=equipment",
                actionHint: "Assign at least one car or locomotive to this layout."),
            CreateItem(
                "traffic-profile",
                "Traffic profile configured",
                "The traffic profile sets train counts, capacity, commodity mix, and session scale.",
                weight: 10,
                isComplete: counts.HasTrafficProfile,
                evidence: counts.HasTrafficProfile ? "Traffic profile found" : "No traffic profile found",
                actionKey: "operations.configure-traffic-profile",
                actionSurface: "Operations",
                actionLabel: "Configure traffic",
                actionHref: builderHref,
                actionHint: "Save a traffic profile so the operations engine knows session scale and demand."),
            CreateItem(
                "network-connections",
                "Network connections defined",
                "Network connections let the economic engine route traffic beyond the layout edge.",
                weight: 10,
                isComplete: counts.NetworkConnectionCount >= 1,
                evidence: counts.NetworkConnectionCount == 1
                    ? "1 active network connection found"
                    : $"{counts.NetworkConnectionCount} active network connections found",
                actionKey: "operations.define-network-connection",
                actionSurface: "Operations",
                actionLabel: "Define network",
                actionHref: builderHref,
                actionHint: "Add at least one active staging, interchange, or network connection."),
            CreateItem(
                "train-symbol",
                "At least 1 train symbol defined",
                "Train symbols turn raw equipment into recognizable jobs for crews and NPCs.",
                weight: 10,
                isComplete: counts.TrainSymbolCount >= 1,
                evidence: counts.TrainSymbolCount == 1
                    ? "1 train symbol found"
                    : $"{counts.TrainSymbolCount} train symbols found",
                actionKey: "operations.create-train-symbol",
                actionSurface: "Schedules",
                actionLabel: "Create schedule",
                actionHref: $"/app/railcommand/schedules/{layoutId}",
                actionHint: "Create an active schedule or assign equipment to a train symbol."),
            CreateItem(
                "blocks",
                "Track plan with blocks",
                "Blocks give the dispatcher and simulation a routeable operating territory.",
                weight: 5,
                isComplete: counts.BlockCount >= 1,
                evidence: counts.BlockCount == 1 ? "1 block found" : $"{counts.BlockCount} blocks found",
                actionKey: "track-editor.define-blocks",
                actionSurface: "TrackEditor",
                actionLabel: "Open editor",
                actionHref: editorHref,
                actionHint: "Open the track editor and define at least one block segment."),
        };
    }

    /// <summary>
    /// Maps its arguments one to one onto a new OpsReadinessItemDto. The named arguments in
    /// BuildItems keep the eleven string and value parameters from being swapped.
    /// </summary>
    private static OpsReadinessItemDto CreateItem(
        string key,
        string label,
        string description,
        int weight,
        bool isComplete,
        string evidence,
        string actionKey,
        string actionSurface,
        string actionLabel,
        string actionHref,
        string actionHint)
    {
        return new OpsReadinessItemDto
        {
            Key = key,
            Label = label,
            Description = description,
            Weight = weight,
            IsComplete = isComplete,
            Evidence = evidence,
            ActionKey = actionKey,
            ActionSurface = actionSurface,
            ActionLabel = actionLabel,
            ActionHref = actionHref,
            ActionHint = actionHint,
        };
    }

    /// <summary>
    /// Returns the first reason that blocks a session, or null when none applies. The operations
    /// flag is checked before the score, so a layout that fails both reports only that operations
    /// support is disabled.
    /// </summary>
    private static string? GetBlockingReason(bool supportsOperations, int score)
    {
        if (!supportsOperations)
        {
            return "Operations support is not enabled for this layout.";
        }

        // Uses the same comparison as IsReady in EvaluateAsync. A score of 59 is blocked and 60
        // passes.
        if (score < RequiredScore)
        {
            // The message uses a percent sign because the weights total 100, which makes the score
            // read directly as a percentage.
            return $"Readiness must reach {RequiredScore}% before starting an operating session.";
        }

        return null;
    }
}
