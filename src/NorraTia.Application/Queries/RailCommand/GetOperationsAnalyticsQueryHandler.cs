/*
 * Builds an operations analytics summary for one layout owned by the current tenant, returning
 * null when there is no tenant or the layout is missing or soft-deleted. The optional period start
 * from GetPeriodStart filters both sessions (by start time) and events (by creation time). The
 * loaded session ids drive the participant queries and the per-session event counts. One filtered
 * events query is reused for per-type totals, per-session counts and the top source nodes, and the
 * results are then joined in memory into the returned DTO.
 */
using Microsoft.EntityFrameworkCore;

using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand;

public class GetOperationsAnalyticsQueryHandler
    : IQueryHandler<GetOperationsAnalyticsQuery, OperationsAnalyticsDto>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetOperationsAnalyticsQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<OperationsAnalyticsDto> HandleAsync(
        GetOperationsAnalyticsQuery query,
        CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.CurrentTenantId;
        // A missing or empty tenant yields null despite the non-nullable return type, so callers
        // must check for null.
        if (tenantId == null || tenantId == Guid.Empty)
            return null!;

        // Verify layout belongs to tenant
        var layoutExists = await _context.Layouts
            .AnyAsync(l => l.Id == query.LayoutId
                && l.OrganizationId == tenantId.Value
                && l.DeletedAt == null, cancellationToken);

        // The later session and event queries filter only by layout and organization, so this
        // existence check is what rejects layouts that are soft-deleted or owned by another
        // tenant.
        if (!layoutExists)
            return null!;

        // GetPeriodStart reads the clock on its own, so PeriodEnd (now) can be a few ticks later
        // than the instant the period was measured from.
        var periodStart = GetPeriodStart(query.TimePeriod);
        var now = DateTime.UtcNow;

        // Get sessions for this layout in time period
        var sessionsQuery = _context.OpsSessions
            .Where(s => s.LayoutId == query.LayoutId
                && s.OrganizationId == tenantId.Value);

        // A null start means no lower bound, so the "all time" case skips this filter.
        if (periodStart.HasValue)
            sessionsQuery = sessionsQuery.Where(s => s.StartedAtUtc >= periodStart.Value);

        // Sessions are ordered newest first because the DTO step takes the first 20 as the recent
        // sessions.
        var sessions = await sessionsQuery
            .OrderByDescending(s => s.StartedAtUtc)
            .ToListAsync(cancellationToken);

        // EF translates Contains on this list into an IN filter; with no sessions, the participant
        // and per-session event queries match nothing and the counts come back as zero.
        var sessionIds = sessions.Select(s => s.Id).ToList();

        // Get participant counts per session
        var participantCounts = await _context.OpsSessionParticipants
            .Where(p => sessionIds.Contains(p.OpsSessionId))
            .GroupBy(p => p.OpsSessionId)
            .Select(g => new { SessionId = g.Key, Count = g.Count() })
            .ToListAsync(cancellationToken);

        // Get unique participants count
        var uniqueParticipants = await _context.OpsSessionParticipants
            .Where(p => sessionIds.Contains(p.OpsSessionId))
            .Select(p => p.UserId)
            .Distinct()
            .CountAsync(cancellationToken);

        // Get event counts per event type
        var eventsQuery = _context.OperationsEvents
            .Where(e => e.LayoutId == query.LayoutId
                && e.OrganizationId == tenantId.Value);

        // Events are bounded by their own CreatedAt, not by their session's start, so the period
        // filters events and sessions independently.
        if (periodStart.HasValue)
            eventsQuery = eventsQuery.Where(e => e.CreatedAt >= periodStart.Value);

        var eventsByType = await eventsQuery
            .GroupBy(e => e.EventType)
            .Select(g => new { EventType = g.Key, Count = g.Count() })
            .ToListAsync(cancellationToken);

        // This sum is the denominator for the breakdown percentages; the decimal cast there avoids
        // integer division, e.g. 3 of 8 events gives 3/8*100 = 37.5, and a zero total yields 0
        // rather than dividing by zero.
        var totalEvents = eventsByType.Sum(e => e.Count);

        // Get event counts per session
        var eventCountsPerSession = await eventsQuery
            .Where(e => e.SessionId != null && sessionIds.Contains(e.SessionId.Value))
            .GroupBy(e => e.SessionId!.Value)
            .Select(g => new
            {
                SessionId = g.Key,
                Total = g.Count(),
                TrainMoves = g.Count(e => e.EventType == OperationsEventType.TrainMoved)
            })
            .ToListAsync(cancellationToken);

        // Get busiest nodes (where most events originate)
        var busiestNodes = await eventsQuery
            .Where(e => e.SourceNodeId != null)
            .GroupBy(e => e.SourceNodeId!.Value)
            .Select(g => new { NodeId = g.Key, Count = g.Count() })
            .OrderByDescending(g => g.Count)
            .Take(10)
            .ToListAsync(cancellationToken);

        // busiestNodes holds at most 10 nodes, ranked by how many period events name them as
        // source; events without a source node are excluded, and the ids fetch names in one query.
        var busiestNodeIds = busiestNodes.Select(n => n.NodeId).ToList();

        // Get node names for busiest nodes
        var nodeNames = await _context.LayoutGraphNodes
            .Where(n => busiestNodeIds.Contains(n.Id))
            .Select(n => new { n.Id, n.Name, n.NodeType })
            .ToListAsync(cancellationToken);

        // Build sessions DTO
        var sessionDtos = sessions.Take(20).Select(s =>
        {
            // Both lookups scan the in-memory lists; a session with no matching row gets zero
            // counts through the null-coalescing below.
            var eventData = eventCountsPerSession.FirstOrDefault(e => e.SessionId == s.Id);
            var participants = participantCounts.FirstOrDefault(p => p.SessionId == s.Id);
            // A session that is still open is measured up to the current time, e.g. started 10:00
            // and completed 11:30 gives 90.0 minutes.
            var duration = s.CompletedAtUtc.HasValue
                ? (s.CompletedAtUtc.Value - s.StartedAtUtc).TotalMinutes
                : (DateTime.UtcNow - s.StartedAtUtc).TotalMinutes;

            // Math.Round on a double defaults to round-half-to-even, so a midpoint such as 2.25
            // rounds to 2.2.
            return new SessionSummaryDto
            {
                SessionId = s.Id,
                SessionName = s.SessionName,
                Status = s.Status.ToString(),
                StartedAtUtc = s.StartedAtUtc,
                CompletedAtUtc = s.CompletedAtUtc,
                DurationMinutes = Math.Round(duration, 1),
                ParticipantCount = participants?.Count ?? 0,
                EventCount = eventData?.Total ?? 0,
                TrainMoveCount = eventData?.TrainMoves ?? 0,
                Era = s.Era
            };
        }).ToList();

        // Build event breakdown DTO
        var eventBreakdown = eventsByType
            .OrderByDescending(e => e.Count)
            .Select(e => new EventTypeBreakdownDto
            {
                EventType = FormatEventType(e.EventType),
                Count = e.Count,
                Percentage = totalEvents > 0
                    ? Math.Round((decimal)e.Count / totalEvents * 100, 1)
                    : 0
            })
            .ToList();

        // Build busiest nodes DTO
        var busiestNodeDtos = busiestNodes.Select(bn =>
        {
            // A node id with no row in LayoutGraphNodes still appears, labelled "Unknown" for both
            // name and type.
            var nodeName = nodeNames.FirstOrDefault(n => n.Id == bn.NodeId);
            return new BusiestNodeDto
            {
                NodeId = bn.NodeId,
                NodeName = nodeName?.Name ?? "Unknown",
                NodeType = nodeName?.NodeType.ToString() ?? "Unknown",
                EventCount = bn.Count
            };
        }).ToList();

        // Calculate averages
        var completedSessions = sessions.Where(s => s.CompletedAtUtc.HasValue).ToList();
        // Only completed sessions count toward the average, unlike the per-session durations,
        // which include open ones; e.g. completed sessions of 30 and 90 minutes average 60.0, and
        // with none the result is 0.
        var avgDuration = completedSessions.Count > 0
            ? completedSessions.Average(s =>
                (s.CompletedAtUtc!.Value - s.StartedAtUtc).TotalMinutes)
            : 0;

        // Each per-type total filters the grouped counts, so an event type absent from the period
        // sums to 0; ActiveSessions counts by status rather than by a missing completion time.
        return new OperationsAnalyticsDto
        {
            TotalSessions = sessions.Count,
            CompletedSessions = completedSessions.Count,
            ActiveSessions = sessions.Count(s => s.Status == OpsSessionStatus.Active),
            AverageSessionDurationMinutes = Math.Round(avgDuration, 1),
            TotalEvents = totalEvents,
            TotalTrainMoves = eventsByType
                .Where(e => e.EventType == OperationsEventType.TrainMoved)
                .Sum(e => e.Count),
            TotalTurnoutsThrown = eventsByType
                .Where(e => e.EventType == OperationsEventType.TurnoutThrown)
                .Sum(e => e.Count),
            TotalSignalChanges = eventsByType
                .Where(e => e.EventType == OperationsEventType.SignalChanged)
                .Sum(e => e.Count),
            TotalEmergencyStops = eventsByType
                .Where(e => e.EventType == OperationsEventType.EmergencyStop)
                .Sum(e => e.Count),
            UniqueParticipants = uniqueParticipants,
            RecentSessions = sessionDtos,
            EventBreakdown = eventBreakdown,
            BusiestNodes = busiestNodeDtos,
            TimePeriod = query.TimePeriod,
            PeriodStart = periodStart,
            PeriodEnd = now
        };
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so "7D", null or any other value falls through to
    /// null, meaning no lower bound.
    /// </summary>
    private static DateTime? GetPeriodStart(string timePeriod) => timePeriod switch
    {
        "7d"  => DateTime.UtcNow.AddDays(-7),
        "30d" => DateTime.UtcNow.AddDays(-30),
        "90d" => DateTime.UtcNow.AddDays(-90),
        _ => null // no limit
    };

    /// <summary>
    /// Enum values not listed here fall back to the member name from ToString.
    /// </summary>
    private static string FormatEventType(OperationsEventType eventType) => eventType switch
    {
        OperationsEventType.TurnoutThrown     => "Turnout Thrown",
        OperationsEventType.BlockOccupied     => "Block Occupied",
        OperationsEventType.BlockCleared      => "Block Cleared",
        OperationsEventType.SignalChanged     => "Signal Changed",
        OperationsEventType.RouteSet          => "Route Set",
        OperationsEventType.RouteReleased     => "Route Released",
        OperationsEventType.TrainMoved        => "Train Moved",
        OperationsEventType.TrainStopped      => "Train Stopped",
        OperationsEventType.ScheduleStarted   => "Schedule Started",
        OperationsEventType.ScheduleCompleted => "Schedule Completed",
        OperationsEventType.EmergencyStop     => "Emergency Stop",
        OperationsEventType.SessionStarted    => "Session Started",
        OperationsEventType.SessionEnded      => "Session Ended",
        OperationsEventType.TrainCoupled      => "Train Coupled",
        OperationsEventType.TrainUncoupled    => "Train Uncoupled",
        OperationsEventType.FunctionActivated => "Function Activated",
        OperationsEventType.ClockChanged      => "Clock Changed",
        OperationsEventType.TrainPlaced       => "Train Placed",
        OperationsEventType.TrainRemoved      => "Train Removed",
        OperationsEventType.OfflineSync       => "Offline Sync",
        _ => eventType.ToString()
    };
}
