/*
 * Moves a train to a requested operating mode after checking that the move is legal from its
 * current mode. The current mode comes from the train's most recent non-deleted transition record.
 * With no record, or with a stored mode name that does not parse, the train counts as EMERGENCY. A
 * legal move is written as a new transition row and saved. The train's unreleased Blue Flag holds
 * are then read to build the returned state. An illegal move, or an ArgumentException raised while
 * building the record, returns a failure and adds nothing to the context.
 */
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

/// <summary>
/// Moves a train between EMERGENCY, MANUAL and AUTOMATIC:
/// evaluates the legality matrix, records an immutable OperatingModeTransition,
/// and returns the train's resulting mode plus its active Blue Flag holds.
///
/// An illegal transition writes nothing. No physical action is taken here.
/// </summary>
public sealed record RequestOperatingModeTransitionCommand
    : ICommand<Result<OperatingModeStateDto>>
{
    public Guid TrainId { get; init; }
    public EOperatingMode ToMode { get; init; }
    /// <summary>
    /// The origin is stored on the transition as its enum name string.
    /// </summary>
    public EThrottleAuthority Origin { get; init; }
    public string? Reason { get; init; }
    public Guid? MeshSessionId { get; init; }
    public Guid? OpsSessionId { get; init; }
}

public sealed class RequestOperatingModeTransitionCommandValidator
    : AbstractValidator<RequestOperatingModeTransitionCommand>
{
    public RequestOperatingModeTransitionCommandValidator()
    {
        RuleFor(x => x.TrainId).NotEmpty();
        RuleFor(x => x.ToMode).IsInEnum();
        RuleFor(x => x.Origin).IsInEnum();
        // FluentValidation's MaximumLength lets a null Reason pass.
        RuleFor(x => x.Reason).MaximumLength(500);
    }
}

public sealed class RequestOperatingModeTransitionCommandHandler
    : ICommandHandler<RequestOperatingModeTransitionCommand, Result<OperatingModeStateDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ICurrentUserService _currentUser;

    public RequestOperatingModeTransitionCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ICurrentUserService currentUser)
    {
        _context = context;
        _tenantService = tenantService;
        _currentUser = currentUser;
    }

    public async Task<Result<OperatingModeStateDto>> HandleAsync(
        RequestOperatingModeTransitionCommand command,
        CancellationToken cancellationToken = default)
    {
        // The handler repeats the validator's checks so these rules still apply if the handler is
        // called without the validator.
        if (command.TrainId == Guid.Empty)
            return Result<OperatingModeStateDto>.Failure("TrainId is required.");
        // Enum.IsDefined rejects values cast from integers outside the enum, such as
        // (EOperatingMode)99.
        if (!Enum.IsDefined(command.ToMode))
            return Result<OperatingModeStateDto>.Failure("Target mode is not a recognised operating mode.");
        if (!Enum.IsDefined(command.Origin))
            return Result<OperatingModeStateDto>.Failure("Origin is not a recognised throttle authority.");

        var tenantId = _tenantService.CurrentTenantId;

        // When two transitions share the same OccurredAt, the one with the later CreatedAt counts
        // as latest.
        var latest = await _context.OperatingModeTransitions
            .Where(t => t.TrainId == command.TrainId && t.DeletedAt == null)
            .OrderByDescending(t => t.OccurredAt).ThenByDescending(t => t.CreatedAt)
            .FirstOrDefaultAsync(cancellationToken);

        // For a train with no history, latest is null, so ResolveMode receives null and returns
        // EMERGENCY; the policy then judges the move from EMERGENCY.
        var currentMode = ResolveMode(latest?.ToMode);
        var ruling = OperatingModeTransitionPolicy.Evaluate(currentMode, command.ToMode);
        if (!ruling.IsLegal)
            return Result<OperatingModeStateDto>.Failure(ruling.Reason);

        OperatingModeTransition transition;
        try
        {
            // fromMode is null for a first transition, even though legality was judged as if the
            // train were in EMERGENCY. createdBy is null for unauthenticated callers.
            transition = OperatingModeTransition.Record(
                trainId: command.TrainId,
                fromMode: latest is null ? null : currentMode,
                toMode: command.ToMode,
                origin: command.Origin.ToString(),
                reason: command.Reason,
                meshSessionId: command.MeshSessionId,
                opsSessionId: command.OpsSessionId,
                organizationId: tenantId,
                occurredAt: null,
                createdBy: _currentUser.IsAuthenticated ? _currentUser.UserId.ToString() : null);
        }
        catch (ArgumentException ex)
        {
            return Result<OperatingModeStateDto>.Failure(ex.Message);
        }

        _context.OperatingModeTransitions.Add(transition);
        // The transition is saved before the holds are queried, and the holds are only read.
        await _context.SaveChangesAsync(cancellationToken);

        // Only holds that are neither released nor soft-deleted are returned, oldest applied
        // first.
        var activeHolds = await _context.BlueFlagHolds
            .Where(h => h.TrainId == command.TrainId && h.ReleasedAt == null && h.DeletedAt == null)
            .OrderBy(h => h.AppliedAt)
            .ToListAsync(cancellationToken);

        return Result<OperatingModeStateDto>.Success(new OperatingModeStateDto
        {
            TrainId = command.TrainId,
            CurrentMode = transition.ToMode,
            LastTransition = OperatingModeTransitionDto.From(transition),
            ActiveBlueFlags = activeHolds.Select(BlueFlagHoldDto.From).ToList()
        });
    }

    /// <summary>
    /// A null or unrecognised name falls back to EMERGENCY, so missing or unreadable history is
    /// treated as the emergency mode.
    /// </summary>
    private static EOperatingMode ResolveMode(string? modeName) =>
        Enum.TryParse<EOperatingMode>(modeName, out var parsed) ? parsed : EOperatingMode.EMERGENCY;
}
