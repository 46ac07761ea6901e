/*
 * Answers a detail request for one route event on the engineer cab panel. It resolves the current
 * tenant, loads only the id and type of the matching OperationsEvent row, and builds an
 * EngineerRouteEventDetailDto. The description, cited rules and acknowledgment flag are all
 * derived from the event type. The era code only chooses which rule numbering is cited. A missing
 * tenant or a missing event comes back as a failed Result rather than an exception.
 */
using System.Security.Claims;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles.Engineer;

/// <summary>
/// Full record with cited rules and authority notes for one
/// route event on the engineer cab panel. Backs the event detail modal.
/// Reads the real OperationsEvent row; era flavours the cited
/// rule numbering (flag/stop rule).
/// </summary>
public record GetEngineerRouteEventDetailQuery(
    Guid EventId,
    string EraCode = "Modern") : IQuery<Result<EngineerRouteEventDetailDto>>;

public class GetEngineerRouteEventDetailQueryHandler
    : IQueryHandler<GetEngineerRouteEventDetailQuery, Result<EngineerRouteEventDetailDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetEngineerRouteEventDetailQueryHandler(
        IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<EngineerRouteEventDetailDto>> HandleAsync(
        GetEngineerRouteEventDetailQuery query,
        CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();
        // An empty tenant id stops the request before any database access, so an unscoped query
        // cannot be issued.
        if (organizationId == Guid.Empty)
            return Result<EngineerRouteEventDetailDto>.Failure("No tenant context");

        // Filtering on both organization and id means an event belonging to another tenant is
        // reported as not found. The projection reads only the two columns the DTO needs.
        var ev = await _context.OperationsEvents.AsNoTracking()
            .Where(e => e.OrganizationId == organizationId && e.Id == query.EventId)
            .Select(e => new { e.Id, e.EventType })
            .FirstOrDefaultAsync(cancellationToken);

        if (ev is null)
            return Result<EngineerRouteEventDetailDto>.Failure("Route event not found");

        // Only working-limits begin, working-limits release and speed-restriction events demand
        // acknowledgment. Signal, meet and every other type leave the flag false.
        var ackRequired = ev.EventType is OperationsEventType.WorkingLimitsBegin
            or OperationsEventType.WorkingLimitsRelease
            or OperationsEventType.SpeedRestriction;

        var dto = new EngineerRouteEventDetailDto
        {
            EventId = ev.Id,
            Mp = 0m,
            EventType = ev.EventType.ToString(),
            FullDescription = Describe(ev.EventType),
            Rules = RulesFor(ev.EventType, query.EraCode),
            AcknowledgmentRequired = ackRequired,
            RelatedDocs = new[] { "Timetable Special Instructions", "System Bulletin" }
        };

        return Result<EngineerRouteEventDetailDto>.Success(dto);
    }

    /// <summary>
    /// The discard arm gives a generic prompt to any event type without a specific sentence.
    /// </summary>
    private static string Describe(OperationsEventType type) => type switch
    {
        OperationsEventType.Signal =>
            "Signal indication changed ahead — govern movement by the most restrictive aspect displayed.",
        OperationsEventType.SpeedRestriction =>
            "Temporary speed restriction in effect through the limits. Do not exceed the posted speed.",
        OperationsEventType.Meet =>
            "Opposing or converging route lined — be prepared to meet at the designated point.",
        OperationsEventType.WorkingLimitsBegin =>
            "Working limits granted to roadway workers. Do not foul the limits without permission.",
        OperationsEventType.WorkingLimitsRelease =>
            "Working limits released. Resume normal authority for the territory.",
        _ => "Route action required."
    };

    private static IReadOnlyList<string> RulesFor(OperationsEventType type, string eraCode)
    {
        // The comparison is exact and case-sensitive. Only "Steam" and "Transition" select the
        // older numbering, so "steam", "Modern" or any other value gets GCOR citations. For
        // example, "Steam" with a SpeedRestriction yields "Rule 90 (slow speed)", while "Modern"
        // yields the two GCOR 6.x entries.
        var gcor = eraCode != "Steam" && eraCode != "Transition";
        return type switch
        {
            OperationsEventType.WorkingLimitsBegin or OperationsEventType.WorkingLimitsRelease =>
                gcor ? new[] { "GCOR 5.3 (flag protection)", "On-Track Safety rules" }
                     : new[] { "Rule 99 (flag protection)" },
            OperationsEventType.SpeedRestriction =>
                gcor ? new[] { "GCOR 6.27", "GCOR 6.21 (speed restrictions)" }
                     : new[] { "Rule 90 (slow speed)" },
            _ =>
                gcor ? new[] { "GCOR 9.1 (signal aspects)" }
                     : new[] { "Rule 281 (clear)" }
        };
    }
}
