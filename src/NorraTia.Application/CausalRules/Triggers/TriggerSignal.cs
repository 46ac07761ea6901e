namespace NorraTia.Application.CausalRules.Triggers;

/// <summary>
/// The unit of input that drives candidate resolution. One of these is constructed per
/// DomainEvent / TimerSignal / EntityTransition emitted by the host.
/// </summary>
public sealed record TriggerSignal(
    string Kind,
    DateTime SimTimeUtc,
    object? Payload,
    Guid? OrganizationId = null,
    Guid? EntityId = null,
    string? EntityType = null,
    Guid? LayoutId = null,
    Guid? CarrierId = null);

/// <summary>A cross-rule trigger's payload — the upstream rule's slug and its completion kind.</summary>
public sealed record CrossRulePayload(string UpstreamSlug, string CompletionKind);
