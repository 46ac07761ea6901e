/*
 * Lists the locomotive cards of one layout in the current organization, leaves out soft-deleted
 * cards and sorts the rest by reporting marks and then road number. The query class carries only
 * the layout id. The handler checks the tenant, runs one database projection into list DTOs
 * holding the DCC, function-map and assignment fields, and wraps the list in a result object. A
 * missing tenant or any exception returns Success false with a fixed message. The exception is
 * logged with the layout id instead of being rethrown.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Paperwork;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Paperwork;

public class ListLocomotiveCardsQuery : IQuery<ListLocomotiveCardsResult>
{
    public Guid LayoutId { get; set; }
}

/// <summary>
/// Result envelope: Success tells whether Locos holds the query's rows, and ErrorMessage is set
/// only on the failure paths.
/// </summary>
public class ListLocomotiveCardsResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Starts as an empty list, so failure results carry no null collection; on success the fetched
    /// list replaces it.
    /// </summary>
    public List<LocomotiveCardListDto> Locos { get; set; } = new();
}

public class ListLocomotiveCardsQueryHandler : IQueryHandler<ListLocomotiveCardsQuery, ListLocomotiveCardsResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<ListLocomotiveCardsQueryHandler> _logger;

    public ListLocomotiveCardsQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<ListLocomotiveCardsQueryHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<ListLocomotiveCardsResult> HandleAsync(ListLocomotiveCardsQuery query, CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            // Without a tenant the handler fails at once, and no query runs against the cards.
            if (!tenantId.HasValue)
            {
                return new ListLocomotiveCardsResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // The second sort key orders cards that share reporting marks, so two cards marked
            // alike come out by road number.
            var locos = await _context.LocomotiveCards
                .Where(l =>
                    l.OrganizationId == tenantId.Value &&
                    l.LayoutId == query.LayoutId &&
                    l.DeletedAt == null)
                .OrderBy(l => l.ReportingMarks)
                .ThenBy(l => l.RoadNumber)
                .Select(l => new LocomotiveCardListDto
                {
                    Id = l.Id,
                    ReportingMarks = l.ReportingMarks,
                    RoadNumber = l.RoadNumber,
                    LocomotiveClass = l.LocomotiveClass,
                    DccAddress = l.DccAddress,
                    DccChannel = l.DccChannel,
                    NormalAssignment = l.NormalAssignment,
                    FunctionMap = l.FunctionMap,
                    AssignedTrainSymbol = l.AssignedTrainSymbol,
                    RollingStockId = l.RollingStockId
                })
                .ToListAsync(cancellationToken);

            return new ListLocomotiveCardsResult
            {
                Success = true,
                Locos = locos
            };
        }
        catch (Exception ex)
        {
            // The exception and layout id go to the log; the caller sees only the generic message
            // below.
            _logger.LogError(ex, "Error listing locomotive cards for layout {LayoutId}", query.LayoutId);
            return new ListLocomotiveCardsResult
            {
                Success = false,
                ErrorMessage = "An error occurred while listing locomotive cards"
            };
        }
    }
}
