/*
 * Builds a train's operating-mode snapshot from two separate reads on the injected context, the
 * newest non-deleted mode transition and the unreleased, non-deleted blue-flag holds, then maps
 * both into one DTO.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand;

/// <summary>
/// Computes the current operating-mode snapshot for a train by reading its
/// newest OperatingModeTransition and any still-live BlueFlagHold rows.
/// </summary>
public sealed class GetOperatingModeStateQueryHandler(IApplicationDbContext context)
    : IQueryHandler<GetOperatingModeStateQuery, OperatingModeStateDto>
{
    private readonly IApplicationDbContext _context = context;

    public async Task<OperatingModeStateDto> HandleAsync(
        GetOperatingModeStateQuery query, CancellationToken cancellationToken = default)
    {
        // The newest transition is picked by OccurredAt, and CreatedAt breaks ties when two share
        // a timestamp, so the same row comes back each time.
        var last = await _context.OperatingModeTransitions
            .Where(t => t.TrainId == query.TrainId && t.DeletedAt == null)
            .OrderByDescending(t => t.OccurredAt)
            .ThenByDescending(t => t.CreatedAt)
            .FirstOrDefaultAsync(cancellationToken);

        // A hold counts as active only while ReleasedAt is null, and holds are listed oldest first
        // by AppliedAt.
        var holds = await _context.BlueFlagHolds
            .Where(h => h.TrainId == query.TrainId && h.ReleasedAt == null && h.DeletedAt == null)
            .OrderBy(h => h.AppliedAt)
            .ToListAsync(cancellationToken);

        // With no transition, CurrentMode falls back to the name of EOperatingMode.Unknown and
        // LastTransition stays null; ActiveBlueFlags is an empty list, not null, when there are no
        // holds.
        return new OperatingModeStateDto
        {
            TrainId = query.TrainId,
            CurrentMode = last?.ToMode ?? EOperatingMode.Unknown.ToString(),
            LastTransition = last is null ? null : OperatingModeTransitionDto.From(last),
            ActiveBlueFlags = holds.Select(BlueFlagHoldDto.From).ToList()
        };
    }
}
