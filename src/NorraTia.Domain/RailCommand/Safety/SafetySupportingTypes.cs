/*
 * Defines immutable records for safety checking: track topology nodes and edges, per-turnout edge
 * choices, signal placement, and SafetyResult, whose private constructor restricts creation to its
 * four static factories.
 */
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Domain.RailCommand.Safety;

public sealed record TopologyNode(Guid NodeId, TopologyNodeType NodeType, string Name);

public sealed record TopologyEdge(Guid EdgeId, Guid FromNodeId, Guid ToNodeId);

/// <summary>Static route alignment for a turnout: which edge is chosen when the points are "normal" vs "reverse" (diverging).</summary>
public sealed record TurnoutRouteTable(Guid NormalEdgeId, Guid DivergingEdgeId);

/// <summary>
/// Unless set, a placement is absolute, not permissive, not distant and not held, with no aspect
/// list.
/// </summary>
public sealed record SignalPlacement(
    Guid SignalId,
    Guid ProtectedBlockId,
    Guid? NextSignalId,
    string SystemCode,
    bool IsAbsolute = true,
    bool IsPermissive = false,
    bool IsDistant = false,
    bool IsHeld = false,
    string? AllowedAspects = null);

/// <summary>
/// Properties have private init, so an outcome is fixed once created; Violation and RuleReference
/// are set only by Denied, and speed only by AllowedWithSpeedLimit.
/// </summary>
public sealed class SafetyResult
{
    public bool IsAllowed { get; private init; }

    public SafetyViolationType? Violation { get; private init; }

    public string? Message { get; private init; }

    public int? MaxPermittedSpeed { get; private init; }

    public string? AuthorityReference { get; private init; }

    public bool OverriddenByAuthority { get; private init; }

    public string? RuleReference { get; private init; }

    private SafetyResult()
    {
    }

    public static SafetyResult Allowed() => new() { IsAllowed = true };

    /// <summary>
    /// For example, AllowedWithSpeedLimit(20) yields IsAllowed true and MaxPermittedSpeed 20, with
    /// Violation left null.
    /// </summary>
    public static SafetyResult AllowedWithSpeedLimit(int maxSpeed, string? message = null) =>
        new() { IsAllowed = true, MaxPermittedSpeed = maxSpeed, Message = message };

    /// <summary>
    /// OverriddenByAuthority lets callers tell an authority override apart from a plain Allowed
    /// result.
    /// </summary>
    public static SafetyResult AllowedByAuthority(string authorityReference) =>
        new() { IsAllowed = true, OverriddenByAuthority = true, AuthorityReference = authorityReference };

    public static SafetyResult Denied(SafetyViolationType violation, string message, string? ruleReference = null) =>
        new() { IsAllowed = false, Violation = violation, Message = message, RuleReference = ruleReference };
}
