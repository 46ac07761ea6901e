/*
 * Lists the current organization's non-deleted trains, sorted by name and optionally limited to
 * one layout, each with consist counts and a short consist preview. Each train's consist rows and
 * their rolling stock are loaded eagerly in the same query. All counting and preview building then
 * happens in memory.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand;

public class GetTrainListQuery : IQuery<List<TrainListItemDto>>
{
    public Guid? LayoutId { get; set; }
}

public class GetTrainListQueryHandler : IQueryHandler<GetTrainListQuery, List<TrainListItemDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetTrainListQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<List<TrainListItemDto>> HandleAsync(GetTrainListQuery query, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.CurrentTenantId;
        // Without a tenant there is no organization to scope to, so an empty list is returned and
        // no query is run.
        if (!tenantId.HasValue)
            return new List<TrainListItemDto>();

        var trainsQuery = _context.Trains
            .Include(t => t.Consist)
                .ThenInclude(c => c.RollingStock)
            .Where(t => t.OrganizationId == tenantId.Value && t.DeletedAt == null);

        // A null LayoutId keeps trains from every layout of the organization.
        if (query.LayoutId.HasValue)
        {
            trainsQuery = trainsQuery.Where(t => t.LayoutId == query.LayoutId.Value);
        }

        var trains = await trainsQuery.OrderBy(t => t.Name).ToListAsync(cancellationToken);

        return trains.Select(t =>
        {
            // Example: 10 consist rows, 2 of them deleted, with 2 locomotives among the rest, give
            // ConsistCount 8, LocoCount 2 and CarCount 6. LocoCount plus CarCount always equals
            // ConsistCount.
            var consistRows = t.Consist.Where(c => c.DeletedAt == null).ToList();
            var locoCount = consistRows.Count(c => c.IsLocomotive);
            var carCount = consistRows.Count(c => !c.IsLocomotive);

            // The preview holds at most the first 8 remaining rows ordered by Position. A row with
            // no RollingStock shows type Unknown and an empty road name and number.
            return new TrainListItemDto
            {
                Id = t.Id,
                Name = t.Name,
                Symbol = t.Symbol,
                Description = t.Description,
                TrainType = t.TrainType,
                DccAddress = t.DccAddress,
                Era = t.Era,
                Notes = t.Notes,
                ConsistCount = consistRows.Count,
                LocoCount = locoCount,
                CarCount = carCount,
                ConsistItems = consistRows
                    .OrderBy(c => c.Position)
                    .Take(8)
                    .Select(c => new ConsistPreviewItemDto
                    {
                        IsLocomotive = c.IsLocomotive,
                        Type = c.RollingStock?.Type ?? Domain.Enums.RollingStockType.Unknown,
                        RoadName = c.RollingStock?.RoadName ?? string.Empty,
                        RoadNumber = c.RollingStock?.RoadNumber ?? string.Empty
                    })
                    .ToList(),
                CreatedAt = t.CreatedAt
            };
        }).ToList();
    }
}
