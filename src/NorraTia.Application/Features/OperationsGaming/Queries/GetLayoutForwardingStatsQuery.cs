/*
 * Fetches car-forwarding statistics for a layout through the car-forwarding service and wraps them
 * in a Result. The handler validates only that a layout ID was supplied. Any exception thrown by
 * the service is logged together with the layout ID and converted into a failure that includes the
 * exception message.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Features.OperationsGaming.Queries;

/// <summary>
/// Query to get car forwarding statistics for a layout.
/// </summary>
public record GetLayoutForwardingStatsQuery : IQuery<Result<CarForwardingStats>>
{
    /// <summary>
    /// Gets the layout ID to get stats for.
    /// </summary>
    public Guid LayoutId { get; init; }
}

/// <summary>
/// Handles the GetLayoutForwardingStatsQuery.
/// </summary>
public class GetLayoutForwardingStatsQueryHandler : IQueryHandler<GetLayoutForwardingStatsQuery, Result<CarForwardingStats>>
{
    private readonly ICarForwardingService _carForwardingService;
    private readonly ILogger<GetLayoutForwardingStatsQueryHandler> _logger;

    public GetLayoutForwardingStatsQueryHandler(
        ICarForwardingService carForwardingService,
        ILogger<GetLayoutForwardingStatsQueryHandler> logger)
    {
        _carForwardingService = carForwardingService;
        _logger = logger;
    }

    public async Task<Result<CarForwardingStats>> HandleAsync(GetLayoutForwardingStatsQuery query, CancellationToken cancellationToken = default)
    {
        try
        {
            // Guid.Empty is what an unset LayoutId holds. It is rejected here so the service never
            // receives it.
            if (query.LayoutId == Guid.Empty)
            {
                return Result<CarForwardingStats>.Failure("Layout ID is required");
            }

            var stats = await _carForwardingService.GetLayoutStatsAsync(query.LayoutId, cancellationToken);

            // The stats object from the service is wrapped without inspection. No null check is
            // made on it.
            return Result<CarForwardingStats>.Success(stats);
        }
        catch (Exception ex)
        {
            // This also catches cancellation of the token, so the caller sees a failure result
            // rather than an exception.
            _logger.LogError(ex, "Error getting forwarding stats for layout {LayoutId}", query.LayoutId);
            return Result<CarForwardingStats>.Failure($"Failed to get layout stats: {ex.Message}");
        }
    }
}
