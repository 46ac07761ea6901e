using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Operations;

/// <summary>
/// Command to route all car cards on a layout based on their waybills and destinations.
/// Optionally applies the routing by executing MoveCarAsync for each routable car.
/// </summary>
public class RouteAllCarsCommand : ICommand<RouteAllCarsResult>
{
    /// <summary>ID of the layout to route cars on.</summary>
    public Guid LayoutId { get; set; }

    /// <summary>Organization ID for authorization.</summary>
    public Guid OrganizationId { get; set; }

    /// <summary>When true, executes the routing decisions by moving cars to their destinations.</summary>
    public bool ApplyRouting { get; set; }
}

/// <summary>
/// Result of the route all cars operation.
/// </summary>
public class RouteAllCarsResult
{
    /// <summary>Whether the routing operation succeeded.</summary>
    public bool Success { get; set; }

    /// <summary>Error message if routing failed.</summary>
    public string? ErrorMessage { get; set; }

    /// <summary>Total number of cars evaluated.</summary>
    public int TotalCarsEvaluated { get; set; }

    /// <summary>Number of cars with a routing decision other than no destination.</summary>
    public int CarsRouted { get; set; }

    /// <summary>Number of cars held (no destination).</summary>
    public int CarsHeld { get; set; }

    /// <summary>Number of cars actually moved (only when ApplyRouting is true).</summary>
    public int CarsMoved { get; set; }

    /// <summary>Routing decisions for each car.</summary>
    public List<RoutingDecisionSummary> Decisions { get; set; } = new();
}

/// <summary>
/// Summary of a single car's routing decision.
/// </summary>
public class RoutingDecisionSummary
{
    /// <summary>Car card ID.</summary>
    public Guid CarCardId { get; set; }

    /// <summary>Car reporting marks.</summary>
    public string ReportingMarks { get; set; } = string.Empty;

    /// <summary>Destination name.</summary>
    public string DestinationName { get; set; } = string.Empty;

    /// <summary>Routing reason code.</summary>
    public RoutingReason Reason { get; set; }
}

/// <summary>
/// Handler for RouteAllCarsCommand.
/// </summary>
public class RouteAllCarsCommandHandler : ICommandHandler<RouteAllCarsCommand, RouteAllCarsResult>
{
    private readonly ICarRoutingService _carRoutingService;
    private readonly ILogger<RouteAllCarsCommandHandler> _logger;

    public RouteAllCarsCommandHandler(
        ICarRoutingService carRoutingService,
        ILogger<RouteAllCarsCommandHandler> logger)
    {
        _carRoutingService = carRoutingService;
        _logger = logger;
    }

    public async Task<RouteAllCarsResult> HandleAsync(
        RouteAllCarsCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var decisions = await _carRoutingService.RouteAllCarsAsync(
                command.LayoutId,
                command.OrganizationId,
                cancellationToken);

            // CarsRouted plus CarsHeld always equals TotalCarsEvaluated. CarsRouted counts every
            // reason other than NoDestination, including decisions with Success false.
            var result = new RouteAllCarsResult
            {
                Success = true,
                TotalCarsEvaluated = decisions.Count,
                CarsRouted = decisions.Count(d => d.Reason != RoutingReason.NoDestination),
                CarsHeld = decisions.Count(d => d.Reason == RoutingReason.NoDestination)
            };

            // Summaries are built from the routing decisions before any move, so they describe the
            // plan, not what was moved.
            foreach (var decision in decisions)
            {
                result.Decisions.Add(new RoutingDecisionSummary
                {
                    CarCardId = decision.CarCardId,
                    ReportingMarks = decision.ReportingMarks,
                    DestinationName = decision.DestinationName,
                    Reason = decision.Reason
                });
            }

            if (command.ApplyRouting)
            {
                var movedCount = 0;
                // Only successful decisions that have a destination track are applied.
                foreach (var decision in decisions.Where(d =>
                    d.Success &&
                    d.DestinationTrackId.HasValue &&
                    d.Reason != RoutingReason.NoDestination))
                {
                    // Moves run one at a time. A failed move only leaves the count unchanged, but
                    // an exception aborts the command with a failure result, and the counts are
                    // lost.
                    var moveResult = await _carRoutingService.MoveCarAsync(
                        decision.CarCardId,
                        decision.DestinationTrackId!.Value,
                        cancellationToken);

                    if (moveResult.Success)
                    {
                        movedCount++;
                    }
                }

                // CarsMoved stays 0 when ApplyRouting is false.
                result.CarsMoved = movedCount;
            }

            _logger.LogInformation(
                "RouteAllCarsCommand completed: {Total} evaluated, {Routed} routed, {Held} held, {Moved} moved",
                result.TotalCarsEvaluated,
                result.CarsRouted,
                result.CarsHeld,
                result.CarsMoved);

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error routing cars on layout {LayoutId}", command.LayoutId);
            return new RouteAllCarsResult
            {
                Success = false,
                ErrorMessage = "An error occurred while routing cars"
            };
        }
    }
}
