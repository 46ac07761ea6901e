/*
 * Three read-only queries for a layout's operating session: its active switchlists, the cars ready
 * for pickup and the cars to spot. Each query carries only a layout id, and each handler follows
 * the same path. It rejects an empty id, passes the id and cancellation token to an injected
 * service, and wraps the returned list in a successful Result. Any exception, including one raised
 * by cancellation, is logged with the layout id and turned into a failed Result instead of
 * propagating. The handlers share no state beyond the injected services.
 */
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.SharedKernel;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Features.OperationsGaming.Queries;

/// <summary>
/// Get active switchlists for a layout
/// </summary>
public record GetActiveSwitchlistsQuery : IQuery<Result<List<SwitchList>>>
{
    /// <summary>
    /// Left unset, this stays Guid.Empty, which the handler rejects before any service call.
    /// </summary>
    public Guid LayoutId { get; init; }
}

/// <summary>
/// Handler for getting active switchlists
/// </summary>
public class GetActiveSwitchlistsQueryHandler : IQueryHandler<GetActiveSwitchlistsQuery, Result<List<SwitchList>>>
{
    /// <summary>
    /// Supplies the switchlist data; this handler only forwards the layout id and token to it.
    /// </summary>
    private readonly ISwitchlistGeneratorService _switchlistService;
    private readonly ILogger<GetActiveSwitchlistsQueryHandler> _logger;

    public GetActiveSwitchlistsQueryHandler(
        ISwitchlistGeneratorService switchlistService,
        ILogger<GetActiveSwitchlistsQueryHandler> logger)
    {
        _switchlistService = switchlistService;
        _logger = logger;
    }

    /// <summary>
    /// Callers always get a Result back, never an exception: validation failures and thrown errors
    /// both become Failure.
    /// </summary>
    public async Task<Result<List<SwitchList>>> HandleAsync(
        GetActiveSwitchlistsQuery query,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // An empty id fails fast without logging, since it is a caller error rather than a
            // service error.
            if (query.LayoutId == Guid.Empty)
            {
                return Result<List<SwitchList>>.Failure("Layout ID is required");
            }

            // The service's list goes into Success unchanged, so an empty list is still a success.
            var switchlists = await _switchlistService.GetActiveSwitchlistsAsync(query.LayoutId, cancellationToken);
            return Result<List<SwitchList>>.Success(switchlists);
        }
        catch (Exception ex)
        {
            // The layout id is logged as a structured property so the failing layout can be found
            // in the logs.
            _logger.LogError(ex, "Error getting active switchlists for layout {LayoutId}", query.LayoutId);
            // The exception message is placed in the failure text, so callers see the underlying
            // error, not just a generic message.
            return Result<List<SwitchList>>.Failure($"Failed to get active switchlists: {ex.Message}");
        }
    }
}

/// <summary>
/// Get cars ready for pickup (destination reached)
/// </summary>
public record GetCarsReadyForPickupQuery : IQuery<Result<List<CarCardWithWaybill>>>
{
    /// <summary>
    /// Must be non-empty; Guid.Empty returns "Layout ID is required".
    /// </summary>
    public Guid LayoutId { get; init; }
}

/// <summary>
/// Handler for getting cars ready for pickup
/// </summary>
public class GetCarsReadyForPickupQueryHandler : IQueryHandler<GetCarsReadyForPickupQuery, Result<List<CarCardWithWaybill>>>
{
    /// <summary>
    /// Both car queries in this file get their data from this forwarding service, through different
    /// methods.
    /// </summary>
    private readonly ICarForwardingService _carForwardingService;
    private readonly ILogger<GetCarsReadyForPickupQueryHandler> _logger;

    public GetCarsReadyForPickupQueryHandler(
        ICarForwardingService carForwardingService,
        ILogger<GetCarsReadyForPickupQueryHandler> logger)
    {
        _carForwardingService = carForwardingService;
        _logger = logger;
    }

    /// <summary>
    /// Same flow as the switchlist handler; only the service method and the message wording differ.
    /// </summary>
    public async Task<Result<List<CarCardWithWaybill>>> HandleAsync(
        GetCarsReadyForPickupQuery query,
        CancellationToken cancellationToken = default)
    {
        try
        {
            if (query.LayoutId == Guid.Empty)
            {
                return Result<List<CarCardWithWaybill>>.Failure("Layout ID is required");
            }

            // Each item pairs a car card with its waybill, as the service supplies them; nothing
            // is filtered or re-sorted here.
            var cars = await _carForwardingService.GetCarsReadyForPickupAsync(query.LayoutId, cancellationToken);
            return Result<List<CarCardWithWaybill>>.Success(cars);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting cars ready for pickup for layout {LayoutId}", query.LayoutId);
            return Result<List<CarCardWithWaybill>>.Failure($"Failed to get cars ready for pickup: {ex.Message}");
        }
    }
}

/// <summary>
/// Get cars that need to be spotted at current location
/// </summary>
public record GetCarsToSpotQuery : IQuery<Result<List<CarCardWithWaybill>>>
{
    /// <summary>
    /// Must be non-empty; Guid.Empty returns "Layout ID is required".
    /// </summary>
    public Guid LayoutId { get; init; }
}

/// <summary>
/// Handler for getting cars to spot
/// </summary>
public class GetCarsToSpotQueryHandler : IQueryHandler<GetCarsToSpotQuery, Result<List<CarCardWithWaybill>>>
{
    private readonly ICarForwardingService _carForwardingService;
    private readonly ILogger<GetCarsToSpotQueryHandler> _logger;

    public GetCarsToSpotQueryHandler(
        ICarForwardingService carForwardingService,
        ILogger<GetCarsToSpotQueryHandler> logger)
    {
        _carForwardingService = carForwardingService;
        _logger = logger;
    }

    /// <summary>
    /// Same validate, delegate, wrap and catch sequence as the other two handlers.
    /// </summary>
    public async Task<Result<List<CarCardWithWaybill>>> HandleAsync(
        GetCarsToSpotQuery query,
        CancellationToken cancellationToken = default)
    {
        try
        {
            if (query.LayoutId == Guid.Empty)
            {
                return Result<List<CarCardWithWaybill>>.Failure("Layout ID is required");
            }

            // The token is passed on, so cancellation inside the service lands in the catch below
            // as a failed Result.
            var cars = await _carForwardingService.GetCarsToSpotAsync(query.LayoutId, cancellationToken);
            return Result<List<CarCardWithWaybill>>.Success(cars);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting cars to spot for layout {LayoutId}", query.LayoutId);
            return Result<List<CarCardWithWaybill>>.Failure($"Failed to get cars to spot: {ex.Message}");
        }
    }
}
