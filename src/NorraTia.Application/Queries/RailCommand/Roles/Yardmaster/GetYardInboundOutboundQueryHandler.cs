/*
 * Splits the current tenant's trains on one layout into inbound and outbound lists for one yard by
 * matching the yard's name as text. The tenant id gates everything. The yard lookup then requires
 * the yard to belong to that tenant and not be deleted. Trains are read with a per-train count of
 * consist rows that are neither locomotives nor deleted. Classification runs in memory over those
 * rows, and both lists are returned sorted by symbol.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles.Yardmaster;

public class GetYardInboundOutboundQueryHandler : IQueryHandler<GetYardInboundOutboundQuery, Result<YardInboundOutboundDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetYardInboundOutboundQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<YardInboundOutboundDto>> HandleAsync(
        GetYardInboundOutboundQuery query, CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();
        // An empty tenant id counts as no tenant and returns a failure before any query runs.
        if (organizationId == Guid.Empty)
            return Result<YardInboundOutboundDto>.Failure("No tenant context");

        // Resolve the yard by Id, scoped to current org.
        var yard = await _context.OperationsLocations
            .AsNoTracking()
            .FirstOrDefaultAsync(l =>
                l.Id == query.YardLocationId &&
                l.OrganizationId == organizationId &&
                l.DeletedAt == null,
                cancellationToken);

        if (yard is null)
            return Result<YardInboundOutboundDto>.Failure("Yard not found");

        // Trains are filtered by organization and layout only, not through the yard, so the yard
        // supplies just the name used for matching below.
        var trains = await _context.Trains
            .AsNoTracking()
            .Where(t =>
                t.OrganizationId == organizationId &&
                t.LayoutId == query.LayoutId &&
                t.DeletedAt == null)
            .Select(t => new
            {
                t.Id,
                t.Name,
                t.Symbol,
                t.TrainType,
                t.NextMarker,
                CarCount = _context.TrainConsists
                    .Count(c =>
                        c.TrainId == t.Id &&
                        !c.IsLocomotive &&
                        c.DeletedAt == null)
            })
            .ToListAsync(cancellationToken);

        var inbound = new List<YardTrainRefDto>();
        var outbound = new List<YardTrainRefDto>();

        foreach (var row in trains)
        {
            // Falls back to the train name when the symbol is null, empty or whitespace.
            var symbol = !string.IsNullOrWhiteSpace(row.Symbol) ? row.Symbol! : row.Name;
            // The yard name only has to appear somewhere inside the next marker, ignoring case;
            // for example, yard "Elm" matches marker "Elmwood Jct".
            var isInbound = !string.IsNullOrWhiteSpace(row.NextMarker)
                && row.NextMarker.Contains(yard.Name, StringComparison.OrdinalIgnoreCase);
            // When the symbol fell back to the name, this joined text holds the name twice, so
            // only the name is effectively tested.
            var isOutbound = ($"{symbol} {row.Name}").Contains(yard.Name, StringComparison.OrdinalIgnoreCase);

            // Inbound is checked first, so a train matching both tests goes only to inbound, and a
            // train matching neither is left out.
            if (isInbound)
            {
                // A null train type is reported as "Manifest".
                inbound.Add(new YardTrainRefDto
                {
                    TrainId = row.Id,
                    TrainSymbol = symbol,
                    TrainType = row.TrainType ?? "Manifest",
                    CarCount = row.CarCount,
                    Direction = "Inbound",
                    StatusHeadline = $"Approaching · next {row.NextMarker}",
                });
            }
            else if (isOutbound)
            {
                // For example, 3 non-locomotive cars gives "Building · 3 cars", and zero gives the
                // no-cars text.
                outbound.Add(new YardTrainRefDto
                {
                    TrainId = row.Id,
                    TrainSymbol = symbol,
                    TrainType = row.TrainType ?? "Manifest",
                    CarCount = row.CarCount,
                    Direction = "Outbound",
                    StatusHeadline = row.CarCount > 0
                        ? $"Building · {row.CarCount} cars"
                        : "Building · no cars yet",
                });
            }
        }

        // Sorting by symbol happens in memory, after classification.
        return Result<YardInboundOutboundDto>.Success(new YardInboundOutboundDto
        {
            YardLocationId = yard.Id,
            Inbound = inbound.OrderBy(t => t.TrainSymbol).ToList(),
            Outbound = outbound.OrderBy(t => t.TrainSymbol).ToList(),
        });
    }
}
