namespace NorraTia.Application.DTOs.RailCommand;

/// <summary>
/// Derived signaling rules for a layout.
/// One <see cref="SignalRuleDto"/> per signal node in the topology.
/// </summary>
public sealed class SignalingRulesDto
{
    public Guid LayoutId { get; init; }
    public string? SignalingSystemCode { get; init; }
    /// <summary>
    /// Required so a layout with no signals yields an empty list rather than a missing one.
    /// </summary>
    public required List<SignalRuleDto> Rules { get; init; }
}

/// <summary>
/// A derived signaling rule for one signal node.
/// </summary>
public sealed class SignalRuleDto
{
    public Guid SignalNodeId { get; init; }
    /// <summary>
    /// Edges whose occupancy drives this signal's aspect; the list is empty when no protected track
    /// was found.
    /// </summary>
    public required List<Guid> ProtectingEdgeIds { get; init; }
    public required string AspectCalculation { get; init; }
    public string? ConfigJson { get; init; }
}
