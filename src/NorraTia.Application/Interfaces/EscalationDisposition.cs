namespace NorraTia.Application.Interfaces;

/// <summary>
/// B13 — Disposition values for a ticket escalated via
/// <see cref="IAdmirLoop.EscalateToChainAsync"/>.
/// </summary>
/// <remarks>
/// Per <c>feedback_admir_two_way_loop_must_be_enforced</c> +
/// B13 spec (record-review v1.0): the original ADMIR loop defines
/// <c>escalationChainAdvance</c> only as a downward fallback —
/// discoverer-service drops to managed-pack fallback when DHT is
/// absent. B13 adds the upward operator-trust path: a layout-level
/// problem that can't be resolved within a session can be escalated
/// to the Operator approval queue, and disposition flows through
/// the same trust ladder as the downward fallback.
/// </remarks>
public enum EscalationDisposition
{
    /// <summary>
    /// DeferToSubordinate moves down the chain, EscalateToCorporate moves up.
    /// </summary>
    Approve,
    Deny,
    DeferToSubordinate,
    EscalateToCorporate
}
