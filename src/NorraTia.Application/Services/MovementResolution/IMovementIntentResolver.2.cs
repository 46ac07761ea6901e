/*
 * Tries to turn an intent resolution context into a resolved movement intent, returning null when
 * it cannot.
 */
using NorraTia.Domain.ValueObjects.RailCommand;

namespace NorraTia.Application.Services.MovementResolution;

public interface IMovementIntentResolver
{
    Task<ResolvedMovementIntent?> TryResolveAsync(
        IntentResolutionContext context,
        CancellationToken cancellationToken);
}
