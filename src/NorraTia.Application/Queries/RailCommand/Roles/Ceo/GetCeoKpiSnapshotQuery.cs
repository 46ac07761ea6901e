/*
 * Builds the CEO KPI tile grid from a single financial-state row for the current tenant. The
 * handler picks the newest undeleted row by fiscal quarter, optionally limited to one railroad,
 * and turns it into six tiles in a fixed order: operating ratio, net income, revenue, equity, then
 * two estimated tiles derived from those same figures. A missing tenant or a missing row yields a
 * successful result with HasData false and no tiles rather than a failure. FormatMoney is internal
 * so the operational digest handler can format money the same way.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles.Ceo;

/// <summary>
/// Powers the CEO KPI tile grid. <see cref="RailroadId"/> picks the subject
/// railroad; null takes the latest state across all of the tenant's railroads.
/// </summary>
public record GetCeoKpiSnapshotQuery
    : IQuery<Result<CeoKpiSnapshotDto>>
{
    public Guid? RailroadId { get; init; }
}

public class GetCeoKpiSnapshotQueryHandler
    : IQueryHandler<GetCeoKpiSnapshotQuery, Result<CeoKpiSnapshotDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetCeoKpiSnapshotQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<CeoKpiSnapshotDto>> HandleAsync(
        GetCeoKpiSnapshotQuery query,
        CancellationToken cancellationToken = default)
    {
        Guid organizationId = _tenantService.GetCurrentTenantId();
        // An empty tenant id means no tenant is resolved; the caller still gets a success, so the
        // grid can render an empty state.
        if (organizationId == Guid.Empty)
        {
            return Result<CeoKpiSnapshotDto>.Success(
                new CeoKpiSnapshotDto(
                    string.Empty,
                    HasData: false,
                    Array.Empty<CsuiteKpiTileDto>()));
        }

        // When several railroads share the newest quarter, sorting the boolean descending puts
        // rows with a computed operating ratio first, since true sorts after false.
        var latest = await _context.RailroadFinancialState
            .AsNoTracking()
            .Where(s =>
                s.OrganizationId == organizationId &&
                s.DeletedAt == null &&
                (query.RailroadId == null || s.RailroadId == query.RailroadId))
            .OrderByDescending(s => s.FiscalQuarter)
            .ThenByDescending(s => s.OperatingRatioBasisPoints != null)
            .FirstOrDefaultAsync(cancellationToken);

        if (latest == null)
        {
            return Result<CeoKpiSnapshotDto>.Success(
                new CeoKpiSnapshotDto(
                    string.Empty,
                    HasData: false,
                    Array.Empty<CsuiteKpiTileDto>()));
        }

        var tiles = new List<CsuiteKpiTileDto>();

        // NetIncome / Revenue are stored in micro-cents (8 implied decimals);
        // convert to whole $ by dividing by 100,000,000.
        var ops = latest.OperatingRatioBasisPoints;
        // Basis points divided by 100 give the percent. For example, 6500 reads 65.0% and is Up,
        // 7500 is Warn and 8500 is Down, while a null ratio shows a dash with Info tone.
        tiles.Add(new CsuiteKpiTileDto(
            Label: "Operating Ratio",
            Value: ops.HasValue ? $"{ops.Value / 100.0:0.0}%" : "—",
            Tone: ops.HasValue
                ? (ops.Value <= 6500 ? CsuiteKpiTone.Up : ops.Value <= 8000 ? CsuiteKpiTone.Warn : CsuiteKpiTone.Down)
                : CsuiteKpiTone.Info));

        // Zero net income counts as Up here, unlike LegacyScore, which rewards only strictly
        // positive income.
        tiles.Add(new CsuiteKpiTileDto(
            Label: "Net Income",
            Value: FormatMoney(latest.NetIncomeMicroCents),
            Tone: latest.NetIncomeMicroCents >= 0 ? CsuiteKpiTone.Up : CsuiteKpiTone.Down));

        tiles.Add(new CsuiteKpiTileDto(
            Label: "Revenue",
            Value: FormatMoney(latest.RevenueMicroCents),
            Tone: CsuiteKpiTone.Info));

        tiles.Add(new CsuiteKpiTileDto(
            Label: "Equity",
            Value: FormatMoney(latest.EquityMicroCents),
            Tone: latest.EquityMicroCents >= 0 ? CsuiteKpiTone.Up : CsuiteKpiTone.Down));

        // System safety + an estimated "legacy" composite (real federal safety
        // stats are out of scope).
        tiles.Add(new CsuiteKpiTileDto(
            Label: "System Safety",
            Value: ops.HasValue ? (ops.Value <= 7000 ? "Stable" : "Watch") : "—",
            Tone: ops.HasValue ? (ops.Value <= 7000 ? CsuiteKpiTone.Up : CsuiteKpiTone.Warn) : CsuiteKpiTone.Info,
            Trend: "est.",
            IsApprox: true));

        tiles.Add(new CsuiteKpiTileDto(
            Label: "Legacy Score",
            Value: $"{LegacyScore(latest)} / 100",
            Tone: CsuiteKpiTone.Info,
            Trend: "composite · est.",
            IsApprox: true));

        return Result<CeoKpiSnapshotDto>.Success(
            new CeoKpiSnapshotDto(latest.FiscalQuarter, HasData: true, tiles));
    }

    /// <summary>
    /// Averages three parts scored 0 to 100. Operating points drop one per 40 basis points above
    /// 6000 using integer division and are clamped, so 7000 gives 75 and 10000 or more gives 0; a
    /// null ratio scores 50. Profit and equity score 100 only when strictly positive, so a ratio of
    /// 7000 with positive income and negative equity gives (75+100+0)/3 = 58.33, rounded to 58.
    /// </summary>
    private static int LegacyScore(Domain.Entities.RailroadFinancialState s)
    {
        // Crude composite: lower OR ratio is better, profit + equity are positive.
        int operatingPoints = s.OperatingRatioBasisPoints is { } ops
            ? Math.Clamp(100 - (ops - 6000) / 40, 0, 100)
            : 50;
        int profitPoints = s.NetIncomeMicroCents > 0 ? 100 : 0;
        int equityPoints = s.EquityMicroCents > 0 ? 100 : 0;
        return (int)Math.Round((operatingPoints + profitPoints + equityPoints) / 3.0);
    }

    internal static string FormatMoney(long microCents)
    {
        // Scales to dollars, then uses the largest suffix the magnitude reaches with one decimal.
        // For example, 250,000,000,000,000 micro-cents is 2,500,000 dollars and reads $2.5M, and
        // -150,000,000,000 reads -$1.5K; amounts under 1,000 print whole dollars.
        double dollars = microCents / 100_000_000.0;
        // The sign is split off and the switch works on the absolute value, so negatives hit the
        // same thresholds and the minus lands before the dollar sign.
        string sign = dollars < 0 ? "-" : string.Empty;
        double abs = Math.Abs(dollars);
        return abs switch
        {
            >= 1_000_000_000 => $"{sign}${abs / 1_000_000_000.0:0.0}B",
            >= 1_000_000 => $"{sign}${abs / 1_000_000.0:0.0}M",
            >= 1_000 => $"{sign}${abs / 1_000.0:0.0}K",
            _ => $"{sign}${abs:0}",
        };
    }
}
