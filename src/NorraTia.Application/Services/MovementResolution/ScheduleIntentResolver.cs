using NorraTia.Domain.ValueObjects.RailCommand;

namespace NorraTia.Application.Services.MovementResolution;

/// <summary>
/// X2.1: schedule-derived intent — the highest-priority lane at composition
/// time. No schedule layer source is consulted yet, so this resolver always
/// returns null.
/// </summary>
public sealed class ScheduleIntentResolver : IMovementIntentResolver
{
    public Task<ResolvedMovementIntent?> TryResolveAsync(
        IntentResolutionContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);

        // A null result here means CompositeMovementIntentResolver always moves on to the waybill
        // resolver.
        return Task.FromResult<ResolvedMovementIntent?>(null);
    }
}
