/*
 * Lists the current tenant's undeleted trains on a single layout as TrainDto items, optionally
 * narrowed by a text search and sorted by a chosen key. The layout, tenant and soft-delete
 * conditions form one base filter. The search and ordering are added to the IQueryable before a
 * single ToListAsync, and mapping to DTOs runs in memory afterwards.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Queries.Trains;

public class ListTrainsByLayoutQuery : IQuery<List<TrainDto>>
{
    /// <summary>
    /// Compared for equality in the base filter, so a layout id with no trains for this tenant
    /// gives an empty list, not an error.
    /// </summary>
    public Guid LayoutId { get; set; }
    public string? SearchTerm { get; set; }
    /// <summary>
    /// Lowercased and matched against "name", "dccaddress" or "speed". Anything else, null
    /// included, falls back to CreatedAt, ascending unless SortDescending is set.
    /// </summary>
    public string? SortBy { get; set; }
    public bool SortDescending { get; set; }
}

public class ListTrainsByLayoutQueryHandler : IQueryHandler<ListTrainsByLayoutQuery, List<TrainDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public ListTrainsByLayoutQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<List<TrainDto>> HandleAsync(ListTrainsByLayoutQuery query, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.CurrentTenantId;
        if (!tenantId.HasValue)
        {
            // No tenant means an empty list rather than null.
            return new List<TrainDto>();
        }

        var trainsQuery = _context.Trains
            .Include(t => t.Layout)
            .Include(t => t.CurrentSchedule)
            .Include(t => t.Consist)
            .Where(t => t.LayoutId == query.LayoutId && t.OrganizationId == tenantId.Value && t.DeletedAt == null)
            .AsQueryable();

        // Search filter
        if (!string.IsNullOrWhiteSpace(query.SearchTerm))
        {
            // The search is case-insensitive over name, description and train type. For example,
            // "frei" matches a TrainType of "Freight". Null description or type fields are skipped
            // rather than compared.
            var searchTerm = query.SearchTerm.ToLower();
            trainsQuery = trainsQuery.Where(t =>
                t.Name.ToLower().Contains(searchTerm) ||
                (t.Description != null && t.Description.ToLower().Contains(searchTerm)) ||
                (t.TrainType != null && t.TrainType.ToLower().Contains(searchTerm))
            );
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

        // Search and ordering were only composed on the IQueryable up to here, so they run in the
        // database as one query at this point.
        var trains = await trainsQuery
            .ToListAsync(cancellationToken);

        // LayoutName is read straight from the included Layout. CurrentBlockName stays null, and
        // ConsistCount is the count of the loaded Consist collection.
        return trains.Select(t => new TrainDto
        {
            Id = t.Id,
            OrganizationId = t.OrganizationId,
            LayoutId = t.LayoutId,
            LayoutName = t.Layout.Name,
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
