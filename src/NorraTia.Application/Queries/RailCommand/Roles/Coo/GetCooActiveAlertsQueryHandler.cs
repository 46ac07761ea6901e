using NorraTia.Application.Common;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Queries.RailCommand.Roles.Coo;

/// <summary>
/// Builds the operations chief's alert list for the current tenant: one critical alert per division
/// in Alert state, plus one warning when the latest closed operating ratio is at least 80%.
/// </summary>
public class GetCooActiveAlertsQueryHandler(
    IApplicationDbContext context, ITenantService tenantService)
    : IQueryHandler<GetCooActiveAlertsQuery, Result<DTOs.RailCommand.Roles.CooActiveAlertsDto>>
{
    private readonly IApplicationDbContext _context = context;
    private readonly ITenantService _tenantService = tenantService;

    public async Task<Result<DTOs.RailCommand.Roles.CooActiveAlertsDto>> HandleAsync(
        GetCooActiveAlertsQuery query, CancellationToken cancellationToken = default)
    {
        var orgId = _tenantService.CurrentTenantId;
        var now = DateTime.UtcNow;

        // Divisions in ALERT state become division alerts.
        var divisions = await CooDivisionReader.LoadAsync(_context, orgId, 24, cancellationToken);
        var alerts = new List<DTOs.RailCommand.Roles.CooActiveAlertDto>();
        foreach (var d in divisions.Where(d => d.State == DTOs.RailCommand.Roles.CooDivisionState.Alert))
        {
            // The id is built from the division name, so two divisions that share a name give
            // alerts with the same id.
            alerts.Add(new DTOs.RailCommand.Roles.CooActiveAlertDto(
                "division:" + d.Name,
                "SERVICE DISRUPTION",
                $"{d.Name} congestion — on-time {d.OnTimePercent:0.0}% · {d.CapacityUtilizationPct}% capacity",
                DTOs.RailCommand.Roles.CooAlertSeverity.Critical,
                now.AddHours(2)));
        }
        // Financial pressure from the latest operating ratio.
        if (orgId.HasValue)
        {
            // The most recently closed rollup that has a ratio, the same row the KPI tile shows,
            // so an old period's ratio does not raise an alert after a healthier one.
            var opRatio = await _context.RailroadFinancialState.AsNoTracking()
                .Where(f => f.OrganizationId == orgId && f.DeletedAt == null && f.OperatingRatioBasisPoints != null)
                .OrderByDescending(f => f.ClosedAt)
                .Select(f => f.OperatingRatioBasisPoints)
                .FirstOrDefaultAsync(cancellationToken);
            // Basis points: 8000 is 80.00%, so 8250 shows as "82.5%". A null result means no row
            // had a ratio, and then no financial alert is raised.
            if (opRatio is short o && o >= 8000)   // ≥ 80% ratio = pressure
                alerts.Add(new DTOs.RailCommand.Roles.CooActiveAlertDto(
                    "financial:operating-ratio", "FINANCIAL PRESSURE",
                    $"Operating ratio {o / 100m:0.0}% above the 80% line — cost actions needed",
                    DTOs.RailCommand.Roles.CooAlertSeverity.Warning,
                    now.AddDays(1)));
        }

        // A missing tenant is reported as Guid.Empty and not as a failure. In that case the
        // financial check is skipped.
        return Result<DTOs.RailCommand.Roles.CooActiveAlertsDto>.Success(new DTOs.RailCommand.Roles.CooActiveAlertsDto
        {
            OrganizationId = orgId ?? Guid.Empty,
            EraCode = query.EraCode,
            Alerts = alerts,
            LastRefreshUtc = now
        });
    }
}
