namespace NorraTia.Application.Common.Behaviors;

/// <summary>
/// Interface for requests that support automatic retry on transient failures.
/// </summary>
public interface IRetryableRequest
{
    /// <summary>
    /// Gets whether retries are enabled for this request.
    /// </summary>
    bool EnableRetry { get; }

    /// <summary>
    /// Gets the maximum number of retry attempts.
    /// </summary>
    int? MaxRetryAttempts { get; }

    /// <summary>
    /// Gets the delay between retries in milliseconds.
    /// </summary>
    int? RetryDelayMilliseconds { get; }
}
