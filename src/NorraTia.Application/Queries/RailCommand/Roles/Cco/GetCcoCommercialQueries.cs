/*
 * Builds commercial read models for a CCO role view: a KPI snapshot computed from tenant-scoped
 * financial records and a loaded customer list, and a detail view of a new-business slot. The KPI
 * handler sums revenue for the current tenant, loads customers, and derives average satisfaction,
 * the at-risk count and the share of good-health accounts. It then formats six tiles with colour
 * bands, three of which come from formulas over those figures and are flagged approximate. The
 * slot handler returns fixed comparison and stakeholder content around the requested customer.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Queries.RailCommand.Roles.Cco;

// ---- GetCcoKpiSnapshot ----

public class GetCcoKpiSnapshotQueryHandler
    : IQueryHandler<GetCcoKpiSnapshotQuery, Result<CcoKpiSnapshotDto>>
{
    /// <summary>
    /// Revenue is stored in micro-cents, so this divisor turns it into whole dollars.
    /// </summary>
    private const long MicroCentsPerDollar = 100_000_000L;
    private readonly IApplicationDbContext _context; private readonly ITenantService _tenantService;
    public GetCcoKpiSnapshotQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    { _context = context; _tenantService = tenantService; }

    public async Task<Result<CcoKpiSnapshotDto>> HandleAsync(GetCcoKpiSnapshotQuery query, CancellationToken cancellationToken = default)
    {
        // With no current tenant the revenue query is skipped, so revenue stays 0 and the Revenue
        // tile shows "—" with a Neutral band.
        var orgId = _tenantService.CurrentTenantId;
        long revenue = 0;
        if (orgId.HasValue)
        {
            var o = orgId.Value;
            revenue = await _context.RailroadFinancialState.AsNoTracking()
                .Where(f => f.OrganizationId == o && f.DeletedAt == null)
                .SumAsync(f => f.RevenueMicroCents, cancellationToken);
        }

        // The tenant id is passed through as-is, even when null.
        var customers = await CcoCustomerReader.LoadAsync(_context, orgId, 24, cancellationToken);
        // Math.Round rounds midpoints to even by default, so an average of 62.5 becomes 62; an
        // empty list yields 0 rather than letting Average throw.
        var avgSat = customers.Count > 0
            ? Math.Round(customers.Average(c => c.SatisfactionScore), 0) : 0m;
        var atRisk = customers.Count(c => c.Health == CcoCustomerHealth.Risk);
        // For example, 7 Good accounts out of 12 gives 700 / 12 = 58.33, which rounds to 58 and
        // falls in the Amber band.
        var healthyPct = customers.Count > 0
            ? Math.Round(customers.Count(c => c.Health == CcoCustomerHealth.Good) * 100m / customers.Count, 0) : 0m;

        // Every tile except Revenue shows "—" when no customers were loaded, and its band helper
        // returns Neutral for a zero count.
        var tiles = new List<CcoKpiTileDto>
        {
            new("Revenue YTD",
                revenue > 0 ? $"${revenue / MicroCentsPerDollar:0,0}" : "—",
                revenue > 0 ? "Green" : "Neutral"),
            new("CSAT (composite)",
                customers.Count > 0 ? $"{avgSat:0}" : "—",
                CsatBand(avgSat, customers.Count),
                Trend: $"{customers.Count} accounts"),
            new("Top Cust Health",
                customers.Count > 0 ? $"{healthyPct:0}% good" : "—",
                HealthBand(healthyPct, customers.Count),
                Trend: atRisk > 0 ? $"{atRisk} at-risk" : "none at-risk"),
            // Rate / pipeline / renewal signals are not modelled as first-class facts yet —
            // these stay proxy-derived and are flagged approximate on the client.
            new("Rate Capture",
                customers.Count > 0 ? $"{ApproxRateCapture(avgSat):0}%" : "—",
                "Neutral", IsApproximate: true),
            new("Pipeline Qualified",
                customers.Count > 0 ? $"{ApproxPipeline(customers.Count)}" : "—",
                "Neutral", IsApproximate: true),
            new("Renewal Close",
                customers.Count > 0 ? $"{ApproxRenewalClose(healthyPct):0}%" : "—",
                "Neutral", IsApproximate: true)
        };

        return Result<CcoKpiSnapshotDto>.Success(new CcoKpiSnapshotDto
        {
            OrganizationId = orgId ?? Guid.Empty, EraCode = query.EraCode, Tiles = tiles
        });
    }

    /// <summary>
    /// A zero count always gives Neutral, so the 0 average used for an empty list never shows as
    /// Red.
    /// </summary>
    private static string CsatBand(decimal csat, int count)
        => count == 0 ? "Neutral" : csat >= 75m ? "Green" : csat >= 60m ? "Amber" : "Red";

    private static string HealthBand(decimal healthyPct, int count)
        => count == 0 ? "Neutral" : healthyPct >= 70m ? "Green" : healthyPct >= 40m ? "Amber" : "Red";

    /// <summary>
    /// Maps satisfaction linearly onto 70–90 for a 0–100 score; a score of 80 gives 70 + 16 = 86.
    /// </summary>
    private static decimal ApproxRateCapture(decimal csat) => Math.Round(70m + csat / 5m, 0);
    /// <summary>
    /// Twelve accounts report a pipeline of 24.
    /// </summary>
    private static int ApproxPipeline(int accounts) => accounts * 2;
    /// <summary>
    /// A 50% healthy share gives 60 + 10 = 70.
    /// </summary>
    private static decimal ApproxRenewalClose(decimal healthyPct) => Math.Round(60m + healthyPct / 5m, 0);
}

// ---- GetCcoNewBusinessSlotDetail ----
// The catalogue links a CCO flight to a specific lane / yard / customer slot to
// show what's at stake; the args carry that target. This scaffold returns a static
// stub keyed to the passed customer — the real slot/lever resolver is out of scope.

public record GetCcoNewBusinessSlotDetailQuery : IQuery<Result<CcoNewBusinessSlotDetailDto>>
{
    public string CustomerKey { get; init; } = string.Empty;
    public string CustomerName { get; init; } = string.Empty;
}

public class GetCcoNewBusinessSlotDetailQueryHandler
    : IQueryHandler<GetCcoNewBusinessSlotDetailQuery, Result<CcoNewBusinessSlotDetailDto>>
{
    public Task<Result<CcoNewBusinessSlotDetailDto>> HandleAsync(
        GetCcoNewBusinessSlotDetailQuery query, CancellationToken cancellationToken = default)
    {
        // A blank or whitespace name is replaced by a generic label, while CustomerKey is echoed
        // unchanged, even when empty.
        var name = string.IsNullOrWhiteSpace(query.CustomerName) ? "New-business slot" : query.CustomerName;
        // The situation text, compare grid and stakeholder quotes are fixed text that does not
        // depend on the query, which is why the result is flagged approximate.
        return Task.FromResult(Result<CcoNewBusinessSlotDetailDto>.Success(new CcoNewBusinessSlotDetailDto
        {
            CustomerKey = query.CustomerKey,
            CustomerName = name,
            Situation = "A daily premium slot is on the table. Weigh the commercial upside against the capacity it consumes and the margin it returns — the decision needs cross-functional sign-off.",
            IsApproximate = true,
            CompareGrid = new[]
            {
                new CcoCompareCellDto("Volume", "1 daily slot · ~52 cars/wk"),
                new CcoCompareCellDto("Tenor", "3-year contract"),
                new CcoCompareCellDto("Margin", "Above lane average"),
                new CcoCompareCellDto("Capacity draw", "Premium window on a constrained corridor")
            },
            Triangulation = new[]
            {
                new CcoStakeholderQuoteDto("Cco", "VP Premium", "This is a marquee account — winning it anchors the lane and opens follow-on traffic."),
                new CcoStakeholderQuoteDto("VpTransportation", "VP Transportation", "The slot fits, but only if we hold the premium window — it competes with recovery capacity."),
                new CcoStakeholderQuoteDto("Cfo", "CFO", "Margin clears the hurdle rate; protect the pricing floor in the contract terms."),
                new CcoStakeholderQuoteDto("Ceo", "CEO", "Take it if operations can commit the window — a flagship win is worth the coordination.")
            }
        }));
    }
}

// ---- GetCcoPeerBenchmarking ----

public record GetCcoPeerBenchmarkingQuery : IQuery<Result<CcoPeerBenchmarkingDto>>
{
    /// <summary>
    /// Defaults to an empty string when the caller sets no era.
    /// </summary>
    public string EraCode { get; init; } = string.Empty;
}
