/*
 * Resolves a movement intent for a block and, when one is found, runs the asset transfers it
 * implies. The handler builds a resolution context from the command and asks the composite
 * resolver for an intent. If none comes back, it stops with an unresolved result. Only a resolved
 * intent reaches the executor, and the executor's movement event id and transfer count are copied
 * into the result.
 */
using NorraTia.Application.Services.AssetTransfer;
using NorraTia.Application.Services.MovementResolution;
using NorraTia.Domain.ValueObjects.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

// ResolveMovementIntentCommand stands in ResolveMovementIntentCommand.cs (the form IntentResolutionContext takes).
// OrganizationId goes to both the resolver and the executor.

public sealed record MovementIntentResolutionResult(
    bool IsResolved,
    IntentResolutionSource? Source,
    Guid? MovementEventId,
    int AssetsTransferred);

public sealed class ResolveMovementIntentCommandHandler
    : ICommandHandler<ResolveMovementIntentCommand, MovementIntentResolutionResult>
{
    private readonly CompositeMovementIntentResolver _resolver;
    private readonly IAssetTransferExecutor _executor;

    public ResolveMovementIntentCommandHandler(
        CompositeMovementIntentResolver resolver,
        IAssetTransferExecutor executor)
    {
        _resolver = resolver;
        _executor = executor;
    }

    public async Task<MovementIntentResolutionResult> HandleAsync(
        ResolveMovementIntentCommand command,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(command);

        var context = new IntentResolutionContext(
            command.OrganizationId,
            command.GroupId,
            command.BlockId,
            command.OperatorHint);

        var resolved = await _resolver.ResolveAsync(context, cancellationToken);
        // A null intent stops here: nothing is executed, Source and MovementEventId stay null and
        // the count is zero.
        if (resolved is null)
            return new MovementIntentResolutionResult(false, null, null, 0);

        var result = await _executor.ExecuteAsync(resolved, command.OrganizationId, command.BlockId, cancellationToken);
        // AssetsTransferred is the number of transfers the executor reports; for example, three
        // transfers give 3.
        return new MovementIntentResolutionResult(
            true,
            resolved.Source,
            result.MovementEventId,
            result.AssetTransfers.Count);
    }
}
