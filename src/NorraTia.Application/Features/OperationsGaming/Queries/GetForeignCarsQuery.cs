/*
 * Returns the foreign-car statuses for one layout, wrapped in a Result, by delegating to the
 * car-forwarding service. The handler itself adds only an empty-ID check and turns any exception
 * into a logged failure that carries the exception message.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Features.OperationsGaming.Queries;

/// <summary>
/// Query to get foreign cars needing to be sent home from a layout.
/// </summary>
public record GetForeignCarsQuery : IQuery<Result<List<ForeignCarStatus>>>
{
    /// <summary>
    /// Gets the layout ID to check for foreign cars.
    /// </summary>
    public Guid LayoutId { get; init; }
}

/// <summary>
/// Handles the GetForeignCarsQuery.
/// </summary>
public class GetForeignCarsQueryHandler : IQueryHandler<GetForeignCarsQuery, Result<List<ForeignCarStatus>>>
{
    private readonly ICarForwardingService _carForwardingService;
    private readonly ILogger<GetForeignCarsQueryHandler> _logger;

    public GetForeignCarsQueryHandler(
        ICarForwardingService carForwardingService,
        ILogger<GetForeignCarsQueryHandler> logger)
    {
        _carForwardingService = carForwardingService;
        _logger = logger;
    }

    public async Task<Result<List<ForeignCarStatus>>> HandleAsync(GetForeignCarsQuery query, CancellationToken cancellationToken = default)
    {
        try
        {
            // An unset LayoutId defaults to Guid.Empty, so such a query fails without reaching the
            // service.
            if (query.LayoutId == Guid.Empty)
            {
                return Result<List<ForeignCarStatus>>.Failure("Layout ID is required");
            }

            var foreignCars = await _carForwardingService.GetForeignCarsAsync(query.LayoutId, cancellationToken);

            // The service's list is returned as is. An empty list still counts as success.
            return Result<List<ForeignCarStatus>>.Success(foreignCars);
        }
        catch (Exception ex)
        {
            // Exceptions, including cancellation of the token, are logged with the layout ID and
            // returned as a failure rather than rethrown.
            _logger.LogError(ex, "Error getting foreign cars for layout {LayoutId}", query.LayoutId);
            return Result<List<ForeignCarStatus>>.Failure($"Failed to get foreign cars: {ex.Message}");
        }
    }
}
