/*
 * Finds the active, non-deleted puzzle whose PuzzleDate equals the current UTC date and copies its
 * fields into a DailyPuzzleDto. When the current user id is not Guid.Empty, it also adds that
 * user's attempt status and best score, taken from their non-deleted attempts on that puzzle. When
 * no puzzle matches, it returns null, so callers must handle a null result.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.DTOs;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.OperationsDaily;

/// <summary>
/// Query to get today's daily challenge puzzle
/// </summary>
public class GetTodaysPuzzleQuery : IQuery<DailyPuzzleDto?>
{
}

/// <summary>
/// Handler for GetTodaysPuzzleQuery
/// Returns today's puzzle with user's attempt status if authenticated
/// </summary>
public class GetTodaysPuzzleQueryHandler : IQueryHandler<GetTodaysPuzzleQuery, DailyPuzzleDto?>
{
    private readonly IApplicationDbContext _context;
    private readonly Interfaces.ICurrentUserService _currentUserService;

    public GetTodaysPuzzleQueryHandler(
        IApplicationDbContext context,
        Interfaces.ICurrentUserService currentUserService)
    {
        _context = context;
        _currentUserService = currentUserService;
    }

    public async Task<DailyPuzzleDto?> HandleAsync(GetTodaysPuzzleQuery query, CancellationToken cancellationToken = default)
    {
        // DateTime.UtcNow.Date is midnight UTC and is compared by equality, so a stored PuzzleDate
        // matches only if it has no time part. A request at 23:30 UTC still gets that UTC day's
        // puzzle.
        var today = DateTime.UtcNow.Date;

        // Get today's puzzle
        var puzzle = await _context.OperationsDailies
            .Where(p => p.PuzzleDate == today)
            .Where(p => p.IsActive)
            .Where(p => p.DeletedAt == null)
            .FirstOrDefaultAsync(cancellationToken);

        if (puzzle == null)
        {
            // When there is no puzzle for today, the user's attempts are never queried.
            return null;
        }

        // Create DTO
        var dto = new DailyPuzzleDto
        {
            Id = puzzle.Id,
            PuzzleDate = puzzle.PuzzleDate,
            PuzzleNumber = puzzle.PuzzleNumber,
            PuzzleType = puzzle.PuzzleType,
            DifficultyLevel = puzzle.DifficultyLevel,
            Title = puzzle.Title,
            Description = puzzle.Description,
            Configuration = puzzle.Configuration,
            OptimalMoves = puzzle.OptimalMoves,
            TargetTimeSeconds = puzzle.TargetTimeSeconds,
            BasePoints = puzzle.BasePoints,
            TotalAttempts = puzzle.TotalAttempts,
            SuccessfulCompletions = puzzle.SuccessfulCompletions,
            AverageCompletionTime = puzzle.AverageCompletionTime,
            SuccessRate = puzzle.GetSuccessRate(),
            IsActive = puzzle.IsActive,
            AvailableFrom = puzzle.AvailableFrom,
            ExpiresAt = puzzle.ExpiresAt
        };

        // If user is authenticated, check their attempts
        var userId = _currentUserService.UserId;
        // Guid.Empty counts as an anonymous caller, and the attempt-related DTO fields are then
        // left unset.
        if (userId != Guid.Empty)
        {
            // The user's attempts on this puzzle are loaded into memory once, and the three checks
            // below run over that list without further database round trips.
            var userAttempts = await _context.DailyPuzzleAttempts
                .Where(a => a.PuzzleId == puzzle.Id)
                .Where(a => a.UserId == userId)
                .Where(a => a.DeletedAt == null)
                .ToListAsync(cancellationToken);

            dto.HasUserAttempted = userAttempts.Any();
            dto.HasUserCompleted = userAttempts.Any(a => a.WasSuccessful);

            // Only attempts flagged IsBestAttempt are considered, and if several are flagged the
            // one with the highest PointsEarned wins. If none is flagged, UserBestScore and
            // UserBestRank stay unset even when attempts exist.
            var bestAttempt = userAttempts
                .Where(a => a.IsBestAttempt)
                .OrderByDescending(a => a.PointsEarned)
                .FirstOrDefault();

            if (bestAttempt != null)
            {
                dto.UserBestScore = bestAttempt.PointsEarned;
                dto.UserBestRank = bestAttempt.LeaderboardRank;
            }
        }

        return dto;
    }
}
