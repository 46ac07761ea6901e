/*
 * Builds the CEO peer benchmarking table: our railroad plus up to MaxPeers competitor carriers,
 * each given an equal estimated share. Competitors are undeleted carriers flagged NPC or
 * synthesized, taken in name order with no organization filter. Market tonnage changes only the
 * title, not the shares. A missing tenant returns success with the plain label and no rows.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles.Ceo;

public record GetCeoPeerBenchmarkingQuery
    : IQuery<Result<CeoPeerBenchmarkingDto>>
{
    public int MaxPeers { get; init; } = 5;
}

public class GetCeoPeerBenchmarkingQueryHandler
    : IQueryHandler<GetCeoPeerBenchmarkingQuery, Result<CeoPeerBenchmarkingDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetCeoPeerBenchmarkingQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<CeoPeerBenchmarkingDto>> HandleAsync(
        GetCeoPeerBenchmarkingQuery query,
        CancellationToken cancellationToken = default)
    {
        Guid organizationId = _tenantService.GetCurrentTenantId();
        if (organizationId == Guid.Empty)
        {
            return Result<CeoPeerBenchmarkingDto>.Success(
                new CeoPeerBenchmarkingDto(
                    MetricLabel: "Market tonnage share (est.)",
                    Rows: Array.Empty<CeoPeerRowDto>()));
        }

        // Total tonnage across all aggregate flows; peer carriers (NPC /
        // synthesized) come from the Economy-side Carrier table.
        decimal totalTonnage = await _context.AggregateFlows
            .AsNoTracking()
            .SumAsync(f => (decimal?)f.TotalTonnage, cancellationToken) ?? 0m;

        // Math.Max raises a MaxPeers of zero or below to 1, so at least one peer is requested.
        var competitors = await _context.Carriers
            .AsNoTracking()
            .Where(c => c.DeletedAt == null && (c.IsNpc || c.IsSynthesized))
            .OrderBy(c => c.Name)
            .Take(Math.Max(1, query.MaxPeers))
            .Select(c => c.Name)
            .ToListAsync(cancellationToken);

        var rows = new List<CeoPeerRowDto>();

        // Only existence matters here; our row shows "n/a" when the tenant has no undeleted
        // financial state.
        bool orgHasFinancialState = await _context.RailroadFinancialState
            .AsNoTracking()
            .AnyAsync(
                s => s.OrganizationId == organizationId && s.DeletedAt == null,
                cancellationToken);

        // Even split across our railroad and the listed peers; our share reads
        // "n/a" until the railroad has a financial state.
        int carrierCount = competitors.Count + 1;
        // Our railroad is always counted, so carrierCount is at least 1; with four peers, each row
        // reads 20.0%.
        double evenShare = carrierCount > 0 ? 100.0 / carrierCount : 0.0;

        rows.Add(new CeoPeerRowDto("Our Railroad", orgHasFinancialState ? $"{evenShare:0.0}%" : "n/a", "1", IsOurs: true));
        // Peers rank from 2 in name order after ours at 1, so rank does not reflect share.
        int rank = 2;
        foreach (string name in competitors)
        {
            rows.Add(new CeoPeerRowDto(name, $"{evenShare:0.0}%", rank.ToString(), IsOurs: false));
            rank++;
        }

        // Tonnage is summed over every aggregate flow with no organization filter, and the
        // nullable cast makes an empty table sum to 0. A positive total is appended with group
        // separators, so 1234567 reads "1,234,567 t market".
        string title = totalTonnage > 0
            ? $"{("Market tonnage share (est.)")} · {totalTonnage:N0} t market"
            : "Market tonnage share (est.)";

        return Result<CeoPeerBenchmarkingDto>.Success(
            new CeoPeerBenchmarkingDto(MetricLabel: title, Rows: rows));
    }
}
