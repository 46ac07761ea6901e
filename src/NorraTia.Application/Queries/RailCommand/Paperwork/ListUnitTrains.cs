/*
 * Lists the unit trains defined for one layout in the current organization, leaves out
 * soft-deleted ones and orders them by name. The query carries only the layout id. The handler
 * checks the tenant, projects each unit train with its origin and destination industry names, car
 * count, commodity and block release time, and wraps the rows in a result object. A missing tenant
 * or any exception returns Success false with a fixed message, and the exception is logged with
 * the layout id instead of being rethrown.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Paperwork;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Paperwork;

public class ListUnitTrainsQuery : IQuery<ListUnitTrainsResult>
{
    public Guid LayoutId { get; set; }
}

public class ListUnitTrainsResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Starts empty, so failed results hold an empty collection; success replaces it with the
    /// fetched rows.
    /// </summary>
    public List<UnitTrainListDto> UnitTrains { get; set; } = new();
}

public class ListUnitTrainsQueryHandler : IQueryHandler<ListUnitTrainsQuery, ListUnitTrainsResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<ListUnitTrainsQueryHandler> _logger;

    public ListUnitTrainsQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<ListUnitTrainsQueryHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<ListUnitTrainsResult> HandleAsync(ListUnitTrainsQuery query, CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            // Without a tenant the handler fails before reading unit trains.
            if (!tenantId.HasValue)
            {
                return new ListUnitTrainsResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // Name is the only sort key, so unit trains with the same name have no fixed order
            // between them. Both industry names are read through their navigations inside the
            // database projection.
            var items = await _context.UnitTrains
                .Where(u =>
                    u.OrganizationId == tenantId.Value &&
                    u.LayoutId == query.LayoutId &&
                    u.DeletedAt == null)
                .OrderBy(u => u.Name)
                .Select(u => new UnitTrainListDto
                {
                    Id = u.Id,
                    Name = u.Name,
                    OriginIndustryId = u.OriginIndustryId,
                    OriginIndustryName = u.OriginIndustry.Name,
                    DestinationIndustryId = u.DestinationIndustryId,
                    DestinationIndustryName = u.DestinationIndustry.Name,
                    CarCount = u.CarCount,
                    Commodity = u.Commodity,
                    BlockReleaseAt = u.BlockReleaseAt
                })
                .ToListAsync(cancellationToken);

            return new ListUnitTrainsResult
            {
                Success = true,
                UnitTrains = items
            };
        }
        catch (Exception ex)
        {
            // The exception goes to the log with the layout id; the caller gets only the generic
            // message.
            _logger.LogError(ex, "Error listing unit trains for layout {LayoutId}", query.LayoutId);
            return new ListUnitTrainsResult
            {
                Success = false,
                ErrorMessage = "An error occurred while listing unit trains"
            };
        }
    }
}
