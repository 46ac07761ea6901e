using NorraTia.Application.Common;

namespace NorraTia.Application.Security;

/// <summary>
/// Risk profile for DPP tool access control
/// </summary>
public enum ToolProfile
{
    /// <summary>Minimal tool access - read-only operations</summary>
    Conservative,
    /// <summary>Standard tool access - most operations allowed</summary>
    Standard,
    /// <summary>Full tool access - all operations allowed without confirmation</summary>
    Aggressive
}

/// <summary>
/// Categories of DPP tools for access control
/// </summary>
public enum ToolCategory
{
    /// <summary>Create/schedule/publish content</summary>
    Posting,
    /// <summary>Send DMs, replies, comments</summary>
    Messaging,
    /// <summary>Read insights, metrics</summary>
    Analytics,
    /// <summary>Hide/delete comments, tag rules</summary>
    Moderation,
    /// <summary>Generate drafts, calendars</summary>
    ContentCreation
}

/// <summary>
/// EvaluateAsync decides a single tool call against the organization's policy, while
/// UpdatePolicyAsync returns a Result so the change can fail without throwing.
/// </summary>
public interface IDppToolPolicyService
{
    Task<PolicyDecision> EvaluateAsync(ToolInvocation invocation, CancellationToken ct = default);
    Task<DppToolPolicy> GetPolicyAsync(Guid organizationId, CancellationToken ct = default);
    Task<Result<DppToolPolicy>> UpdatePolicyAsync(Guid organizationId, DppToolPolicy policy, CancellationToken ct = default);
}
