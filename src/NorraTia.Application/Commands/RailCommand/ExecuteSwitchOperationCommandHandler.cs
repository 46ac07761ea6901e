/*
 * Carries out a switch operation for a locomotive. It finds the locomotive's group and that
 * group's head block, then resolves a movement intent from them. It runs the intent's switch steps
 * through a procedure stack and then records the asset transfer. If any lookup comes up empty, the
 * call returns an unsuccessful result with nulls and a zero count before anything runs.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Services.AssetTransfer;
using NorraTia.Application.Services.MovementResolution;
using NorraTia.Application.Services.Procedures;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

public sealed class ExecuteSwitchOperationCommandHandler : ICommandHandler<ExecuteSwitchOperationCommand, MovementIntentResolutionResult>
{
    private readonly IApplicationDbContext _db;
    private readonly CompositeMovementIntentResolver _resolver;
    private readonly IAssetTransferExecutor _executor;
    private readonly IProcedureStackFactory _procedureStackFactory;

    public ExecuteSwitchOperationCommandHandler(
        IApplicationDbContext db,
        CompositeMovementIntentResolver resolver,
        IAssetTransferExecutor executor,
        IProcedureStackFactory procedureStackFactory)
    {
        _db = db;
        _resolver = resolver;
        _executor = executor;
        _procedureStackFactory = procedureStackFactory;
    }

    public async Task<MovementIntentResolutionResult> HandleAsync(ExecuteSwitchOperationCommand command, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(command);

        // Only non-deleted memberships count. The Guid? projection makes FirstOrDefaultAsync
        // return null rather than an empty Guid when the locomotive belongs to no group.
        var locoGroupId = await _db.Set<NorraTia.Domain.Entities.RailCommand.GroupMember>()
            .Where(m => m.AssetId == command.LocomotiveId && m.DeletedAt == null)
            .Select(m => (Guid?)m.GroupId)
            .FirstOrDefaultAsync(cancellationToken);

        if (locoGroupId == null)
        {
            return new MovementIntentResolutionResult(false, null, null, 0);
        }

        // The group must belong to the command's organization and must not be deleted. A
        // locomotive grouped under another organization therefore also ends in the failure result
        // below.
        var group = await _db.Set<NorraTia.Domain.Entities.RailCommand.Group>()
            .Where(g => g.Id == locoGroupId.Value && g.OrganizationId == command.OrganizationId && g.DeletedAt == null)
            .Select(g => new { g.Id, g.HeadBlockId })
            .FirstOrDefaultAsync(cancellationToken);

        // A group without a head block has no starting point for intent resolution, so it is
        // treated the same as a missing group.
        if (group == null || group.HeadBlockId == null)
        {
            return new MovementIntentResolutionResult(false, null, null, 0);
        }

        var context = new IntentResolutionContext(
            command.OrganizationId,
            group.Id,
            group.HeadBlockId.Value,
            command.Hint);

        // A null intent means no resolver produced a movement, and nothing is executed in that
        // case.
        var intent = await _resolver.ResolveAsync(context, cancellationToken);

        if (intent is null)
        {
            return new MovementIntentResolutionResult(false, null, null, 0);
        }

        // The switch steps run through the procedure-stack executor before the
        // asset transfer is recorded.
        var switchSteps = SwitchMoveProcedureBuilder.BuildSwitch(intent);
        // The command's Mode is passed through to the factory along with the steps built from the
        // intent.
        var switchStack = _procedureStackFactory.Create(switchSteps, command.Mode);
        // This is awaited to completion, so the transfer below is recorded only after the stack
        // finishes. An exception thrown here propagates and skips the transfer.
        await switchStack.RunToCompletionAsync(cancellationToken);

        var transferResult = await _executor.ExecuteAsync(intent, command.OrganizationId, group.HeadBlockId.Value, cancellationToken);

        // Success reports the intent's source, the movement event id and the number of asset
        // transfers made by the executor.
        return new MovementIntentResolutionResult(
            true,
            intent.Source,
            transferResult.MovementEventId,
            transferResult.AssetTransfers.Count);
    }
}
