/*
 * Returns the empty-car orders for one layout in the current organization, newest request first.
 * It leaves out soft-deleted orders and, unless the query asks for them, orders already fulfilled.
 * The filter is built in two stages so the fulfilled test is added only when needed. It is then
 * projected into list DTOs that carry the requesting industry's name and the fulfilling car's
 * reporting marks. A missing tenant or any exception becomes a result with Success false and a
 * fixed message, and the exception is logged with the layout id.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Paperwork;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Paperwork;

public class ListEmptyCarOrdersQueryHandler : IQueryHandler<ListEmptyCarOrdersQuery, ListEmptyCarOrdersResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<ListEmptyCarOrdersQueryHandler> _logger;

    public ListEmptyCarOrdersQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<ListEmptyCarOrdersQueryHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<ListEmptyCarOrdersResult> HandleAsync(ListEmptyCarOrdersQuery query, CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            // CurrentTenantId is nullable here; with no value the handler returns a failure before
            // it touches the database.
            if (!tenantId.HasValue)
            {
                return new ListEmptyCarOrdersResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            var dbQuery = _context.EmptyCarOrders
                .Where(o =>
                    o.OrganizationId == tenantId.Value &&
                    o.LayoutId == query.LayoutId &&
                    o.DeletedAt == null);

            // IncludeFulfilled false appends FulfilledAt == null; true leaves open and fulfilled
            // orders together in the list.
            if (!query.IncludeFulfilled)
            {
                dbQuery = dbQuery.Where(o => o.FulfilledAt == null);
            }

            // The null test on FulfilledByCarCard gives FulfilledByReportingMarks null for orders
            // with no card. IsFulfilled comes from FulfilledAt alone, so an order with a
            // FulfilledAt but no card id still counts as fulfilled.
            var orders = await dbQuery
                .OrderByDescending(o => o.RequestedAt)
                .Select(o => new EmptyCarOrderListDto
                {
                    Id = o.Id,
                    RequestingIndustryId = o.RequestingIndustryId,
                    RequestingIndustryName = o.RequestingIndustry.Name,
                    CarTypeRequested = o.CarTypeRequested,
                    Quantity = o.Quantity,
                    RequestedAt = o.RequestedAt,
                    FulfilledAt = o.FulfilledAt,
                    FulfilledByCarCardId = o.FulfilledByCarCardId,
                    FulfilledByReportingMarks = o.FulfilledByCarCard != null
                        ? o.FulfilledByCarCard.ReportingMarks
                        : null,
                    Notes = o.Notes,
                    IsFulfilled = o.FulfilledAt != null
                })
                .ToListAsync(cancellationToken);

            return new ListEmptyCarOrdersResult
            {
                Success = true,
                Orders = orders
            };
        }
        catch (Exception ex)
        {
            // Every exception is caught here, cancellation included, and only the log keeps the
            // detail; the caller gets a generic message.
            _logger.LogError(ex, "Error listing empty-car orders for layout {LayoutId}", query.LayoutId);
            return new ListEmptyCarOrdersResult
            {
                Success = false,
                ErrorMessage = "An error occurred while listing empty-car orders"
            };
        }
    }
}
