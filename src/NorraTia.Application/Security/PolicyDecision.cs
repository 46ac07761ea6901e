namespace NorraTia.Application.Security;

/// <summary>
/// Result of evaluating an agent tool invocation against organization policy rules.
/// </summary>
/// <remarks>
/// The decision indicates one of three outcomes: allowed to proceed, pending human approval,
/// or denied outright due to policy violation. Callers must check both <see cref="IsAllowed"/>
/// and <see cref="RequiresApproval"/> to determine the correct action to take.
/// </remarks>
public class PolicyDecision
{
    /// <summary>
    /// Gets whether the invocation is allowed per the current policy.
    /// </summary>
    public bool IsAllowed { get; init; }

    /// <summary>
    /// Gets whether human approval is required before the invocation can proceed.
    /// </summary>
    public bool RequiresApproval { get; init; }

    /// <summary>
    /// Gets the human-readable reason explaining the policy decision.
    /// </summary>
    public string Reason { get; init; } = string.Empty;

    /// <summary>
    /// Creates a decision allowing the invocation without approval requirement.
    /// </summary>
    public static PolicyDecision Allow(string reason = "Tool invocation permitted by policy") => new()
    {
        IsAllowed = true,
        Reason = reason,
        RequiresApproval = false
    };

    /// <summary>
    /// Creates a decision allowing the invocation but flagging it for human approval.
    /// </summary>
    public static PolicyDecision RequireApproval(string reason) => new()
    {
        IsAllowed = true,
        Reason = reason,
        RequiresApproval = true
    };

    /// <summary>
    /// Creates a decision denying the invocation due to policy violation.
    /// </summary>
    public static PolicyDecision Deny(string reason) => new()
    {
        IsAllowed = false,
        Reason = reason,
        RequiresApproval = false
    };
}
