namespace NorraTia.Application.Security;

/// <summary>
/// Rate limit configuration specifying the maximum invocations allowed within a time window.
/// </summary>
/// <remarks>
/// Applied per tool category to prevent runaway agent loops and cost spikes. A legitimate
/// use case might produce a burst of invocations in a short window; the rate limit should
/// be set high enough to allow normal bursts while blocking pathological behavior.
/// </remarks>
public class RateLimitConfig
{
    /// <summary>
    /// Gets the maximum number of invocations allowed within the time window.
    /// </summary>
    public int MaxInvocations { get; init; }

    /// <summary>
    /// Gets the time window over which invocations are counted.
    /// </summary>
    public TimeSpan TimeWindow { get; init; }

    /// <summary>
    /// Creates a rate limit allowing a maximum number of invocations per hour.
    /// </summary>
    public static RateLimitConfig PerHour(int maxInvocations) => new()
    {
        MaxInvocations = maxInvocations,
        TimeWindow = TimeSpan.FromHours(1)
    };

    /// <summary>
    /// Creates a rate limit allowing a maximum number of invocations per minute.
    /// </summary>
    public static RateLimitConfig PerMinute(int maxInvocations) => new()
    {
        MaxInvocations = maxInvocations,
        TimeWindow = TimeSpan.FromMinutes(1)
    };

    /// <summary>
    /// Creates a rate limit allowing a maximum number of invocations per day.
    /// </summary>
    public static RateLimitConfig PerDay(int maxInvocations) => new()
    {
        MaxInvocations = maxInvocations,
        TimeWindow = TimeSpan.FromDays(1)
    };
}
