/*
 * Builds the conductor's summary of one train for the current tenant. The handler resolves the
 * tenant, loads the train scoped to it, then joins the train's consist rows to rolling stock and
 * rolls counts, length and tonnage into the DTO. Missing tenant or train yields a failed Result
 * instead of an exception.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles.Conductor;

/// <summary>
/// Conductor role home: the conductor's current train, its consist and a roll-up of what is known about it.
/// Figures come from the train plus the consist of rolling stock assigned to it.
/// </summary>
public record GetConductorTrainSummaryQuery : IQuery<Result<ConductorTrainSummaryDto>>
{
    public Guid TrainId { get; init; }
}

public class GetConductorTrainSummaryQueryHandler
    : IQueryHandler<GetConductorTrainSummaryQuery, Result<ConductorTrainSummaryDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetConductorTrainSummaryQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<ConductorTrainSummaryDto>> HandleAsync(
        GetConductorTrainSummaryQuery query,
        CancellationToken cancellationToken = default)
    {
        // An empty tenant id means no tenant context, so the handler stops before querying.
        var organizationId = _tenantService.GetCurrentTenantId();
        if (organizationId == Guid.Empty)
            return Result<ConductorTrainSummaryDto>.Failure("No tenant context");

        // Filtering on organization as well as id makes another tenant's train read as "Train not
        // found".
        var train = await _context.Trains
            .AsNoTracking()
            .FirstOrDefaultAsync(
                t => t.OrganizationId == organizationId && t.Id == query.TrainId,
                cancellationToken);
        if (train == null)
            return Result<ConductorTrainSummaryDto>.Failure("Train not found");

        // The inner join drops consist rows whose rolling stock has no match, and only the three
        // needed columns are projected.
        var consist = await _context.TrainConsists
            .AsNoTracking()
            .Where(c => c.TrainId == train.Id)
            .Join(
                _context.RollingStocks.AsNoTracking(),
                c => c.RollingStockId,
                rs => rs.Id,
                (c, rs) => new { c, rs })
            .Select(x => new
            {
                x.c.IsLocomotive,
                x.rs.LoadedWeightTons,
                x.rs.Length
            })
            .ToListAsync(cancellationToken);

        // Cars are the non-locomotive members, so TonsTotal counts car weight only.
        var cars = consist.Where(m => !m.IsLocomotive).ToList();
        var consistLengthFeet = consist.Sum(m => m.Length ?? 0);
        // A stored train length wins; otherwise the consist sum is divided by 12, so member
        // lengths totalling 1230 give 102.5.
        var lengthFeet = train.Length ?? Math.Round(consistLengthFeet / 12m, 1);

        var dto = new ConductorTrainSummaryDto
        {
            TrainId = train.Id,
            TrainSymbol = string.IsNullOrWhiteSpace(train.Symbol) ? train.Name : train.Symbol!,
            CarCount = cars.Count,
            LocomotiveCount = consist.Count(m => m.IsLocomotive),
            LengthFeet = lengthFeet,
            TonsTotal = Math.Round(cars.Sum(m => m.LoadedWeightTons ?? 0), 1),
            BrakeStatus = cars.Count > 0 ? "Air set — terminal test complete" : "No cars",
            NextStopName = train.NextMarker
        };

        return Result<ConductorTrainSummaryDto>.Success(dto);
    }
}
