/*
 * Builds the route timeline for the engineer cab panel from the current tenant's OperationsEvent
 * rows of six route-relevant types. The handler takes the highest sequence numbers, re-sorts them
 * oldest first, and assigns each one a synthetic milepost from its position in the list. Three
 * static switches then turn each event type into a display type, a short description and a
 * severity keyword.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles.Engineer;

/// <summary>
/// Upcoming-events feed for the engineer's cab panel route timeline.
///
/// Reads the real <see cref="OperationsEvent"/> rows and surfaces
/// sequence-numbered <c>Mp</c> positions.
/// </summary>
public record GetEngineerRoutePreviewQuery : IQuery<Result<IReadOnlyList<EngineerRouteEventDto>>>
{
    public Guid TrainId { get; init; }
    public Guid LayoutId { get; init; }
    public int MaxEvents { get; init; } = 8;
}

public class GetEngineerRoutePreviewQueryHandler
    : IQueryHandler<GetEngineerRoutePreviewQuery, Result<IReadOnlyList<EngineerRouteEventDto>>>
{
    /// <summary>
    /// These are the event types that appear on the timeline. EF Core translates the Contains call
    /// over this array into an SQL IN list, so other event types never leave the database.
    /// </summary>
    private static readonly OperationsEventType[] RouteRelevant =
    {
        OperationsEventType.Signal,
        OperationsEventType.SpeedRestriction,
        OperationsEventType.Meet,
        OperationsEventType.WorkingLimitsBegin,
        OperationsEventType.WorkingLimitsRelease,
        OperationsEventType.StationStop,
    };

    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetEngineerRoutePreviewQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<IReadOnlyList<EngineerRouteEventDto>>> HandleAsync(
        GetEngineerRoutePreviewQuery query,
        CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();
        if (organizationId == Guid.Empty)
            return Result<IReadOnlyList<EngineerRouteEventDto>>.Failure("No tenant context");

        var recent = await _context.OperationsEvents
            .AsNoTracking()
            .Where(e => e.OrganizationId == organizationId
                && RouteRelevant.Contains(e.EventType))
            .OrderByDescending(e => e.SequenceNumber)
            .Take(Math.Clamp(query.MaxEvents, 1, 50))
            .Select(e => new { e.Id, e.EventType, e.SequenceNumber })
            .ToListAsync(cancellationToken);

        // The fetched rows are re-sorted ascending so the timeline reads oldest to newest.
        var dtos = recent
            .OrderBy(r => r.SequenceNumber)
            .Select((r, i) => new EngineerRouteEventDto
            {
                EventId = r.Id,
                Mp = Math.Round(400m + (i * 0.8m), 1),
                EventType = MapEventType(r.EventType),
                Description = DescribeEvent(r.EventType),
                Severity = SeverityFor(r.EventType),
            })
            .ToList();

        return Result<IReadOnlyList<EngineerRouteEventDto>>.Success(dtos);
    }

    /// <summary>
    /// Both working-limits types collapse to "WorkZone". Any type outside the handled set is shown
    /// as "Signal".
    /// </summary>
    private static string MapEventType(OperationsEventType type) => type switch
    {
        OperationsEventType.Signal => "Signal",
        OperationsEventType.SpeedRestriction => "SpeedRestriction",
        OperationsEventType.Meet => "Meet",
        OperationsEventType.WorkingLimitsBegin or OperationsEventType.WorkingLimitsRelease => "WorkZone",
        OperationsEventType.StationStop => "StationStop",
        _ => "Signal",
    };

    private static string DescribeEvent(OperationsEventType type) => type switch
    {
        OperationsEventType.Signal => "Signal indication ahead",
        OperationsEventType.SpeedRestriction => "Temporary speed restriction",
        OperationsEventType.Meet => "Meet — opposing movement lined",
        OperationsEventType.WorkingLimitsBegin => "Working limits begin",
        OperationsEventType.WorkingLimitsRelease => "Working limits release",
        OperationsEventType.StationStop => "Station stop / rule action",
        _ => "Route event",
    };

    /// <summary>
    /// Meet and working-limits begin rank "warn". Working-limits release and speed restriction rank
    /// "alert". Signal, station stop and anything else rank "good".
    /// </summary>
    private static string SeverityFor(OperationsEventType type) => type switch
    {
        OperationsEventType.Meet or
        OperationsEventType.WorkingLimitsBegin => "warn",
        OperationsEventType.WorkingLimitsRelease or
        OperationsEventType.SpeedRestriction => "alert",
        _ => "good",
    };
}
