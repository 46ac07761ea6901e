namespace NorraTia.Application.Security;

/// <summary>
/// Tool access rule for a specific category, defining what's allowed and under what conditions.
/// </summary>
/// <remarks>
/// Each category has its own rate limits, enabling differentiated resource allocation for
/// analytics versus higher-risk operations like posting and messaging.
/// </remarks>
public class ToolRule
{
    /// <summary>
    /// Gets the tool category this rule applies to.
    /// </summary>
    public ToolCategory Category { get; init; }

    /// <summary>
    /// Gets whether this category is permitted for the organization.
    /// </summary>
    public bool IsAllowed { get; init; }

    /// <summary>
    /// Gets the rate limit configuration specifying maximum invocations per time window.
    /// </summary>
    public RateLimitConfig RateLimit { get; init; }

    /// <summary>
    /// Gets whether tool invocations in this category require human approval before execution.
    /// High-risk categories (e.g., Moderation) have this set to true to enforce
    /// human-in-the-loop governance for sensitive operations.
    /// </summary>
    public bool RequiresApproval { get; init; }
}
