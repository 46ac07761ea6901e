/*
 * Wraps pipeline requests that opt in through IRetryableRequest with a Polly retry policy around a
 * circuit breaker. Both are triggered by HttpRequestException, TaskCanceledException or
 * TimeoutException. Each behavior instance builds its policy once in the constructor, so the
 * breaker's failure count and open state belong to that instance and are shared by every request
 * it handles. Requests that don't implement the interface, or whose EnableRetry is false, go
 * straight to the next handler. An open circuit surfaces as an ApplicationException, and any other
 * failure is logged and rethrown unchanged.
 */
using System.Net.Http;
using Microsoft.Extensions.Logging;
using Polly;
using Polly.CircuitBreaker;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Common.Behaviors;

/// <summary>
/// Adds retry and circuit breaker policies to requests with IRetryableRequest
/// </summary>
public class RetryBehavior<TRequest, TResponse> : IPipelineBehavior<TRequest, TResponse>
{
    private readonly ILogger<RetryBehavior<TRequest, TResponse>> _logger;
    private readonly IAsyncPolicy<TResponse> _retryPolicy;

    public RetryBehavior(ILogger<RetryBehavior<TRequest, TResponse>> logger)
    {
        _logger = logger;

        // Retry is the outer layer and the breaker the inner one, so every attempt passes through
        // the breaker. Waits are 2^attempt seconds: 2, 4, then 8. Against a host that keeps
        // failing, attempts one to three fail and the third trips the breaker for 30 seconds.
        // After the 8-second wait the fourth attempt is refused with BrokenCircuitException, which
        // the retry policy doesn't handle.
        _retryPolicy = Policy<TResponse>
            .Handle<HttpRequestException>()
            .Or<TaskCanceledException>()
            .Or<TimeoutException>()
            .WaitAndRetryAsync(
                retryCount: 3,
                sleepDurationProvider: retryAttempt => TimeSpan.FromSeconds(Math.Pow(2, retryAttempt)),
                onRetry: (outcome, timespan, retryCount, context) =>
                {
                    var requestName = typeof(TRequest).Name;
                    _logger.LogWarning(
                        "Retry {RetryCount} after {Delay}ms for {RequestName}",
                        retryCount,
                        timespan.TotalMilliseconds,
                        requestName);
                })
            .WrapAsync(Policy<TResponse>
                .Handle<HttpRequestException>()
                .Or<TaskCanceledException>()
                .Or<TimeoutException>()
                .CircuitBreakerAsync(
                    handledEventsAllowedBeforeBreaking: 3,
                    durationOfBreak: TimeSpan.FromSeconds(30),
                    onBreak: (outcome, duration) =>
                    {
                        _logger.LogError(
                            "Circuit breaker opened for {Duration}s",
                            duration.TotalSeconds);
                    },
                    onReset: () =>
                    {
                        _logger.LogInformation("Circuit breaker reset");
                    }));
    }

    public async Task<TResponse> Handle(
        TRequest request,
        RequestHandlerDelegate<TResponse> next,
        CancellationToken cancellationToken)
    {
        // Skip retry if request doesn't support it
        if (request is not IRetryableRequest retryableRequest || !retryableRequest.EnableRetry)
        {
            return await next();
        }

        var requestName = typeof(TRequest).Name;

        try
        {
            return await _retryPolicy.ExecuteAsync(async () => await next());
        }
        catch (BrokenCircuitException ex)
        {
            // Reached when the breaker is already open or opens during the retries; the original
            // exception is kept as the inner exception.
            _logger.LogError(ex, "Circuit breaker is open for {RequestName}", requestName);
            throw new ApplicationException("Service temporarily unavailable. Please try again later.", ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Request {RequestName} failed after all retries", requestName);
            // A bare throw keeps the original stack trace. Exceptions other than the three handled
            // types are not retried and land here after the first attempt.
            throw;
        }
    }
}

/// <summary>
/// Interface for requests that should use retry policies
/// </summary>
public interface IRetryableRequest
{
    /// <summary>
    /// Whether to enable retry for this request
    /// </summary>
    bool EnableRetry { get; }

    /// <summary>
    /// Maximum retry attempts (overrides default if set)
    /// </summary>
    int? MaxRetryAttempts { get; }

    /// <summary>
    /// Delay between retries in milliseconds
    /// </summary>
    int? RetryDelayMilliseconds { get; }
}

/// <summary>
/// Base class for commands that should be retryable
/// </summary>
public abstract class RetryableCommand<TResponse> : ICommand<TResponse>, IRetryableRequest
{
    public virtual bool EnableRetry => true;
    public virtual int? MaxRetryAttempts => null;
    public virtual int? RetryDelayMilliseconds => null;
}

/// <summary>
/// Base class for queries that should be retryable
/// </summary>
public abstract class RetryableQuery<TResponse> : IQuery<TResponse>, IRetryableRequest
{
    public virtual bool EnableRetry => true;
    public virtual int? MaxRetryAttempts => null;
    public virtual int? RetryDelayMilliseconds => null;
}
