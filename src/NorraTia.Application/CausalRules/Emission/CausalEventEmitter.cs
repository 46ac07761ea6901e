/*
 * Records two engineering events, a slow-order issuance and a red track-condition result, and
 * routes each into causal rule dispatch. Each public method serializes the event's fields to JSON
 * and appends one OperationsEvent, tied to the source edge, through the event store. Only after
 * that does it build a trigger signal for the edge and hand it to the orchestrator with a fresh
 * behavior-tree context. The returned count is whatever the orchestrator reports.
 */
namespace NorraTia.Application.CausalRules.Emission;

using System.Text.Json;

using NorraTia.Application.CausalRules.BehaviorTree;
using NorraTia.Application.CausalRules.Dispatch;
using NorraTia.Application.CausalRules.Triggers;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Entities.RailCommand.Engineering;

/// <summary>
/// Out-of-tick direct event emission for the two engineering events that are
/// produced outside the per-edge evaluation loop. Each method writes the
/// append-only OperationsEvent audit row, then hands the signal to the
/// orchestrator which dispatches any matching causal rule.
///
/// The emitter is the single call site for slow-order issuance and red
/// track-condition results; it does not go through ActiveEventConditions.
/// </summary>
public sealed class CausalEventEmitter : ICausalEventEmitter
{
    private readonly IEventStore _eventStore;
    private readonly CausalRuleOrchestrator _orchestrator;
    private readonly IBehaviorTreeEventPublisher _eventPublisher;

    public CausalEventEmitter(
        IEventStore eventStore,
        CausalRuleOrchestrator orchestrator,
        IBehaviorTreeEventPublisher eventPublisher)
    {
        _eventStore = eventStore;
        _orchestrator = orchestrator;
        _eventPublisher = eventPublisher;
    }

    public async Task<int> EmitSlowOrderIssuedAsync(
        SlowOrderLog order,
        DateTime simTimeUtc,
        CancellationToken ct = default)
    {
        // This throws before anything is written, so a null order leaves neither an audit row nor
        // a dispatch.
        ArgumentNullException.ThrowIfNull(order);

        var payload = JsonSerializer.Serialize(new
        {
            eventType = "SlowOrderIssued",
            entityId = order.Id,
            edgeId = order.EdgeId,
            restrictedSpeedMph = order.RestrictedSpeedMph,
            normalSpeedMph = order.NormalSpeedMph,
            affectedLengthFt = order.AffectedLengthFt,
            cause = order.Cause.ToString(),
        });
        // The audit append is awaited before routing, so if it throws, no causal rule runs for
        // this order.
        await AppendAuditAsync(order.LayoutId, order.OrganizationId, OperationsEventType.SlowOrderIssued, order.EdgeId, payload, ct);

        return await RouteAsync("SlowOrderIssued", order.OrganizationId, order.LayoutId, order.EdgeId, simTimeUtc, ct);
    }

    /// <summary>
    /// The TQI score comes from the caller rather than the segment and goes only into the audit
    /// payload; the routed signal carries just the event type and the edge.
    /// </summary>
    public async Task<int> EmitTrackConditionRedAsync(
        TrackConditionSegment segment,
        decimal tqiScore,
        DateTime simTimeUtc,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(segment);

        var payload = JsonSerializer.Serialize(new
        {
            eventType = "TrackConditionRed",
            entityId = segment.Id,
            edgeId = segment.EdgeId,
            fraTrackClass = segment.FraTrackClass,
            tqiScore,
        });
        await AppendAuditAsync(segment.LayoutId, segment.OrganizationId, OperationsEventType.TrackConditionRed, segment.EdgeId, payload, ct);

        return await RouteAsync("TrackConditionRed", segment.OrganizationId, segment.LayoutId, segment.EdgeId, simTimeUtc, ct);
    }

    private async Task AppendAuditAsync(Guid layoutId, Guid organizationId, OperationsEventType eventType, Guid sourceEdgeId, string dataJson, CancellationToken ct)
    {
        var evt = OperationsEvent.Create(
            layoutId: layoutId,
            organizationId: organizationId,
            eventType: eventType,
            sourceNodeId: null,
            eventData: dataJson);
        // Create takes no edge, so the edge is attached afterwards, and the row is appended as a
        // one-element batch.
        evt.SetSourceEdge(sourceEdgeId);

        await _eventStore.AppendAsync(new[] { evt }, ct);
    }

    /// <summary>
    /// Build a complete trigger signal + BT context and route it through the orchestrator.
    /// </summary>
    private async Task<int> RouteAsync(string eventTypeString, Guid organizationId, Guid layoutId, Guid edgeId, DateTime simTimeUtc, CancellationToken ct)
    {
        // The event type goes in as the payload and the edge as a TrackEdge entity. This lets the
        // equipment-lifecycle dispatcher take the edge as its subject when no rolling-stock id is
        // supplied.
        var signal = new TriggerSignal(
            Kind: "Event",
            SimTimeUtc: simTimeUtc,
            Payload: eventTypeString,
            OrganizationId: organizationId,
            EntityId: edgeId,
            EntityType: "TrackEdge",
            LayoutId: layoutId);
        // Each emission gets an empty in-memory world state and a clock pinned to the given sim
        // time, so nothing carries over between calls.
        var btCtx = new BehaviorTreeContext(
            new InMemoryWorldState(),
            () => simTimeUtc,
            _eventPublisher);

        return await _orchestrator.RouteAsync(signal, btCtx, ct);
    }
}
