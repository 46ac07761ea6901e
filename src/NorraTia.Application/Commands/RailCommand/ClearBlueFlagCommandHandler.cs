/*
 * Releases a train's active Blue Flag holds for a releasing crew and then reports the train's
 * resulting operating state. The command names either one hold or, with no hold id, every
 * unreleased and undeleted hold on the train. The ids are checked first. Holds are then loaded and
 * checked for ownership, and only after that are they released and saved. Finally, the latest mode
 * transition and the holds still active are read back to build the returned state.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

public sealed class ClearBlueFlagCommandHandler
    : ICommandHandler<ClearBlueFlagCommand, Result<OperatingModeStateDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;

    public ClearBlueFlagCommandHandler(IApplicationDbContext context, ICurrentUserService currentUser)
    {
        _context = context;
        _currentUser = currentUser;
    }

    public async Task<Result<OperatingModeStateDto>> HandleAsync(
        ClearBlueFlagCommand command, CancellationToken cancellationToken = default)
    {
        if (command.TrainId == Guid.Empty)
            return Result<OperatingModeStateDto>.Failure("TrainId is required.");
        if (command.ReleasingCrewId == Guid.Empty)
            return Result<OperatingModeStateDto>.Failure("ReleasingCrewId is required.");

        // With a null BlueFlagHoldId the last clause is true for every row, so all active holds on
        // the train match; otherwise at most the named hold matches.
        var holds = await _context.BlueFlagHolds
            .Where(h => h.TrainId == command.TrainId && h.ReleasedAt == null && h.DeletedAt == null
                        && (command.BlueFlagHoldId == null || h.Id == command.BlueFlagHoldId))
            .ToListAsync(cancellationToken);

        // Finding nothing is a failure only when a specific hold was asked for; a train-wide
        // release with no active holds still succeeds and just returns the current state.
        if (command.BlueFlagHoldId != null && holds.Count == 0)
            return Result<OperatingModeStateDto>.Failure("Blue Flag hold not found or already released.");

        // Ownership is checked across the whole batch before any Release call, so if one hold
        // belongs to another crew, none are released.
        if (holds.FirstOrDefault(h => h.OwnerCrewId != command.ReleasingCrewId) is not null)
            return Result<OperatingModeStateDto>.Failure(
                "Only the crew that applied the Blue Flag may release it.");

        // Anonymous callers are recorded with a null actor, while the releasing crew id is still
        // passed.
        var actor = _currentUser.IsAuthenticated ? _currentUser.UserId.ToString() : null;
        foreach (var hold in holds)
            hold.Release(command.ReleasingCrewId, actor);
        // Skipping the save when nothing was released avoids a database round trip on an empty
        // train-wide release.
        if (holds.Count > 0)
            await _context.SaveChangesAsync(cancellationToken);

        // Ties on OccurredAt are broken by the newer CreatedAt, so the same transition is picked
        // on every call.
        var last = await _context.OperatingModeTransitions
            .Where(t => t.TrainId == command.TrainId && t.DeletedAt == null)
            .OrderByDescending(t => t.OccurredAt)
            .ThenByDescending(t => t.CreatedAt)
            .FirstOrDefaultAsync(cancellationToken);

        var remaining = await _context.BlueFlagHolds
            .Where(h => h.TrainId == command.TrainId && h.ReleasedAt == null && h.DeletedAt == null)
            .OrderBy(h => h.AppliedAt)
            .ToListAsync(cancellationToken);

        return Result<OperatingModeStateDto>.Success(new OperatingModeStateDto
        {
            TrainId = command.TrainId,
            CurrentMode = last?.ToMode ?? nameof(EOperatingMode.Normal),
            LastTransition = last == null ? null : OperatingModeTransitionDto.From(last),
            ActiveBlueFlags = remaining.Select(BlueFlagHoldDto.From).ToList()
        });
    }
}
