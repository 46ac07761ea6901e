namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for persisting exceptions to the database and alerting administrators.
/// Used by ExceptionHandlingBehavior to record unhandled exceptions.
/// </summary>
public interface IExceptionPersistenceService
{
    /// <summary>
    /// Persists an unhandled exception to the database for tracking and analysis.
    /// Also alerts administrators of critical exceptions (Exception type, no InnerException).
    /// </summary>
    /// <param name="correlationId">Request correlation ID for tracking</param>
    /// <param name="requestName">Name of the MediatR request that failed</param>
    /// <param name="exception">The unhandled exception</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task PersistExceptionAsync(string correlationId, string requestName, Exception exception, CancellationToken cancellationToken = default);
}
