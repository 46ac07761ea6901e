/*
 * Routes shipment and passenger demand for one layout on a given game date and era, after
 * confirming that the layout belongs to the requesting organization. The layout ID and era code
 * are checked before the try block, so those failures are neither logged nor caught. The handler
 * then looks up a layout matching both the ID and the organization and calls the routing service
 * with only the layout, date and era. It copies the service's eight counters and its guidance into
 * the application result record and logs the counts. Exceptions from the lookup or the routing are
 * logged and returned as a failure.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Features.OperationsGaming.Commands.RouteShipmentsForLayout;

public record RouteShipmentsForLayoutCommand : ICommand<Result<RouteShipmentsForLayoutResult>>
{
    public Guid LayoutId { get; init; }
    public Guid OrganizationId { get; init; }
    public DateTime GameDate { get; init; }
    public string EraCode { get; init; } = string.Empty;
}

public class RouteShipmentsForLayoutCommandHandler
    : ICommandHandler<RouteShipmentsForLayoutCommand, Result<RouteShipmentsForLayoutResult>>
{
    private readonly IShipmentRoutingService _routing;
    private readonly IApplicationDbContext _context;
    private readonly ILogger<RouteShipmentsForLayoutCommandHandler> _logger;

    public RouteShipmentsForLayoutCommandHandler(
        IShipmentRoutingService routing,
        IApplicationDbContext context,
        ILogger<RouteShipmentsForLayoutCommandHandler> logger)
    {
        _routing = routing;
        _context = context;
        _logger = logger;
    }

    public async Task<Result<RouteShipmentsForLayoutResult>> HandleAsync(
        RouteShipmentsForLayoutCommand command,
        CancellationToken cancellationToken = default)
    {
        if (command.LayoutId == Guid.Empty)
        {
            return Result<RouteShipmentsForLayoutResult>.Failure("Layout ID is required");
        }

        // Blank and whitespace-only codes are rejected here, but a non-blank code is passed on
        // untrimmed.
        if (string.IsNullOrWhiteSpace(command.EraCode))
        {
            return Result<RouteShipmentsForLayoutResult>.Failure("Era code is required");
        }

        try
        {
            // Tenant ownership check before routing.
            var layoutExists = await _context.Layouts
                .FirstOrDefaultAsync(l => l.Id == command.LayoutId && l.OrganizationId == command.OrganizationId, cancellationToken);
            // The routing call below receives no organization ID, so this lookup is the only
            // ownership check and must stay ahead of it. The loaded entity is used only for this
            // null test.
            if (layoutExists is null)
            {
                return Result<RouteShipmentsForLayoutResult>.Failure(
                    $"Layout {command.LayoutId} not found for organization {command.OrganizationId}");
            }

            var result = await _routing.RouteShipmentsForLayoutAsync(
                command.LayoutId, command.GameDate, command.EraCode, cancellationToken).ConfigureAwait(false);

            // The arguments are positional, so their order must match the
            // RouteShipmentsForLayoutResult constructor. If two neighbouring counts share a type,
            // swapping them would still compile.
            var mapped = new RouteShipmentsForLayoutResult(
                result.LayoutId,
                result.ShipmentsRouted,
                result.ShipmentLegsCreated,
                result.PassengerTripsRouted,
                result.PassengerLegsCreated,
                result.LegsWithCarrier,
                result.LegsUnassigned,
                result.ShipmentsBridged,
                result.Guidance);

            _logger.LogInformation(
                "Routed demand for layout {LayoutId}: {Shipments} shipments ({ShipmentLegs} legs), " +
                "{Trips} passenger trips ({PaxLegs} legs); {WithCarrier} legs with carrier, " +
                "{Unassigned} unassigned, {Bridged} bridged cross-org",
                command.LayoutId,
                result.ShipmentsRouted, result.ShipmentLegsCreated,
                result.PassengerTripsRouted, result.PassengerLegsCreated,
                result.LegsWithCarrier, result.LegsUnassigned, result.ShipmentsBridged);

            return Result<RouteShipmentsForLayoutResult>.Success(mapped);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error routing demand for layout {LayoutId}", command.LayoutId);
            return Result<RouteShipmentsForLayoutResult>.Failure("Failed to route demand: " + ex.Message);
        }
    }
}
