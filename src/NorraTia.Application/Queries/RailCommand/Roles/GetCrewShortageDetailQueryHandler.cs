/*
 * Builds a crew-shortage summary for one crew change point in the current tenant. HandleAsync
 * loads the point, the era's HOS soft and hard limits, the tenant's crew members and their active
 * assignments. It filters crews to those qualified for the point's name and counts them as on duty
 * or available. On-duty crews past the soft limit are listed as at risk. The three static helpers
 * then turn the on-duty, available, at-risk and shortfall counts into a magnitude label,
 * root-cause sentences and recommended actions.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles;

/// <summary>
/// Drill-in for a specific crew district, keyed on CrewChangePoint.
/// The district roster is the set of crew members qualified for the district's territory.
///
/// On-duty = rostered crews with an active crew assignment.
/// HOS-risk = on-duty crews with HOS elapsed ≥ soft limit. Elapsed time is
/// derived from CrewAssignment.AssignedAtUtc.
/// </summary>
public class GetCrewShortageDetailQueryHandler
    : IQueryHandler<GetCrewShortageDetailQuery, Result<CrewShortageDetailDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetCrewShortageDetailQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<CrewShortageDetailDto>> HandleAsync(
        GetCrewShortageDetailQuery query,
        CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();
        // With no tenant resolved, the result is a success carrying a null value, not a failure,
        // so callers must handle a null DTO.
        if (organizationId == Guid.Empty)
        {
            return Result<CrewShortageDetailDto>.Success(null);
        }

        // The point must belong to the tenant and not be soft-deleted; a wrong tenant, a deleted
        // point or an unknown id all produce the same "not found" failure.
        var district = await _context.CrewChangePoints
            .AsNoTracking()
            .Where(p => p.OrganizationId == organizationId
                && p.DeletedAt == null
                && p.Id == query.CrewChangePointId)
            .Select(p => new
            {
                p.Id,
                p.LayoutId,
                p.Name,
                p.StationName,
            })
            .FirstOrDefaultAsync(cancellationToken);

        if (district == null)
        {
            return Result<CrewShortageDetailDto>.Failure("Crew district not found");
        }

        // Thresholds are looked up by the query's era code for this organization; the soft and
        // hard HOS limits read from them are in minutes.
        var thresholds = await IncidentThresholdLookup.ResolveForEraAsync(
            _context, query.EraCode, organizationId, cancellationToken);

        // The limits are cast to double so they compare directly with TimeSpan.TotalMinutes below.
        var softMinutes = (double)IncidentThresholdLookup.Get(thresholds, IncidentThresholdKey.HosSoftMinutes);
        var hardMinutes = (double)IncidentThresholdLookup.Get(thresholds, IncidentThresholdKey.HosHardMinutes);

        // District roster: crew members qualified for this district's territory.
        // Active assignments drive the on-duty count and HOS elapsed time.
        var rosterCrews = await _context.CrewMembers
            .AsNoTracking()
            .Where(c => c.OrganizationId == organizationId && c.DeletedAt == null)
            .Select(c => new { c.Id, c.Name, c.Callsign, c.Status, c.QualifiedTerritories })
            .ToListAsync(cancellationToken);

        // Territory matching happens in memory after loading every non-deleted crew member of the
        // tenant, and compares the district's Name (not StationName) case-insensitively.
        var rosterForDistrict = rosterCrews
            .Where(c => c.QualifiedTerritories.Contains(district.Name, StringComparer.OrdinalIgnoreCase))
            .ToList();

        // Every active assignment in the tenant is loaded, not only those of rostered crews; the
        // roster loop ignores the rest.
        var onDutyByCrewId = await _context.CrewAssignments
            .AsNoTracking()
            .Where(a => a.OrganizationId == organizationId
                && a.DeletedAt == null
                && a.Status == (int)CrewAssignmentStatus.Active)
            .Select(a => new { a.Id, a.CrewMemberId, a.TrainId, a.AssignedAtUtc })
            .ToListAsync(cancellationToken);

        // For a crew with several active assignments, the one with the earliest AssignedAtUtc is
        // kept, so elapsed time runs from that assignment.
        var latestAssignByCrew = onDutyByCrewId
            .GroupBy(a => a.CrewMemberId)
            .Select(g => g.OrderBy(a => a.AssignedAtUtc).First())
            .ToDictionary(a => a.CrewMemberId);

        var roster = rosterForDistrict;

        // Taking the clock once measures every crew against the same instant.
        var now = DateTime.UtcNow;
        var onDutyCount = 0;
        var availableCount = 0;
        var atRisk = new List<HosRiskCrewDto>();

        foreach (var crew in roster)
        {
            // A crew with an active assignment counts as on duty whatever its Status value.
            if (latestAssignByCrew.TryGetValue(crew.Id, out var assign))
            {
                onDutyCount++;
                // For example, assigned at 10:00 and now 20:30 gives 630 minutes; with a soft
                // limit of 600 and a hard limit of 720 the crew is listed with RiskLevel "Soft".
                var elapsedMinutes = (now - assign.AssignedAtUtc).TotalMinutes;
                if (elapsedMinutes >= softMinutes)
                {
                    atRisk.Add(new HosRiskCrewDto
                    {
                        CrewAssignmentId = assign.Id,
                        CrewMemberId = crew.Id,
                        CrewName = crew.Name,
                        Callsign = crew.Callsign,
                        TrainId = assign.TrainId,
                        OnDutySinceUtc = assign.AssignedAtUtc,
                        OnDutyMinutes = Math.Round(elapsedMinutes, 1),
                        RiskLevel = elapsedMinutes >= hardMinutes ? "Hard" : "Soft",
                        QualifiedTerritories = crew.QualifiedTerritories.ToList(),
                    });
                }
            }
            else if (crew.Status == CrewStatus.Available)
            {
                availableCount++;
            }
        }

        // At-risk crews are sorted longest on duty first.
        atRisk = atRisk.OrderByDescending(r => r.OnDutyMinutes).ToList();

        // Example: 3 at-risk crews and 1 available crew give a shortfall of 2; zero or a negative
        // value means the bench covers every at-risk crew.
        var shortfall = atRisk.Count - availableCount;
        var shortageMagnitude = DeriveShortageMagnitude(shortfall, atRisk.Count);
        var rootCauses = DeriveRootCauses(onDutyCount, availableCount, atRisk.Count, shortfall);
        var recommendedActions = DeriveRecommendedActions(shortfall, atRisk.Count);

        var dto = new CrewShortageDetailDto
        {
            CrewChangePointId = district.Id,
            LayoutId = district.LayoutId,
            DistrictName = district.Name,
            StationName = district.StationName,
            OnDuty = onDutyCount,
            Available = availableCount,
            HosAtRisk = atRisk.Count,
            ShortageMagnitude = shortageMagnitude,
            AtRiskCrews = atRisk,
            RootCauses = rootCauses,
            RecommendedActions = recommendedActions,
        };

        return Result<CrewShortageDetailDto>.Success(dto);
    }

    /// <summary>
    /// With shortfall 2 the label is "2 short"; with shortfall at most 0 it is "at-risk covered" if
    /// any crew is at risk, otherwise "balanced".
    /// </summary>
    private static string DeriveShortageMagnitude(int shortfall, int atRiskCount)
        => shortfall > 0
            ? $"{shortfall} short"
            : atRiskCount > 0
                ? "at-risk covered"
                : "balanced";

    /// <summary>
    /// Each check adds its sentence independently, so several causes can appear together. The "no
    /// relief" cause can appear even with nobody at risk. The balanced message is added only when
    /// no other cause applied.
    /// </summary>
    private static List<string> DeriveRootCauses(
        int onDutyCount, int availableCount, int atRiskCount, int shortfall)
    {
        var rootCauses = new List<string>();

        if (atRiskCount > 0)
        {
            // The plural "s" is dropped when exactly one crew is at risk.
            rootCauses.Add($"{atRiskCount} crew{(atRiskCount == 1 ? "" : "s")} at or beyond the HOS soft line.");
        }

        if (availableCount == 0 && onDutyCount > 0)
        {
            rootCauses.Add("No rested relief crew available on the bench for this district.");
        }

        if (shortfall > 0)
        {
            rootCauses.Add($"Relief shortfall of {shortfall} — bench cannot cover the at-risk crews.");
        }

        if (rootCauses.Count == 0)
        {
            rootCauses.Add("District is balanced — relief bench covers current on-duty crews.");
        }

        return rootCauses;
    }

    /// <summary>
    /// The branches are exclusive: a positive shortfall takes precedence over at-risk crews, and
    /// "Acknowledge" is returned only when there is neither.
    /// </summary>
    private static List<string> DeriveRecommendedActions(int shortfall, int atRiskCount)
    {
        var actions = new List<string>();

        if (shortfall > 0)
        {
            // Escalation order: reassign → overtime → override with audit.
            actions.Add("Reassign crew district");
            actions.Add("Authorize overtime");
            actions.Add("Override HOS-soft-limit (with audit)");
        }
        else if (atRiskCount > 0)
        {
            // Bench covers the at-risk crews, but HOS-risk is present.
            actions.Add("Set crew-call window");
            actions.Add("Reassign crew district");
        }
        else
        {
            // Fully balanced.
            actions.Add("Acknowledge");
        }

        return actions;
    }
}
