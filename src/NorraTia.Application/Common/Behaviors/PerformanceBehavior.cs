/*
 * Times the rest of the pipeline for each request and logs a warning with the request type name
 * and elapsed milliseconds when the run exceeds a fixed threshold.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Common.Behaviors;

/// <summary>
/// Times each request and logs a warning when it runs longer than <see cref="SlowRequestThreshold"/>.
/// </summary>
public class PerformanceBehavior<TRequest, TResponse> : IPipelineBehavior<TRequest, TResponse>
{
    /// <summary>
    /// The threshold is 500 ms, and the comparison is strictly greater, so a run of exactly 500 ms
    /// is not reported.
    /// </summary>
    private static readonly TimeSpan SlowRequestThreshold = TimeSpan.FromMilliseconds(500);

    private readonly ILogger<PerformanceBehavior<TRequest, TResponse>> _logger;

    public PerformanceBehavior(ILogger<PerformanceBehavior<TRequest, TResponse>> logger)
    {
        _logger = logger;
    }

    public async Task<TResponse> Handle(
        TRequest request,
        RequestHandlerDelegate<TResponse> next,
        CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        var response = await next();
        // The timer stops before the comparison. If the next handler throws, the comparison and
        // warning are skipped.
        stopwatch.Stop();

        if (stopwatch.Elapsed > SlowRequestThreshold)
        {
            _logger.LogWarning(
                "Long running request {RequestName} took {ElapsedMilliseconds}ms",
                typeof(TRequest).Name,
                stopwatch.ElapsedMilliseconds);
        }

        return response;
    }
}
