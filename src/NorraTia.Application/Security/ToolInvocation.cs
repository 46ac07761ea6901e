namespace NorraTia.Application.Security;

/// <summary>
/// Represents an agent request to invoke a tool, submitted for policy evaluation before execution.
/// </summary>
/// <remarks>
/// It enables policy enforcement without coupling the policy engine to specific tool implementations.
/// The policy evaluation can examine the tool name, parameters, and destructive flag to determine
/// if the invocation should proceed, be flagged for human approval, or be blocked outright.
/// </remarks>
public class ToolInvocation
{
    /// <summary>
    /// Gets the tool name (e.g., "Twilio.SendSms"). This identifies which tool is being invoked
    /// and is matched against the organization's capability policy.
    /// </summary>
    public string ToolName { get; init; } = string.Empty;

    /// <summary>
    /// Gets the tool category this invocation belongs to.
    /// This determines which policy rule applies and what rate limits are enforced.
    /// </summary>
    public ToolCategory Category { get; init; }

    /// <summary>
    /// Gets the tool parameters as a dictionary of key-value pairs.
    /// </summary>
    public IReadOnlyDictionary<string, string> Parameters { get; init; } = new Dictionary<string, string>();

    /// <summary>
    /// Gets the agent identifier that is requesting this invocation.
    /// This allows the policy engine to distinguish between different agent instances
    /// operating within the same organization.
    /// </summary>
    public string AgentId { get; init; } = string.Empty;

    /// <summary>
    /// Gets the organization context for this invocation.
    /// This is the primary isolation boundary for tool access decisions.
    /// </summary>
    public Guid OrganizationId { get; init; }

    /// <summary>
    /// Gets whether this invocation is destructive (e.g., permanent deletion, unpublishing).
    /// </summary>
    public bool IsDestructive { get; init; }

    /// <summary>
    /// Gets the timestamp when the invocation was requested.
    /// </summary>
    public DateTime RequestedAt { get; init; } = DateTime.UtcNow;
}
