/*
 * Builds the CFO headline KPI tiles from a single financial state row: the current tenant's latest
 * non-deleted one, optionally limited to one railroad. The handler derives six tiles from that
 * row: cash, cash plus receivables, operating ratio, net income plus depreciation, debt to equity,
 * and equity minus debt. Each tile gets a display string and a tone. Money values go through
 * FormatMoney, which treats 100,000,000 micro-cents as one dollar. If there is no tenant or no
 * row, the result is still a success, carrying an empty, unavailable snapshot.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;

namespace NorraTia.Application.Queries.RailCommand.Roles.Cfo;

/// <summary>
/// CFO <c>/finance</c> head tiles derived from the latest quarterly financial snapshot
/// (amounts are micro-cents per project convention).
/// </summary>
public record GetCfoKpiSnapshotQuery : NorraTia.SharedKernel.IQuery<Result<CfoKpiSnapshotDto>>
{
    /// <summary>
    /// When null, rows from every railroad in the tenant are eligible.
    /// </summary>
    public Guid? RailroadId { get; init; }
}

public class GetCfoKpiSnapshotQueryHandler : NorraTia.SharedKernel.IQueryHandler<GetCfoKpiSnapshotQuery, Result<CfoKpiSnapshotDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetCfoKpiSnapshotQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<CfoKpiSnapshotDto>> HandleAsync(GetCfoKpiSnapshotQuery query, CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();
        if (organizationId == Guid.Empty)
        {
            return Result<CfoKpiSnapshotDto>.Success(new CfoKpiSnapshotDto(string.Empty, false, Array.Empty<CsuiteKpiTileDto>()));
        }

        // Rows are sorted by FiscalQuarter, newest first. Within the same quarter, a row that has
        // an operating ratio sorts ahead of one without, since true sorts after false. Without a
        // railroad filter, the chosen row still belongs to one railroad and is not a sum across
        // railroads.
        var latest = await _context.RailroadFinancialState
            .AsNoTracking()
            .Where(s => s.OrganizationId == organizationId
                && s.DeletedAt == null
                && (query.RailroadId == null || s.RailroadId == query.RailroadId))
            .OrderByDescending(s => s.FiscalQuarter)
            .ThenByDescending(s => s.OperatingRatioBasisPoints != null)
            .FirstOrDefaultAsync(cancellationToken);

        if (latest is null)
        {
            return Result<CfoKpiSnapshotDto>.Success(new CfoKpiSnapshotDto(string.Empty, false, Array.Empty<CsuiteKpiTileDto>()));
        }

        var tiles = new List<CsuiteKpiTileDto>();

        tiles.Add(new CsuiteKpiTileDto(
            Label: "Cash",
            Value: FormatMoney(latest.CashEquivalentsMicroCents),
            Tone: latest.CashEquivalentsMicroCents > 0 ? CsuiteKpiTone.Good : CsuiteKpiTone.Warning));

        // Labelled as 13-week cash, but the value is simply current cash plus receivables, with no
        // projection.
        var liquidityMicroCents = latest.CashEquivalentsMicroCents + latest.AccountsReceivableMicroCents;
        tiles.Add(new CsuiteKpiTileDto(
            Label: "13-Wk Cash",
            Value: FormatMoney(liquidityMicroCents),
            Tone: liquidityMicroCents > 0 ? CsuiteKpiTone.Good : CsuiteKpiTone.Warning,
            Trend: "cash + A/R"));

        {
            var ratio = latest.OperatingRatioBasisPoints;
            // The ratio is in basis points: 7250 becomes "72.5%" and falls in the warning band
            // (above 6500, at most 8000). A null ratio shows a dash with a neutral tone.
            var pct = ratio is null ? "—" : (ratio.Value / 100.0).ToString("0.0") + "%";
            var tone = ratio is null ? CsuiteKpiTone.Neutral
                : ratio <= 6500 ? CsuiteKpiTone.Good
                : ratio <= 8000 ? CsuiteKpiTone.Warning
                : CsuiteKpiTone.Critical;
            tiles.Add(new CsuiteKpiTileDto("Operating Ratio", pct, tone));
        }

        // Approximated as net income plus depreciation. A total of exactly zero still gets the
        // good tone.
        var fcfMicroCents = latest.NetIncomeMicroCents + latest.DepreciationMicroCents;
        tiles.Add(new CsuiteKpiTileDto(
            Label: "FCF YTD",
            Value: FormatMoney(fcfMicroCents),
            Tone: fcfMicroCents >= 0 ? CsuiteKpiTone.Good : CsuiteKpiTone.Critical,
            Trend: "NI + D&A"));

        // Zero equity yields no ratio and a neutral tile; negative equity still divides and gives
        // a negative ratio, but its tile is critical.
        double? debtToEquity = latest.EquityMicroCents == 0
            ? null
            : (double)latest.DebtMicroCents / latest.EquityMicroCents;
        // Example: debt of 300 and equity of 200 gives 1.5, shown as "1.50x" with a good tone.
        // Values above 2.5 are critical.
        tiles.Add(new CsuiteKpiTileDto(
            Label: "Debt / Equity",
            Value: debtToEquity is null ? "—" : debtToEquity.Value.ToString("0.00") + "x",
            Tone: debtToEquity is null ? CsuiteKpiTone.Neutral
                : latest.EquityMicroCents < 0 ? CsuiteKpiTone.Critical
                : debtToEquity.Value <= 1.5 ? CsuiteKpiTone.Good
                : debtToEquity.Value <= 2.5 ? CsuiteKpiTone.Warning
                : CsuiteKpiTone.Critical));

        // Headroom of zero or less is critical.
        var headroomMicroCents = latest.EquityMicroCents - latest.DebtMicroCents;
        tiles.Add(new CsuiteKpiTileDto(
            Label: "Covenant Headroom",
            Value: FormatMoney(headroomMicroCents),
            Tone: headroomMicroCents > 0 ? CsuiteKpiTone.Good : CsuiteKpiTone.Critical,
            Trend: "equity − debt"));

        return Result<CfoKpiSnapshotDto>.Success(new CfoKpiSnapshotDto(latest.FiscalQuarter, true, tiles));
    }

    /// <summary>
    /// Converts micro-cents to dollars, scales by B, M or K using the absolute value, then puts the
    /// minus sign before the dollar sign. For example, -123,400,000,000 micro-cents is -1234
    /// dollars, which becomes "-$1.2K". Amounts under 1,000 dollars are shown whole, with no
    /// decimals.
    /// </summary>
    internal static string FormatMoney(long microCents)
    {
        var dollars = microCents / 100_000_000.0;
        var neg = dollars < 0;
        var abs = Math.Abs(dollars);
        string body;
        if (abs >= 1_000_000_000) body = $"${abs / 1_000_000_000:0.0}B";
        else if (abs >= 1_000_000) body = $"${abs / 1_000_000:0.0}M";
        else if (abs >= 1_000) body = $"${abs / 1_000:0.0}K";
        else body = $"${abs:0}";
        return (neg ? "-" : string.Empty) + body;
    }
}
