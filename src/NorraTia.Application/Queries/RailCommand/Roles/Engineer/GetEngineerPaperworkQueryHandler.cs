/*
 * Builds an engineer's paperwork summary for one train in the current tenant. It checks the
 * tenant, loads the train by tenant and id, and joins its consist entries to rolling stock. From
 * that it derives the car and locomotive counts, trailing tons and length, then adds bulletins and
 * rule references from two fixed era tables. Failures come back as a failed Result, not an
 * exception.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles.Engineer;

public class GetEngineerPaperworkQueryHandler : IQueryHandler<GetEngineerPaperworkQuery, Result<EngineerPaperworkDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetEngineerPaperworkQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<EngineerPaperworkDto>> HandleAsync(GetEngineerPaperworkQuery query, CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();
        // An empty Guid means no tenant, so the handler returns before touching the database.
        if (organizationId == Guid.Empty)
            return Result<EngineerPaperworkDto>.Failure("No tenant context");

        var train = await _context.Trains.AsNoTracking()
            .FirstOrDefaultAsync(t => t.OrganizationId == organizationId && t.Id == query.TrainId, cancellationToken);
        if (train is null)
            return Result<EngineerPaperworkDto>.Failure("Train not found");

        // Filtered by train id only; tenant scope comes from the train lookup above. The inner
        // join drops consist rows whose rolling stock id matches no record.
        var consistMetrics = await _context.TrainConsists.AsNoTracking()
            .Join(_context.RollingStocks.AsNoTracking(), c => c.RollingStockId, rs => rs.Id, (c, rs) => new { c, rs })
            .Where(m => m.c.TrainId == train.Id)
            .Select(m => new { m.c.IsLocomotive, m.rs.LoadedWeightTons, m.rs.Length })
            .ToListAsync(cancellationToken);

        var cars = consistMetrics.Where(m => !m.IsLocomotive).ToList();
        var locomotiveCount = consistMetrics.Count(m => m.IsLocomotive);
        // Locomotive weight is excluded and null weights count as zero.
        var trailingTons = cars.Sum(m => m.LoadedWeightTons ?? 0);
        // Unlike tonnage, this sum includes locomotives.
        var accSumLength = consistMetrics.Sum(m => m.Length ?? 0);
        // A stored train length wins. Otherwise the summed length is divided by 12 and rounded to
        // one decimal, so a sum of 1506 gives 125.5.
        var lengthFeet = train.Length ?? Math.Round(accSumLength / 12m, 1);

        var paperwork = new EngineerPaperworkDto
        {
            TrainId = train.Id,
            TrainSymbol = !string.IsNullOrWhiteSpace(train.Symbol) ? train.Symbol : train.Name,
            CarCount = cars.Count,
            LocomotiveCount = locomotiveCount,
            TrailingTons = Math.Round(trailingTons, 1),
            LengthFeet = lengthFeet,
            AirBrakeStatus = cars.Count > 0 ? "Initial terminal test complete" : "No cars — no test required",
            Bulletins = BulletinsForEra(query.EraCode),
            RuleReferences = RuleReferencesForEra(query.EraCode),
            SpecialInstructions = string.IsNullOrWhiteSpace(train.Notes)
                ? Array.Empty<string>()
                : new[] { train.Notes! }
        };

        return Result<EngineerPaperworkDto>.Success(paperwork);
    }

    private static IReadOnlyList<string> BulletinsForEra(string eraCode)
    {
        // Matching is exact and case-sensitive; "Modern" and any unknown code get the default
        // entry.
        return eraCode switch
        {
            "Steam" or "Transition" => new[] { "GBO 14: 10 mph speed restriction MP 410-412 (track)" },
            _ => new[] { "Form B: MP 410-412 working limits, contact RWIC" },
        };
    }

    private static IReadOnlyList<string> RuleReferencesForEra(string eraCode)
    {
        return eraCode switch
        {
            "Steam" => new[] { "Book of Rules 93", "Book of Rules 99" },
            "Transition" => new[] { "Uniform Code 93", "Uniform Code 99" },
            _ => new[] { "GCOR 6.27 (movement at restricted speed)", "GCOR 5.3 (flag protection)" },
        };
    }
}
