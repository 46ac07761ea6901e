/*
 * Wraps each pipeline request in two information logs. The first is written before calling the
 * next handler and carries the request type name and the current correlation id; the second is
 * written after the next handler returns.
 */
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Common.Behaviors;

/// <summary>
/// Logs the start and end of every command and query with its correlation id.
/// </summary>
public class LoggingBehavior<TRequest, TResponse> : IPipelineBehavior<TRequest, TResponse>
{
    private readonly ICorrelationContext _correlationContext;
    private readonly ILogger<LoggingBehavior<TRequest, TResponse>> _logger;

    public LoggingBehavior(
        ICorrelationContext correlationContext,
        ILogger<LoggingBehavior<TRequest, TResponse>> logger)
    {
        _correlationContext = correlationContext;
        _logger = logger;
    }

    public async Task<TResponse> Handle(
        TRequest request,
        RequestHandlerDelegate<TResponse> next,
        CancellationToken cancellationToken)
    {
        var requestName = typeof(TRequest).Name;
        _logger.LogInformation(
            "Handling {RequestName} (CorrelationId={CorrelationId})",
            requestName, _correlationContext.CorrelationId);

        // No try/finally surrounds this call, so when the next handler throws, the "Handled" entry
        // is not written.
        var response = await next();

        _logger.LogInformation("Handled {RequestName}", requestName);
        return response;
    }
}
