using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles;

/// <summary>
/// Lists currently-assigned crew members who have been on duty past the
/// soft HOS threshold, ranked by time on duty so the dispatcher sees the
/// longest-serving crews at the top of the stack. Threshold-aware so the
/// dispatcher sees the same soft/hard cut-offs they configured under
/// Settings (rather than hard-coded constants).
/// </summary>
public class GetHosRiskCrewsQueryHandler
    : IQueryHandler<GetHosRiskCrewsQuery, Result<IReadOnlyList<HosRiskCrewDto>>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetHosRiskCrewsQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<IReadOnlyList<HosRiskCrewDto>>> HandleAsync(
        GetHosRiskCrewsQuery query,
        CancellationToken cancellationToken = default)
    {
        // With no tenant resolved, the screen gets an empty list rather than a failure, so no
        // organisation's crews are ever read without a tenant.
        var organizationId = _tenantService.GetCurrentTenantId();
        if (organizationId == Guid.Empty)
            return Result<IReadOnlyList<HosRiskCrewDto>>.Success(Array.Empty<HosRiskCrewDto>());

        var thresholds = await IncidentThresholdLookup.ResolveForEraAsync(
            _context, query.EraCode, organizationId, cancellationToken);

        // Two thresholds drive this screen. Anything past the soft cut-off
        // ends up on the list with RiskLevel=Soft, and once past the hard
        // cut-off it is reported as RiskLevel=Hard.
        var softMinutes = (double)IncidentThresholdLookup.Get(
            thresholds, IncidentThresholdKey.SoftHosWindow);
        var hardMinutes = (double)IncidentThresholdLookup.Get(
            thresholds, IncidentThresholdKey.HardHosWindow);
        // Filtering on the assignment start time in the database means only crews already past the
        // soft cut-off are loaded. For example, a 600-minute soft window at 20:00 UTC keeps
        // assignments made at or before 10:00 UTC.
        var softCutoffUtc = DateTime.UtcNow.AddMinutes(-softMinutes);

        // Active assignments only.
        var assignments = await _context.CrewAssignments
            .AsNoTracking()
            .Where(a => a.OrganizationId == organizationId
                        && a.DeletedAt == null
                        && a.Status == CrewAssignmentStatus.Assigned
                        && a.AssignedAtUtc <= softCutoffUtc)
            .Select(a => new
            {
                a.Id,
                CrewMemberId = a.CrewMemberId,
                TrainId = a.TrainId,
                a.AssignedAtUtc,
                CrewName = a.CrewMember.Name,
                a.CrewMember.Callsign,
                Territories = a.CrewMember.QualifiedTerritories
            })
            .ToListAsync(cancellationToken);

        // Now is taken a second time, after the query, so on-duty minutes can be slightly above
        // the value used for the cut-off. Rows are never dropped by this difference.
        var now = DateTime.UtcNow;
        // A blank or whitespace territory means no territory filter. Otherwise the trimmed value
        // is matched case-insensitively in memory.
        var territoryFilter = string.IsNullOrWhiteSpace(query.Territory)
            ? null
            : query.Territory.Trim();

        var dtos = assignments
            .Where(r => territoryFilter is null
                     || r.Territories.Contains(territoryFilter, StringComparer.OrdinalIgnoreCase))
            .Select(r =>
            {
                var onDutyMinutes = (now - r.AssignedAtUtc).TotalMinutes;
                // Reaching exactly the hard window counts as Hard. Everything else here already
                // passed the soft cut-off, so it is Soft.
                var riskLevel = onDutyMinutes >= hardMinutes ? "Hard" : "Soft";
                return new HosRiskCrewDto
                {
                    CrewAssignmentId = r.Id,
                    CrewMemberId = r.CrewMemberId,
                    CrewName = r.CrewName,
                    Callsign = r.Callsign,
                    TrainId = r.TrainId,
                    OnDutySinceUtc = r.AssignedAtUtc,
                    OnDutyMinutes = Math.Round(onDutyMinutes, 1),
                    RiskLevel = riskLevel,
                    QualifiedTerritories = r.Territories.ToList()
                };
            })
            .OrderByDescending(r => r.OnDutyMinutes)
            .ToList();

        // Ordering uses the rounded minutes, so assignments within a tenth of a minute of each
        // other may appear in either order.
        return Result<IReadOnlyList<HosRiskCrewDto>>.Success(dtos);
    }
}
