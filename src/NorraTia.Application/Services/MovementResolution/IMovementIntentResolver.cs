using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.ValueObjects.RailCommand;

namespace NorraTia.Application.Services.MovementResolution;

/// <summary>
/// X2.1 intent-resolution strategy.
/// TryResolveAsync returns null = "can't source this defensibly; compose/defer".
/// Stateless service: no predecessor context passes through.
///
/// Schedule/Waybill/Operator strategies plug in here without changing any
/// caller contract. (Lifecycle instances ride IOrchestrationStrategy; these
/// plain-service resolvers deliberately do not.)
/// </summary>
public interface IMovementIntentResolver
{
    /// <summary>
    /// Returning null means "no answer" and passes the request on to the next resolver.
    /// Implementations should not throw for that case.
    /// </summary>
    Task<ResolvedMovementIntent?> TryResolveAsync(
        IntentResolutionContext context, CancellationToken cancellationToken);
}

/// <summary>
/// Caller-supplied inputs to an intent resolution attempt. ALL lookups are
/// org-scoped BY THE CALLER (resolvers MUST pass OrganizationId to every query
/// — group lookups DEFENSIVELY re-check tenancy).
/// </summary>
public sealed record IntentResolutionContext(
    Guid OrganizationId, Guid GroupId, Guid BlockId,
    OperatorIntentHint? OperatorHint = null);

/// <summary>
/// Operator-declared intent as it arrives at the composition boundary.
/// Adapted to ResolvedMovementIntent by OperatorDeclaredIntentResolver.
/// </summary>
public sealed record OperatorIntentHint(
    MovementIntent Intent, IReadOnlyList<Guid> AssetIds, Guid ToGroupId);
