using NorraTia.Domain.ValueObjects.RailCommand;

namespace NorraTia.Application.Services.MovementResolution;

/// <summary>
/// X2.1 intent-resolution composition: runs the schedule, waybill and
/// operator strategies in priority order. Fixed control-flow orchestration
/// (Priority within a composite, not IOrchestrationStrategy composition).
///
/// Stateless services, so no predecessor context passes through the composite.
/// </summary>
public class CompositeMovementIntentResolver
{
    private readonly IMovementIntentResolver _schedule;
    private readonly IMovementIntentResolver _waybill;
    private readonly IMovementIntentResolver _operator;

    public CompositeMovementIntentResolver(
        IMovementIntentResolver schedule, IMovementIntentResolver waybill,
        IMovementIntentResolver @operator)
    {
        _schedule = schedule;
        _waybill = waybill;
        _operator = @operator;
    }

    /// <summary>
    /// Schedule first, then waybill inference, then operator declaration.
    /// The operator is consulted ONLY when both earlier resolvers return null.
    /// Last resolver is authoritative by returning its (possibly null) result.
    /// </summary>
    public virtual async Task<ResolvedMovementIntent?> ResolveAsync(
        IntentResolutionContext context, CancellationToken cancellationToken)
    {
        // The order sets priority: a non-null schedule result means the waybill and operator
        // resolvers are never called, even when an operator hint is present.
        var schedule = await _schedule.TryResolveAsync(context, cancellationToken);
        if (schedule is not null) return schedule;

        var waybill = await _waybill.TryResolveAsync(context, cancellationToken);
        if (waybill is not null) return waybill;

        // Null from here means no resolver could source an intent, and callers must handle a null
        // result.
        return await _operator.TryResolveAsync(context, cancellationToken);
    }
}
