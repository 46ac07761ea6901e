/*
 * Builds a peer benchmarking view for the current tenant by summing aggregate flow tonnage per
 * origin region and keeping the five largest regions. The handler reads the tenant once, loads the
 * flows, groups them in memory, and wraps the ranked rows in a result that always succeeds, even
 * when no flows exist.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.Application.Extensions;
using NorraTia.Domain.Entities.Economy;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles.Coo;

public class GetCooPeerBenchmarkingQueryHandler
    : IQueryHandler<GetCooPeerBenchmarkingQuery, Result<CooPeerBenchmarkingDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetCooPeerBenchmarkingQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<CooPeerBenchmarkingDto>> HandleAsync(
        GetCooPeerBenchmarkingQuery query, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.CurrentTenantId;

        // Only flows visible to the tenant and not soft-deleted are read, and only region and
        // tonnage are projected, so grouping and summing run in memory on the loaded list.
        var flows = await _context.AggregateFlows
            .AsNoTracking()
            .VisibleToTenant(tenantId)
            .Where(f => f.DeletedAt == null)
            .Select(f => new { f.OriginRegionCode, f.TotalTonnage })
            .ToListAsync(cancellationToken);

        var rows = new List<CooPeerRowDto>();
        if (flows.Count > 0)
        {
            // For example, flows of 300 and 200 tons from one region and 400 from another give
            // rows of 500 then 400.
            var grouped = flows
                .GroupBy(f => f.OriginRegionCode)
                .Select(g => new { Region = g.Key, Tons = g.Sum(x => x.TotalTonnage) })
                .OrderByDescending(g => g.Tons)
                .Take(5)
                .ToList();

            var rank = 1;
            foreach (var g in grouped)
            {
                // The first row, the region with the highest tonnage, is the one flagged IsOurs;
                // the "0,0" format groups thousands, so 12345 tons shows as "12,345 t" under a
                // comma-grouping culture.
                rows.Add(new CooPeerRowDto(
                    Railroad: g.Region,
                    Value: $"{g.Tons:0,0} t",
                    Rank: $"#{rank}",
                    IsOurs: rank == 1));
                rank++;
            }
        }

        // With no current tenant the organization id falls back to Guid.Empty, and no flows yield
        // an empty Rows list, not a failure.
        var dto = new CooPeerBenchmarkingDto
        {
            OrganizationId = tenantId ?? Guid.Empty,
            EraCode = query.EraCode,
            MetricLabel = "Network throughput (tons)",
            IsApproximate = true,
            Rows = rows
        };

        return Result<CooPeerBenchmarkingDto>.Success(dto);
    }
}
