using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.ValueObjects.RailCommand;

namespace NorraTia.Application.Services.MovementResolution;

/// <summary>
/// X2.1: adapts an operator-declared intent. The intent declares which end
/// holds the asset, so from/to reference resolution follows it.
/// </summary>
public sealed class OperatorDeclaredIntentResolver : IMovementIntentResolver
{
    public Task<ResolvedMovementIntent?> TryResolveAsync(
        IntentResolutionContext context, CancellationToken cancellationToken)
    {
        // A null context is a caller error and throws, unlike a missing hint, which just yields
        // null.
        ArgumentNullException.ThrowIfNull(context);

        var hint = context.OperatorHint;
        if (hint is null) return Task.FromResult<ResolvedMovementIntent?>(null);

        // DockIn/Pullback: the assets are arriving — i.e. they depart from the
        // declared group, headed to the CURRENT group. Otherwise the assets are
        // at/leaving the CURRENT group, headed to ToGroupId.
        (Guid fromGroup, Guid toGroup) = hint.Intent switch
        {
            MovementIntent.DockIn => (hint.ToGroupId, context.GroupId),
            MovementIntent.Pullback => (hint.ToGroupId, context.GroupId),
            _ => (context.GroupId, hint.ToGroupId),
        };

        // AssetIds is passed through as given; no check is made that the list is non-empty or that
        // the assets belong to the organization.
        return Task.FromResult<ResolvedMovementIntent?>(new ResolvedMovementIntent(
            Intent: hint.Intent,
            AssetIds: hint.AssetIds,
            FromGroupId: fromGroup,
            ToGroupId: toGroup,
            WaybillId: null,
            Source: IntentResolutionSource.OperatorDeclared));
    }
}
