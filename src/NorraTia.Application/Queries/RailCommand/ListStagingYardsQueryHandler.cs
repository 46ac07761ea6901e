/*
 * Lists the staging and classification yards of one layout for the current organization, drawing
 * on two sources: layout graph nodes classed Yard or Staging, and non-block switchboard cells
 * classed as classification yard or staging on that layout's panels. Each source is grouped by
 * class into one yard entry. Classes found among the nodes take priority, so cells only add a
 * class the nodes lack. A summary totals the yards, and a missing organization or any exception
 * becomes an unsuccessful result rather than a thrown error.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand;

/// <summary>
/// Result for listing staging yards.
/// </summary>
public class ListStagingYardsResult
{
    /// <summary>
    /// When false, ErrorMessage explains why, Yards stays at its empty default and Summary stays
    /// null.
    /// </summary>
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public IReadOnlyList<StagingYardDto> Yards { get; set; } = new List<StagingYardDto>();
    public StagingYardSummaryDto? Summary { get; set; }
}

/// <summary>
/// Query handler for listing staging yards and marshaling yards.
/// Staging yards are tracks where trains are held before being assigned
/// to locomotives for departure.
/// </summary>
public class ListStagingYardsQueryHandler : IQueryHandler<ListStagingYardsQuery, ListStagingYardsResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<ListStagingYardsQueryHandler> _logger;

    public ListStagingYardsQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<ListStagingYardsQueryHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    /// <summary>
    /// The catch also takes OperationCanceledException, so a cancelled token yields a failed result
    /// instead of a thrown cancellation.
    /// </summary>
    public async Task<ListStagingYardsResult> HandleAsync(ListStagingYardsQuery query, CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;

            // Returns before any query, so no rows are read without an organization filter.
            if (!tenantId.HasValue)
            {
                return new ListStagingYardsResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // Find yard/staging nodes from layout that serve as staging tracks
            var yardNodes = await _context.LayoutGraphNodes
                .Where(n => n.LayoutId == query.LayoutId &&
                           n.OrganizationId == tenantId.Value &&
                           n.DeletedAt == null &&
                           (n.TrackClass == "Yard" || n.TrackClass == "Staging"))
                .OrderBy(n => n.TrackClass)
                .ThenBy(n => n.Name)
                .ToListAsync(cancellationToken);

            // Also check switchboard cells that are classification/staging yards
            var panelIds = await _context.SwitchboardPanels
                .Where(p => p.LayoutId == query.LayoutId && p.OrganizationId == tenantId.Value && p.DeletedAt == null)
                .Select(p => p.Id)
                .ToListAsync(cancellationToken);

            // With no panels the Contains filter could match nothing, so the query is skipped for
            // an empty list.
            var switchboardCells = panelIds.Count > 0
                ? await _context.SwitchboardCells
                    .Where(c => panelIds.Contains(c.PanelId) && c.OrganizationId == tenantId.Value && c.DeletedAt == null &&
                               !c.IsBlockSegment &&
                               (c.TrackClass == OperationalTrackClass.ClassificationYard ||
                                c.TrackClass == OperationalTrackClass.Staging))
                    .OrderBy(c => c.TrackClass)
                    .ThenBy(c => c.Name)
                    .ToListAsync(cancellationToken)
                : new List<SwitchboardCell>();

            // Build staging yard DTOs
            // First, group layout nodes by track class
            var yards = new List<StagingYardDto>();

            // Process layout graph nodes (Yard/Staging tracks)
            foreach (var group in yardNodes.GroupBy(n => n.TrackClass ?? "Yard"))
            {
                // The node filter admits only "Yard" and "Staging", so there are at most two
                // groups, and ordering by TrackClass puts Staging first. Any key other than
                // "Staging" is labelled a classification yard.
                var yardType = group.Key == "Staging" ? "Staging Yard" : "Classification Yard";
                var tracks = group.ToList();

                // Check if any track has automation config
                var hasAutomation = false;
                string? automationMode = null;
                // Each parseable config with a "mode" property overwrites the previous values, so
                // the yard reports the mode of the last such track in name order. A non-string
                // mode makes GetString throw, and the empty catch ignores that just like invalid
                // JSON.
                foreach (var track in tracks)
                {
                    if (!string.IsNullOrEmpty(track.ConfigJson))
                    {
                        try
                        {
                            using var doc = System.Text.Json.JsonDocument.Parse(track.ConfigJson);
                            if (doc.RootElement.TryGetProperty("mode", out var mode))
                            {
                                automationMode = mode.GetString();
                                hasAutomation = !string.IsNullOrEmpty(automationMode);
                            }
                        }
                        catch
                        {
                            // Ignore invalid JSON
                        }
                    }
                }

                // Occupancy is not looked up: every track is reported unoccupied with no train
                // symbol.
                var trackDtos = tracks.Select(n => new StagingYardTrackDto
                {
                    NodeId = n.Id,
                    Name = n.Name,
                    TrackClass = n.TrackClass ?? "Yard",
                    MaxSpeedMph = n.MaxSpeedMph,
                    ConfigJson = n.ConfigJson,
                    IsOccupied = false,
                    AssignedTrainSymbol = null
                }).ToList();

                // The yard takes the Id of its first track by name, and its name carries the
                // count, e.g. three staging nodes give "Staging Yard (3 tracks)". Capacity equals
                // the track count.
                yards.Add(new StagingYardDto
                {
                    Id = tracks.First().Id,
                    Name = $"{yardType} ({tracks.Count} tracks)",
                    TrackClass = group.Key,
                    TrackCount = tracks.Count,
                    OccupiedTracks = 0,
                    Capacity = tracks.Count,
                    IsAutomated = hasAutomation,
                    AutomationMode = automationMode,
                    Tracks = trackDtos
                });
            }

            // Process switchboard cells (classification/staging yard cells)
            var existingClasses = yards.Select(y => y.TrackClass).ToHashSet();
            // Cells are keyed "Staging" or "Yard" to match the node keys, so the filter drops a
            // whole class already built from nodes. For example, if any Yard node exists, no
            // classification yard cells appear.
            foreach (var group in switchboardCells.GroupBy(c => c.TrackClass == OperationalTrackClass.Staging ? "Staging" : "Yard").Where(g => !existingClasses.Contains(g.Key)))
            {
                var yardType = group.Key == "Staging" ? "Staging Yard" : "Classification Yard";
                var cells = group.ToList();

                // A cell without a name falls back to its column, e.g. column 4 gives "Track 4".
                // NodeId carries the cell Id here.
                var trackDtos = cells.Select(c => new StagingYardTrackDto
                {
                    NodeId = c.Id,
                    Name = c.Name ?? $"Track {c.Col}",
                    TrackClass = group.Key,
                    IsOccupied = false,
                    AssignedTrainSymbol = null
                }).ToList();

                // Cell-based yards never report automation, and AutomationMode stays unset.
                yards.Add(new StagingYardDto
                {
                    Id = cells.First().Id,
                    Name = $"{yardType} ({cells.Count} tracks)",
                    TrackClass = group.Key,
                    TrackCount = cells.Count,
                    OccupiedTracks = 0,
                    Capacity = cells.Count,
                    IsAutomated = false,
                    Tracks = trackDtos
                });
            }

            // Since OccupiedTracks is always 0, AvailableTracks equals TotalTracks. For example,
            // yards of 3 and 5 tracks give 8 of each.
            var summary = new StagingYardSummaryDto
            {
                TotalYards = yards.Count,
                TotalTracks = yards.Sum(y => y.TrackCount),
                OccupiedTracks = yards.Sum(y => y.OccupiedTracks),
                AvailableTracks = yards.Sum(y => y.Capacity - y.OccupiedTracks),
                AutomatedYards = yards.Count(y => y.IsAutomated)
            };

            return new ListStagingYardsResult
            {
                Success = true,
                Yards = yards,
                Summary = summary
            };
        }
        catch (Exception ex)
        {
            // The full exception goes only to the log, keyed by layout, while the caller gets a
            // generic message.
            _logger.LogError(ex, "Error listing staging yards for layout {LayoutId}", query.LayoutId);
            return new ListStagingYardsResult
            {
                Success = false,
                ErrorMessage = "An error occurred while listing staging yards"
            };
        }
    }
}
