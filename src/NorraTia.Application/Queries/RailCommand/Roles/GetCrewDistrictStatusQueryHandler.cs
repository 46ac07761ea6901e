using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles;

/// <summary>
/// Maps every enabled crew change point of the tenant's layout to a roster-display
/// shape — on-duty / rest / available / at-risk counts, severity classification,
/// crew-fill % — so the Roster page's district table works from real data.
///
/// A crew member belongs to a district when the district's name appears in their
/// qualified territories. A member with an active assignment counts as on duty,
/// and is HOS-at-risk once their earliest active assignment is older than the
/// era's HOS alert threshold; otherwise their roster status decides whether they
/// count as resting or available.
/// </summary>
public class GetCrewDistrictStatusQueryHandler
    : IQueryHandler<GetCrewDistrictStatusQuery, Result<IReadOnlyList<CrewDistrictStatusDto>>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetCrewDistrictStatusQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<IReadOnlyList<CrewDistrictStatusDto>>> HandleAsync(
        GetCrewDistrictStatusQuery query,
        CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();
        // With no resolved tenant, return an empty list rather than querying across organizations.
        if (organizationId == Guid.Empty)
        {
            return Result<IReadOnlyList<CrewDistrictStatusDto>>.Success(Array.Empty<CrewDistrictStatusDto>());
        }

        var thresholds = await IncidentThresholdLookup.ResolveForEraAsync(
            _context, query.EraCode, organizationId, cancellationToken);
        var hosThresholdMinutes = (double)IncidentThresholdLookup.Get(
            thresholds, IncidentThresholdKey.HosAlertMinutes);

        // Districts = active change points in this tenant / layout.
        var districts = await _context.CrewChangePoints
            .AsNoTracking()
            .Where(p => p.OrganizationId == organizationId
                     && p.DeletedAt == null
                     && p.LayoutId == query.LayoutId
                     && p.IsEnabled)
            .Select(p => new
            {
                p.Id,
                p.Name,
                p.StationName,
            })
            .OrderBy(p => p.Name)
            .ToListAsync(cancellationToken);

        // Without districts there is nothing to report, so the crew and assignment queries are
        // skipped.
        if (districts.Count == 0)
        {
            return Result<IReadOnlyList<CrewDistrictStatusDto>>.Success(Array.Empty<CrewDistrictStatusDto>());
        }

        // Pass 1 — roster statuses and territories of every non-deleted crew member.
        var crew = await _context.CrewMembers
            .AsNoTracking()
            .Where(c => c.OrganizationId == organizationId && c.DeletedAt == null)
            .Select(c => new { c.Id, c.Status, c.QualifiedTerritories })
            .ToListAsync(cancellationToken);

        // Pass 2 — active assignments: who is on a shift right now and the
        // earliest start among their active assignments.
        var assignments = await _context.CrewAssignments
            .AsNoTracking()
            .Where(a => a.OrganizationId == organizationId
                     && a.DeletedAt == null
                     && a.Status == CrewAssignmentStatus.Active)
            .Select(a => new { a.CrewMemberId, a.AssignedAtUtc })
            .ToListAsync(cancellationToken);

        // One clock reading is shared by every district so all at-risk checks use the same
        // instant.
        var now = DateTime.UtcNow;
        // One entry per crew member with the minimum AssignedAtUtc, so a member with several
        // active assignments is counted once per district.
        var atPointArrival = assignments
            .GroupBy(a => a.CrewMemberId)
            .ToDictionary(
                g => g.Key,
                g => g.Min(a => a.AssignedAtUtc));

        var result = new List<CrewDistrictStatusDto>(districts.Count);
        foreach (var d in districts)
        {
            var onDuty = 0;
            var rest = 0;
            var hosAtRisk = 0;
            var available = 0;

            // Crew members qualified for this district's territory.
            var members = crew
                .Where(c => System.Linq.Enumerable.Contains(
                    c.QualifiedTerritories, d.Name, StringComparer.OrdinalIgnoreCase))
                .ToList();

            foreach (var member in members)
            {
                // An active assignment outranks the roster status, so a member marked Rest or
                // Available who holds an active assignment counts only as on duty. Members with
                // neither an assignment nor Rest/Available status fall into no bucket.
                if (atPointArrival.TryGetValue(member.Id, out var arrival))
                {
                    onDuty++;
                    // The comparison is inclusive: a shift exactly at the threshold already counts
                    // as at risk. The earliest assignment start is used, so overlapping
                    // assignments cannot hide a long shift.
                    if ((now - arrival).TotalMinutes >= hosThresholdMinutes)
                    {
                        hosAtRisk++;
                    }
                }
                else if (member.Status == CrewStatus.Rest)
                {
                    rest++;
                }
                else if (member.Status == CrewStatus.Available)
                {
                    available++;
                }
            }

            var denominator = onDuty + available;
            // Fill is on-duty over on-duty plus available; resting and other-status members are
            // left out. Example: 3 on duty and 1 available gives 75; no one on duty or available
            // gives 0 instead of dividing by zero.
            var fillPct = denominator == 0 ? 0 : (int)Math.Round(100.0 * onDuty / denominator);

            // Any at-risk member makes the district Alert regardless of other counts; Warn means
            // crew is working with no one left available.
            var severity = hosAtRisk > 0
                ? "Alert"
                : onDuty > 0 && available == 0
                    ? "Warn"
                    : "None";

            result.Add(new CrewDistrictStatusDto
            {
                CrewChangePointId = d.Id,
                LayoutId = query.LayoutId,
                Name = d.Name,
                StationName = d.StationName,
                OnDuty = onDuty,
                Rest = rest,
                HosAtRisk = hosAtRisk,
                Available = available,
                CrewFillPct = fillPct,
                Severity = severity,
            });
        }

        return Result<IReadOnlyList<CrewDistrictStatusDto>>.Success(result);
    }
}
