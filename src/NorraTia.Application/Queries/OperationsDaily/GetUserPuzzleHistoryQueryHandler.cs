/*
 * Reads one user's daily-puzzle attempts from the database context, narrows them by the optional
 * filters in the query, and projects the newest ones into history DTOs. Summary statistics,
 * per-type counts and per-day activity are then computed in memory from that same fetched page, so
 * they describe at most Limit attempts rather than the user's whole history. Any exception is
 * logged and turned into a result with Success false and a fixed message instead of being
 * rethrown.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.OperationsDaily;

/// <summary>
/// Handler for GetUserPuzzleHistoryQuery
/// </summary>
public class GetUserPuzzleHistoryQueryHandler 
    : IQueryHandler<GetUserPuzzleHistoryQuery, GetUserPuzzleHistoryResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<GetUserPuzzleHistoryQueryHandler> _logger;

    public GetUserPuzzleHistoryQueryHandler(
        IApplicationDbContext context, 
        ILogger<GetUserPuzzleHistoryQueryHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<GetUserPuzzleHistoryResult> HandleAsync(
        GetUserPuzzleHistoryQuery query, 
        CancellationToken cancellationToken = default)
    {
        try
        {
            // AsNoTracking suits this read-only path, and Include plus the later projection pull
            // puzzle fields such as type, number and optimal moves from the related puzzle row.
            var attemptsQuery = _context.DailyPuzzleAttempts
                .AsNoTracking()
                .Include(a => a.Puzzle)
                .Where(a => a.UserId == query.UserId);

            // Apply filters
            if (!string.IsNullOrEmpty(query.PuzzleType))
                attemptsQuery = attemptsQuery.Where(a => a.Puzzle.PuzzleType == query.PuzzleType);

            // Both date bounds are inclusive and compare against StartedAt, not CompletedAt.
            if (query.FromDate.HasValue)
                attemptsQuery = attemptsQuery.Where(a => a.StartedAt >= query.FromDate.Value);

            if (query.ToDate.HasValue)
                attemptsQuery = attemptsQuery.Where(a => a.StartedAt <= query.ToDate.Value);

            // Each filter is added to the same IQueryable, so all of them combine with AND and run
            // as one database query.
            if (query.SuccessfulOnly)
                attemptsQuery = attemptsQuery.Where(a => a.WasSuccessful);

            // Get attempts with pagination
            var attempts = await attemptsQuery
                .OrderByDescending(a => a.StartedAt)
                .Take(query.Limit)
                .Select(a => new PuzzleAttemptHistoryDto
                {
                    Id = a.Id,
                    PuzzleId = a.PuzzleId,
                    PuzzleNumber = a.Puzzle.PuzzleNumber,
                    PuzzleType = a.Puzzle.PuzzleType,
                    DifficultyLevel = a.Puzzle.DifficultyLevel,
                    StartedAt = a.StartedAt,
                    CompletedAt = a.CompletedAt,
                    WasSuccessful = a.WasSuccessful,
                    MovesTaken = a.MovesTaken,
                    OptimalMoves = a.Puzzle.OptimalMoves,
                    CompletionTimeSeconds = a.CompletionTimeSeconds ?? 0,
                    PointsEarned = a.PointsEarned,
                    TimeBonusPoints = a.TimeBonusPoints,
                    MoveBonusPoints = a.MoveBonusPoints,
                    StreakBonusPoints = a.StreakBonusPoints,
                    FirstCompletionBonus = a.FirstCompletionBonus,
                    LeaderboardRank = a.LeaderboardRank,
                    HintsUsed = a.HintsUsed
                })
                .ToListAsync(cancellationToken);

            // Calculate stats from the fetched data
            var stats = new PuzzleHistoryStatsDto
            {
                TotalAttempts = attempts.Count,
                TotalCompleted = attempts.Count(a => a.WasSuccessful),
                TotalPoints = attempts.Sum(a => a.PointsEarned),
                HighestScore = attempts.Any() ? attempts.Max(a => a.PointsEarned) : 0,
                FastestTimeSeconds = attempts.Any(a => a.WasSuccessful && a.CompletionTimeSeconds > 0) 
                    ? attempts.Where(a => a.WasSuccessful && a.CompletionTimeSeconds > 0).Min(a => a.CompletionTimeSeconds) 
                    : 0,
                BestLeaderboardRank = attempts.Any(a => a.LeaderboardRank.HasValue) 
                    ? attempts.Where(a => a.LeaderboardRank.HasValue).Min(a => a.LeaderboardRank!.Value) 
                    : 999,
                PerfectSolves = attempts.Count(a => a.MovesAtOptimal)
            };

            // Group by puzzle type
            stats.ByPuzzleType = attempts
                .GroupBy(a => a.PuzzleType)
                .ToDictionary(
                    g => g.Key,
                    g => new PuzzleTypeStatsDto
                    {
                        Type = g.Key,
                        Completed = g.Count(a => a.WasSuccessful),
                        Total = g.Count()
                    });

            // Group by day (last 30 days activity)
            var thirtyDaysAgo = DateTime.UtcNow.Date.AddDays(-30);
            // Activity is keyed by the calendar date of CompletedAt, so attempts that were never
            // completed are left out, while completed but unsuccessful ones still count. With
            // today's UTC date as D, the cutoff is D minus 30 at midnight, so up to 31 dates from
            // D-30 through D can appear. The Completed flag is true when any attempt that day
            // succeeded.
            stats.ActivityByDay = attempts
                .Where(a => a.CompletedAt.HasValue && a.CompletedAt.Value.Date >= thirtyDaysAgo)
                .GroupBy(a => a.CompletedAt!.Value.Date)
                .ToDictionary(
                    g => g.Key,
                    g => new DayActivityDto
                    {
                        Date = g.Key,
                        Points = g.Sum(a => a.PointsEarned),
                        Completed = g.Any(a => a.WasSuccessful),
                        AttemptsCount = g.Count()
                    });

            // When nothing matches, Attempts is empty, counts and points are 0, FastestTimeSeconds
            // is 0 and BestLeaderboardRank falls back to 999.
            return new GetUserPuzzleHistoryResult
            {
                Success = true,
                Attempts = attempts,
                Stats = stats
            };
        }
        catch (Exception ex)
        {
            // This catch also receives an OperationCanceledException raised through the
            // cancellation token, so a cancelled request is reported as a failed result.
            _logger.LogError(ex, "Error fetching puzzle history for user {UserId}", query.UserId);
            return new GetUserPuzzleHistoryResult
            {
                Success = false,
                ErrorMessage = "Failed to retrieve puzzle history"
            };
        }
    }
}
