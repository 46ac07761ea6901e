/*
 * Builds a trainmaster safety scorecard for one layout in the current tenant by loading the
 * matching incidents in one untracked query and then counting them in memory. The tenant id comes
 * from the tenant service, and the window start is now minus the query's day count; both narrow
 * the load. Every figure in the returned DTO is derived from that single list, so an incident
 * dropped by the database filter can't appear in any count.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles;

public partial class GetTrainmasterScorecardQueryHandler : IQueryHandler<GetTrainmasterScorecardQuery, Result<TrainmasterScorecardDto>>
{
    /// <summary>
    /// These are the statuses treated as still open. They are used both in the database filter and
    /// in the in-memory open count, so the two agree.
    /// </summary>
    private static readonly TrainmasterIncidentStatus[] OpenStatuses =
    {
        TrainmasterIncidentStatus.Open,
        TrainmasterIncidentStatus.Acknowledged,
        TrainmasterIncidentStatus.InProgress,
    };

    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetTrainmasterScorecardQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    /// <summary>
    /// Counts the layout's incidents that are open now or were opened or resolved within the
    /// window. Hard HOS violations are the Critical/Major ones; the safety band is Red with any
    /// critical incident open, Amber with any incident open, else Green.
    /// </summary>
    public async Task<Result<TrainmasterScorecardDto>> HandleAsync(
        GetTrainmasterScorecardQuery query,
        CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();
        // With WindowDays 7, the window starts seven days before the current UTC time. With 0, it
        // starts now.
        var since = DateTime.UtcNow.AddDays(-query.WindowDays);
        var incidents = await _context.TrainmasterIncidents
            .AsNoTracking()
            .Where(i => i.OrganizationId == organizationId && i.LayoutId == query.LayoutId
                && (i.OpenedAt >= since || i.ResolvedAt >= since || OpenStatuses.Contains(i.Status)))
            .ToListAsync(cancellationToken);

        var open = incidents.Where(i => OpenStatuses.Contains(i.Status)).ToList();
        // Resolved incidents with no ResolutionMinutes are left out, so the average below never
        // reads a missing value.
        var resolved = incidents.Where(i => i.ResolvedAt >= since && i.ResolutionMinutes.HasValue).ToList();
        var hos = incidents.Where(i => i.SourceKind == TrainmasterIncidentSourceKind.HosViolation && i.OpenedAt >= since).ToList();
        // HOS violations opened in the window that are neither Critical nor Major count as soft
        // warnings. For example, 5 opened with 2 Major gives 2 hard and 3 soft.
        var hosHard = hos.Count(i => i.Severity is IncidentSeverity.Critical or IncidentSeverity.Major);
        var critical = open.Count(i => i.Severity == IncidentSeverity.Critical);

        return Result<TrainmasterScorecardDto>.Success(new TrainmasterScorecardDto
        {
            LayoutId = query.LayoutId,
            EraCode = query.EraCode,
            OpenIncidents = open.Count,
            CriticalOpenIncidents = critical,
            HosHardViolations = hosHard,
            HosSoftWarnings = hos.Count - hosHard,
            OpenEquipmentFailures = open.Count(i => i.SourceKind is TrainmasterIncidentSourceKind.BadOrder or TrainmasterIncidentSourceKind.BrakeTestFailure),
            ResolvedInWindow = resolved.Count,
            AverageResolutionMinutes = resolved.Count > 0 ? resolved.Average(i => i.ResolutionMinutes!.Value) : null,
            SafetyRateBand = critical > 0 ? "Red" : open.Count > 0 ? "Amber" : "Green",
        });
    }
}
