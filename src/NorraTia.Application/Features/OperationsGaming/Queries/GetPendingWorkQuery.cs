/*
 * Gets the pending industry work for a layout from the switchlist generator service and returns it
 * as a Result. Apart from refusing an empty layout ID, the handler only forwards the call. Any
 * exception is logged with the layout ID and returned as a failure whose text includes the
 * exception message.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Features.OperationsGaming.Queries;

/// <summary>
/// Query to get pending industry work for a layout.
/// </summary>
public record GetPendingWorkQuery : IQuery<Result<List<IndustryWorkSummary>>>
{
    /// <summary>
    /// Gets the layout ID.
    /// </summary>
    public Guid LayoutId { get; init; }
}

/// <summary>
/// Handles the GetPendingWorkQuery.
/// </summary>
public class GetPendingWorkQueryHandler : IQueryHandler<GetPendingWorkQuery, Result<List<IndustryWorkSummary>>>
{
    private readonly ISwitchlistGeneratorService _switchlistService;
    private readonly ILogger<GetPendingWorkQueryHandler> _logger;

    public GetPendingWorkQueryHandler(
        ISwitchlistGeneratorService switchlistService,
        ILogger<GetPendingWorkQueryHandler> logger)
    {
        _switchlistService = switchlistService;
        _logger = logger;
    }

    public async Task<Result<List<IndustryWorkSummary>>> HandleAsync(
        GetPendingWorkQuery query,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // A default-constructed query carries Guid.Empty, which fails here before any
            // switchlist work is requested.
            if (query.LayoutId == Guid.Empty)
            {
                return Result<List<IndustryWorkSummary>>.Failure("Layout ID is required");
            }

            var pendingWork = await _switchlistService.GetPendingWorkAsync(
                query.LayoutId,
                cancellationToken);

            // Whatever list the service returns is passed back unchanged. An empty list means
            // success with no pending work.
            return Result<List<IndustryWorkSummary>>.Success(pendingWork);
        }
        catch (Exception ex)
        {
            // All exceptions, cancellation included, end here instead of propagating to the
            // caller.
            _logger.LogError(ex, "Error getting pending work for layout {LayoutId}", query.LayoutId);
            return Result<List<IndustryWorkSummary>>.Failure($"Failed to get pending work: {ex.Message}");
        }
    }
}
