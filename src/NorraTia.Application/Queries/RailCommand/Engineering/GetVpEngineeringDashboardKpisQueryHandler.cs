/*
 * Builds the VP engineering dashboard figures for the current tenant: track quality from each
 * state's newest TQI score, active sites at or above the site SPT flaw threshold, budget and spend
 * of capital programs in execution, and counts of open work windows and the gangs assigned to
 * them. Threshold lookup goes through the resolver in two steps, first the default era id for
 * feet, then that era's thresholds keyed by band. Each section reads the database with its own
 * query and the rest is computed in memory, returning Success unless a call throws.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Engineering;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Engineering;

public class GetVpEngineeringDashboardKpisQueryHandler
    : IQueryHandler<GetVpEngineeringDashboardKpisQuery, Result<VpEngineeringKpisDto>>
{
    private const decimal FeetPerMile = 5280m;

    /// <summary>
    /// Statuses treated as open; the three per-status window counts in the result come only from
    /// windows filtered by these.
    /// </summary>
    private static readonly WorkWindowStatus[] OpenStatuses =
    {
        WorkWindowStatus.Requested,
        WorkWindowStatus.Authorized,
        WorkWindowStatus.InProgress
    };

    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly IEngineeringThresholdResolver _resolver;

    public GetVpEngineeringDashboardKpisQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        IEngineeringThresholdResolver resolver)
    {
        _context = context;
        _tenantService = tenantService;
        _resolver = resolver;
    }

    public async Task<Result<VpEngineeringKpisDto>> HandleAsync(
        GetVpEngineeringDashboardKpisQuery query,
        CancellationToken cancellationToken = default)
    {
        // Every query below filters by this tenant id, so figures never mix organizations. TQI
        // scores and sites belong to a state, not a layout, so only programs and work windows are
        // narrowed to the requested layout.
        var organizationId = _tenantService.GetCurrentTenantId();

        // ----- TQI aggregate: latest-per-state, averaged org-wide -----
        var latestPerState = await _context.TqiScores
            .Where(s => s.OrganizationId == organizationId)
            .GroupBy(s => s.State)
            .Select(g => g.OrderByDescending(s => s.CycleStart).Select(s => s.TqiScore).FirstOrDefault())
            .ToListAsync(cancellationToken);

        // Each state contributes only its newest cycle; if that score is null the state is dropped
        // rather than falling back to an older cycle. For example, state A newest 80 and state B
        // newest null give [80], an average of 80 and a StateCount of 1.
        var stateAvgTqi = latestPerState.Where(s => s.HasValue).Select(s => s!.Value).ToList();

        // With no scored states the average is null rather than zero.
        decimal? networkAvgTqi = stateAvgTqi.Count == 0 ? null : stateAvgTqi.Average();

        const decimal alpha = 0.3m;
        decimal? ewma = networkAvgTqi;
        if (ewma.HasValue && stateAvgTqi.Count > 0)
            ewma = alpha * ewma.Value + (1 - alpha) * stateAvgTqi.Average();

        // ----- Sites over SPT -----
        var defaultEraId = await _resolver.ResolveEraIdForFeetAsync(
            Domain.Entities.RailCommand.Engineering.RailDefectEra.DefaultEraNameForFeet(),
            cancellationToken);
        // Keyed by band kind; only the Site band is read below.
        var sptByBand = await _resolver.GetThresholdsForEraAsync(defaultEraId, cancellationToken);

        var activeSites = _context.RailroadSites.Where(s => s.OrganizationId == organizationId && s.IsActive);
        var siteSummaries = await activeSites
            .Select(s => new { s.State, s.LengthMiles, s.PrimaryTqiTrackBuildingFeet, s.RailFlawRatePerMile })
            .ToListAsync(cancellationToken);

        // A site counts when its flaw rate per mile is at least the Site SPT, so a rate of 2.0
        // against a threshold of 2.0 counts; sites without a rate, or a missing Site band, count
        // nothing.
        int overSpt = siteSummaries.Count(s =>
            s.RailFlawRatePerMile.HasValue &&
            sptByBand.TryGetValue(EngineeringBandKind.Site, out var siteThresholds) &&
            s.RailFlawRatePerMile.Value >= siteThresholds.SptPerMile);

        // Sums site length in miles over the same over-SPT sites, further limited to those with a
        // nonzero PrimaryTqiTrackBuildingFeet.
        decimal milesAtRisk = siteSummaries
            .Where(s => s.RailFlawRatePerMile.HasValue &&
                        sptByBand.TryGetValue(EngineeringBandKind.Site, out var siteThresholds) &&
                        s.RailFlawRatePerMile.Value >= siteThresholds.SptPerMile &&
                        s.PrimaryTqiTrackBuildingFeet != 0)
            .Sum(s => s.LengthMiles);

        // ----- Capital program budget vs. spent (in-execution programs) -----
        var programs = await _context.CapitalPrograms
            .Where(p => p.OrganizationId == organizationId && p.LayoutId == query.LayoutId)
            .Select(p => new { p.Status, p.BudgetAmount, p.SpentAmount })
            .ToListAsync(cancellationToken);

        // Only programs in execution count; a missing budget or spend adds zero, and with no such
        // programs both totals are zero.
        var activeBudgetSum = programs.Where(p => p.Status == CapitalProgramStatus.InExecution)
                                      .Select(p => p.BudgetAmount ?? 0m).DefaultIfEmpty(0m).Sum();
        var activeSpentSum = programs.Where(p => p.Status == CapitalProgramStatus.InExecution)
                                     .Select(p => p.SpentAmount ?? 0m).DefaultIfEmpty(0m).Sum();

        // ----- Open + in-progress work windows -----
        var openWindows = await _context.WorkWindows
            .Where(w => w.OrganizationId == organizationId && w.LayoutId == query.LayoutId
                        && OpenStatuses.Contains(w.Status))
            .ToListAsync(cancellationToken);

        // Burn rate is spent over budget, so 50 of 200 gives 0.25, and it is null when the budget
        // total is zero to avoid dividing by zero. ActiveGangs counts distinct gang ids on open
        // windows, ignoring null and empty ids.
        return Result<VpEngineeringKpisDto>.Success(new VpEngineeringKpisDto
        {
            NetworkAvgTqi = networkAvgTqi,
            NetworkTqiEwma = ewma,
            StateCount = latestPerState.Count(s => s.HasValue),
            SitesOverSpt = overSpt,
            MilesAtTqiRisk = milesAtRisk,
            CapitalProgramBudgetTotal = activeBudgetSum,
            CapitalProgramSpentTotal = activeSpentSum,
            CapitalProgramBurnRate = activeBudgetSum == 0 ? null : activeSpentSum / activeBudgetSum,
            InMaintenanceWindows = openWindows.Count(w => w.Status == WorkWindowStatus.InProgress),
            AuthorizedMaintenanceWindows = openWindows.Count(w => w.Status == WorkWindowStatus.Authorized),
            RequestedMaintenanceWindows = openWindows.Count(w => w.Status == WorkWindowStatus.Requested),
            ActiveGangs = openWindows
                .Select(w => w.GangId)
                .Where(id => id != null && id != Guid.Empty)
                .Distinct()
                .Count()
        });
    }
}
