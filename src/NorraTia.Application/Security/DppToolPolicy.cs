namespace NorraTia.Application.Security;

/// <summary>
/// Per-organization policy for tool capability management and rate limiting.
/// </summary>
/// <remarks>
/// Controls which tool categories are accessible, defines per-category rate limits, and flags
/// operations that require human review.
/// </remarks>
public class DppToolPolicy
{
    /// <summary>Gets the organization to which this policy applies.</summary>
    public Guid OrganizationId { get; init; }

    /// <summary>Gets the operational profile determining tool access restrictions.</summary>
    public ToolProfile Profile { get; init; } = ToolProfile.Standard;

    /// <summary>Gets the per-category rules defining access, rate limits, and approval requirements.</summary>
    public IReadOnlyList<ToolRule> Rules { get; init; } = Array.Empty<ToolRule>();

    /// <summary>Gets the UTC timestamp when this policy was last modified.</summary>
    public DateTime UpdatedAt { get; init; } = DateTime.UtcNow;

    /// <summary>Gets the user who last updated this policy, if set by a human administrator.</summary>
    public Guid? UpdatedByUserId { get; init; }

    /// <summary>
    /// Creates a standard default policy for a newly onboarded organization.
    /// </summary>
    public static DppToolPolicy CreateDefault(Guid organizationId) => new()
    {
        OrganizationId = organizationId,
        Profile = ToolProfile.Standard,
        Rules = new List<ToolRule>
        {
            new()
            {
                // Analytics is the only category limited per minute; its 60 calls per minute allow
                // far more traffic than any hourly limit below. Posting is the tightest at 10 per
                // hour, then Messaging at 20, with ContentCreation and Moderation at 30 each.
                // Every default rule is allowed, so a new organization starts with all five
                // categories open. Moderation is the only one with RequiresApproval set to true.
                // That flag does not deny the call. It marks it for human approval, matching
                // PolicyDecision.RequireApproval, which keeps IsAllowed true. Each category
                // appears exactly once in this list.
                Category = ToolCategory.Analytics,
                IsAllowed = true,
                RateLimit = RateLimitConfig.PerMinute(60),
                RequiresApproval = false
            },
            new()
            {
                Category = ToolCategory.ContentCreation,
                IsAllowed = true,
                RateLimit = RateLimitConfig.PerHour(30),
                RequiresApproval = false
            },
            new()
            {
                Category = ToolCategory.Posting,
                IsAllowed = true,
                RateLimit = RateLimitConfig.PerHour(10),
                RequiresApproval = false
            },
            new()
            {
                Category = ToolCategory.Messaging,
                IsAllowed = true,
                RateLimit = RateLimitConfig.PerHour(20),
                RequiresApproval = false
            },
            new()
            {
                Category = ToolCategory.Moderation,
                IsAllowed = true,
                RateLimit = RateLimitConfig.PerHour(30),
                RequiresApproval = true
            }
        },
        UpdatedAt = DateTime.UtcNow
    };
}
