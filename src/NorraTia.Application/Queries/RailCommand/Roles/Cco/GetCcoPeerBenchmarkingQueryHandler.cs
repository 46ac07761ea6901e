/*
 * Builds a revenue-by-commodity leaderboard for the current tenant. It loads every non-deleted
 * aggregate flow the tenant can see, sums revenue per commodity in memory, and keeps the five
 * largest as ranked rows. The rows go into a DTO that is always flagged approximate. When no flows
 * are found, the DTO still comes back successfully, with an empty row list.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.Application.Extensions;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles.Cco;

public class GetCcoPeerBenchmarkingQueryHandler : IQueryHandler<GetCcoPeerBenchmarkingQuery, Result<CcoPeerBenchmarkingDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    /// <summary>
    /// Converts the stored micro-cent totals into dollar figures for display.
    /// </summary>
    private const long MicroCentsPerDollar = 1_000_000L;

    public GetCcoPeerBenchmarkingQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<CcoPeerBenchmarkingDto>> HandleAsync(GetCcoPeerBenchmarkingQuery query, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.CurrentTenantId;

        // Only the commodity code and revenue columns are fetched. Tenant visibility and the
        // soft-delete filter are applied in the database, while grouping happens after
        // ToListAsync.
        var eligible = await _context.AggregateFlows
            .AsNoTracking()
            .VisibleToTenant(tenantId)
            .Where(f => f.DeletedAt == null)
            .Select(f => new { f.CommodityCode, f.TotalRevenueMicroCents })
            .ToListAsync(cancellationToken);

        var rows = new List<CcoPeerRowDto>();
        if (eligible.Count > 0)
        {
            // The stable OrderByDescending keeps equal-revenue commodities in the order their
            // groups first appeared.
            var topByCommodity = eligible
                .GroupBy(f => f.CommodityCode)
                .Select(g => new { Commodity = g.Key, Revenue = g.Sum(x => x.TotalRevenueMicroCents) })
                .OrderByDescending(g => g.Revenue)
                .Take(5)
                .ToList();

            var rank = 1;
            foreach (var c in topByCommodity)
            {
                // A commodity totalling 2,500,000,000 micro-cents is shown as $2,500 with rank
                // "#1". Only the first row gets IsOurs set to true.
                rows.Add(new CcoPeerRowDto(
                    Railroad: c.Commodity,
                    Value: $"${c.Revenue / MicroCentsPerDollar:0,0}",
                    Rank: $"#{rank}",
                    IsOurs: rank == 1));
                rank++;
            }
        }

        var dto = new CcoPeerBenchmarkingDto
        {
            OrganizationId = tenantId ?? Guid.Empty,
            EraCode = query.EraCode,
            MetricLabel = "Revenue by commodity",
            IsApproximate = true,
            Rows = rows,
        };

        return Result<CcoPeerBenchmarkingDto>.Success(dto);
    }
}
