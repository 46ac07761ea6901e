/*
 * Times every request that passes through the pipeline and reports it to IUsageTracker. A request
 * counts as a command when its type name ends in "Command" and as a query otherwise. Successful
 * commands are recorded with their duration and the optional OperationCode from ITrackedCommand,
 * and queries with a result count. On failure, commands also record a failed command entry, every
 * request records the error, and the exception is then rethrown. Tracker calls are wrapped so
 * their own exceptions are only logged and never change the response or the original exception.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using System.Diagnostics;

namespace NorraTia.Application.Common.Behaviors;

/// <summary>
/// Pipeline behavior that tracks all command and query executions for usage analytics
/// </summary>
public class UsageTrackingBehavior<TRequest, TResponse> : IPipelineBehavior<TRequest, TResponse>
{
    private readonly IUsageTracker _usageTracker;
    private readonly ICurrentUserService _currentUser;
    private readonly ILogger<UsageTrackingBehavior<TRequest, TResponse>> _logger;

    public UsageTrackingBehavior(
        IUsageTracker usageTracker,
        ICurrentUserService currentUser,
        ILogger<UsageTrackingBehavior<TRequest, TResponse>> logger)
    {
        _usageTracker = usageTracker;
        _currentUser = currentUser;
        _logger = logger;
    }

    public async Task<TResponse> Handle(
        TRequest request,
        RequestHandlerDelegate<TResponse> next,
        CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        var requestType = typeof(TRequest).Name;
        // The check uses only the name, so a command type whose name doesn't end in "Command" is
        // tracked as a query.
        var isCommand = requestType.EndsWith("Command");

        var operationCode = request is ITrackedCommand tracked ? tracked.OperationCode : null;

        try
        {
            var response = await next();
            stopwatch.Stop();

            // Track the request; tracking failures never affect the response
            try
            {
                if (isCommand)
                {
                    await _usageTracker.TrackCommandAsync(request, stopwatch.Elapsed, success: true, null, operationCode, cancellationToken);
                }
                else
                {
                    var resultCount = GetResultCount(response);
                    await _usageTracker.TrackQueryAsync(request, stopwatch.Elapsed, resultCount, cancellationToken);
                }
            }
            catch (Exception trackingEx)
            {
                _logger.LogWarning(trackingEx, "Failed to track usage for {RequestType}", requestType);
            }

            return response;
        }
        catch (Exception ex)
        {
            stopwatch.Stop();

            // Track failures
            try
            {
                if (isCommand)
                {
                    await _usageTracker.TrackCommandAsync(request, stopwatch.Elapsed, success: false, ex.Message, operationCode, cancellationToken);
                }

                await _usageTracker.TrackErrorAsync(ex, requestType, cancellationToken);
            }
            catch (Exception trackingEx)
            {
                _logger.LogWarning(trackingEx, "Failed to track error for {RequestType}", requestType);
            }

            throw;
        }
    }

    /// <summary>
    /// Null gives 0. A sequence of reference-type elements gives its item count, so a
    /// List&lt;string&gt; of three gives 3, while a List&lt;int&gt; doesn't match
    /// IEnumerable&lt;object&gt; and falls through. An IPagedResult that isn't such a sequence
    /// gives TotalCount, and anything else counts as 1.
    /// </summary>
    private static int GetResultCount(TResponse response)
    {
        if (response is null) return 0;

        // Try to get count from common collection types
        if (response is IEnumerable<object> enumerable)
            return enumerable.Count();

        // Try to get TotalCount from paged results
        if (response is IPagedResult pagedResult)
            return pagedResult.TotalCount;

        return 1;
    }
}
