namespace NorraTia.Application.CausalRules.Dispatch;

using NorraTia.Application.CausalRules.BehaviorTree;
using NorraTia.Application.CausalRules.Triggers;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// <b>B2 — Incident cascade dispatcher.</b> A matched rule opens an incident
/// chain (a fresh root <see cref="OperationsEvent"/> + <see cref="IncidentChain"/>)
/// and appends its first step, writing the <see cref="OperationsEvent"/> rows +
/// the chain/event rows the chain viewer + outcomes bridge read (ADR-0175 §7.3).
/// </summary>
public sealed class B2IncidentCascadeDispatcher : BridgeDispatcherBase
{
    public B2IncidentCascadeDispatcher(IApplicationDbContext db) : base(db) { }

    public override BridgeKind BridgeKind => BridgeKind.IncidentCascade;

    protected override async Task<int> WriteSinkAsync(
        CausalRule rule,
        DispatchDirective directive,
        IBehaviorTreeContext ctx,
        TriggerSignal signal,
        CancellationToken ct)
    {
        var orgId = directive.Guid("organizationId") ?? signal.OrganizationId;
        if (orgId is null)
        {
            return 0;
        }

        var era = directive.Enum("era", RailroadEra.OnScreen1994);
        var severity = directive.Enum("severity", IncidentSeverity.MinorInjury);

        // The root and step events are both typed SignalFailure, whatever the severity. The slug
        // is placed raw inside hand-built JSON.
        var rootEvent = OperationsEvent.Create(
            layoutId: signal.LayoutId ?? Guid.Empty,
            organizationId: orgId.Value,
            eventType: OperationsEventType.SignalFailure,
            sourceNodeId: null,
            eventData: $"{{\"causalRule\":\"{rule.Slug}\",\"bridge\":\"IncidentCascade\"}}");
        Db.OperationsEvents.Add(rootEvent);

        var chain = IncidentChain.Open(
            orgId.Value,
            rootEvent.Id,
            severity,
            era,
            originatedAt: signal.SimTimeUtc,
            description: directive.Str("incidentDescription"),
            createdBy: $"causal:{rule.Slug}");
        Db.IncidentChains.Add(chain);
        // The root event and the chain count as two writes. The step event and the step row below
        // add two more, for a total of 4 per dispatch.
        var writes = 2;

        // Append the first numbered step onto the chain (a cascade step the
        // incident-chain viewer renders in order), with its own OperationsEvent.
        var stepType = directive.Enum("stepType", IncidentChainStepType.InitialIncident);
        var stepCost = directive.Long("stepCostMicroCents", 0);
        var stepEvent = OperationsEvent.Create(
            layoutId: signal.LayoutId ?? Guid.Empty,
            organizationId: orgId.Value,
            eventType: OperationsEventType.SignalFailure,
            sourceNodeId: null,
            eventData: $"{{\"causalRule\":\"{rule.Slug}\",\"step\":\"{stepType}\"}}");
        Db.OperationsEvents.Add(stepEvent);

        var step = IncidentChainEvent.Create(
            chain.Id,
            sequence: 1,
            stepType: stepType,
            operationsEventId: stepEvent.Id,
            occurredAt: signal.SimTimeUtc,
            stepCostMicroCents: stepCost > 0 ? stepCost : null);
        Db.IncidentChainEvents.Add(step);
        writes += 2;

        if (stepCost > 0)
        {
            chain.AccrueCost(stepCost);
        }

        await Db.SaveChangesAsync(ct);
        return writes;
    }
}
