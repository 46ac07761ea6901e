/*
 * Every request passes through this wrapper around the rest of the pipeline: an exception that is
 * not filtered out is logged, recorded under the current correlation id, then rethrown, so callers
 * still see the original failure.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;

namespace NorraTia.Application.Common.Behaviors;

/// <summary>
/// Outermost behavior: logs an exception escaping the pipeline, persists it through
/// <see cref="IExceptionPersistenceService"/> under the request's correlation id, and rethrows it.
/// Validation failures and cancellations are expected outcomes and pass through unrecorded.
/// </summary>
public class ExceptionHandlingBehavior<TRequest, TResponse> : IPipelineBehavior<TRequest, TResponse>
{
    private readonly IExceptionPersistenceService _exceptionPersistence;
    private readonly ICorrelationContext _correlationContext;
    private readonly ILogger<ExceptionHandlingBehavior<TRequest, TResponse>> _logger;

    public ExceptionHandlingBehavior(
        IExceptionPersistenceService exceptionPersistence,
        ICorrelationContext correlationContext,
        ILogger<ExceptionHandlingBehavior<TRequest, TResponse>> logger)
    {
        _exceptionPersistence = exceptionPersistence;
        _correlationContext = correlationContext;
        _logger = logger;
    }

    public async Task<TResponse> Handle(
        TRequest request,
        RequestHandlerDelegate<TResponse> next,
        CancellationToken cancellationToken)
    {
        // The filter below lets Behaviors.ValidationException pass untouched, which also covers
        // the handler-level Exceptions.ValidationException that derives from it, as well as any
        // OperationCanceledException subclass.
        try
        {
            return await next();
        }
        catch (Exception ex) when (ex is not ValidationException and not OperationCanceledException)
        {
            var requestName = typeof(TRequest).Name;
            // A missing correlation id is logged and stored as an empty string.
            var correlationId = _correlationContext.CorrelationId ?? string.Empty;
            _logger.LogError(ex,
                "Unhandled exception for {RequestName} (CorrelationId={CorrelationId})",
                requestName, correlationId);

            // CancellationToken.None means a request token that is already cancelled cannot stop
            // the record from being written.
            await _exceptionPersistence.PersistExceptionAsync(correlationId, requestName, ex, CancellationToken.None);
            // A bare throw keeps the original stack trace.
            throw;
        }
    }
}
