/*
 * Lists the current tenant's undeleted trains as TrainDto items, with optional layout, text and
 * DCC system filters and a chosen sort order. The handler starts from a tenant-scoped query that
 * includes each train's layout, schedule and consist. It adds a condition for each filter that is
 * set and applies one ordering. It then runs the query once and maps the rows in memory. A train
 * whose layout did not load gets a placeholder layout name instead of a null.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Queries.Trains;

public class ListAllTrainsQuery : IQuery<List<TrainDto>>
{
    public string? SearchTerm { get; set; }
    public Guid? LayoutId { get; set; }
    public string? DccSystem { get; set; }
    /// <summary>
    /// Lowercased and matched against "name", "dccaddress" and "speed". Any other value, null
    /// included, sorts by CreatedAt.
    /// </summary>
    public string? SortBy { get; set; }
    public bool SortDescending { get; set; }
}

public class ListAllTrainsQueryHandler : IQueryHandler<ListAllTrainsQuery, List<TrainDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public ListAllTrainsQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<List<TrainDto>> HandleAsync(ListAllTrainsQuery query, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.CurrentTenantId;
        // With no tenant an empty list is returned, not null, so callers can always enumerate the
        // result.
        if (!tenantId.HasValue)
        {
            return new List<TrainDto>();
        }

        var trainsQuery = _context.Trains
            .Include(t => t.Layout)
            .Include(t => t.CurrentSchedule)
            .Include(t => t.Consist)
            .Where(t => t.OrganizationId == tenantId.Value && t.DeletedAt == null)
            .AsQueryable();

        // Optional filter by layout
        if (query.LayoutId.HasValue)
        {
            // Each filter adds another Where condition, so all the filters that are set must match
            // together.
            trainsQuery = trainsQuery.Where(t => t.LayoutId == query.LayoutId.Value);
        }

        // Search filter
        if (!string.IsNullOrWhiteSpace(query.SearchTerm))
        {
            // The term is lowercased once and compared with lowercased columns, so matching
            // ignores case. For example, "exp" matches a train named "Express". Rows with a null
            // Description or TrainType are still tested on their other fields.
            var searchTerm = query.SearchTerm.ToLower();
            trainsQuery = trainsQuery.Where(t =>
                t.Name.ToLower().Contains(searchTerm) ||
                (t.Description != null && t.Description.ToLower().Contains(searchTerm)) ||
                (t.TrainType != null && t.TrainType.ToLower().Contains(searchTerm))
            );
        }

        // DCC system filter
        if (!string.IsNullOrWhiteSpace(query.DccSystem))
        {
            // This is an equality test, unlike the substring search above, so a partial DCC system
            // name matches nothing.
            trainsQuery = trainsQuery.Where(t => t.DccSystem == query.DccSystem);
        }

        // Sorting
        trainsQuery = query.SortBy?.ToLower() switch
        {
            "name" => query.SortDescending
                ? trainsQuery.OrderByDescending(t => t.Name)
                : trainsQuery.OrderBy(t => t.Name),
            "dccaddress" => query.SortDescending
                ? trainsQuery.OrderByDescending(t => t.DccAddress)
                : trainsQuery.OrderBy(t => t.DccAddress),
            "speed" => query.SortDescending
                ? trainsQuery.OrderByDescending(t => t.CurrentSpeed)
                : trainsQuery.OrderBy(t => t.CurrentSpeed),
            _ => query.SortDescending
                ? trainsQuery.OrderByDescending(t => t.CreatedAt)
                : trainsQuery.OrderBy(t => t.CreatedAt)
        };

        // Filters and ordering were only composed on the IQueryable up to here, so all of them run
        // as one database query at this point.
        var trains = await trainsQuery
            .ToListAsync(cancellationToken);

        // Mapping runs on the materialized list. ConsistCount counts the loaded Consist entries,
        // and CurrentBlockName is left null.
        return trains.Select(t => new TrainDto
        {
            Id = t.Id,
            OrganizationId = t.OrganizationId,
            LayoutId = t.LayoutId,
            LayoutName = t.Layout?.Name ?? "(Deleted Layout)",
            Name = t.Name,
            Description = t.Description,
            TrainType = t.TrainType,
            DccAddress = t.DccAddress,
            DccSystem = t.DccSystem,
            CurrentBlockId = t.CurrentBlockId,
            CurrentBlockName = null,
            CurrentSpeed = t.CurrentSpeed,
            Direction = t.Direction,
            OperationMode = t.OperationMode,
            CurrentScheduleId = t.CurrentScheduleId,
            CurrentScheduleName = t.CurrentSchedule?.Name,
            NextMarker = t.NextMarker,
            Length = t.Length,
            MaxSpeed = t.MaxSpeed,
            BrakeCompensation = t.BrakeCompensation,
            ConsistCount = t.Consist.Count,
            CreatedAt = t.CreatedAt,
            UpdatedAt = t.UpdatedAt
        }).ToList();
    }
}
