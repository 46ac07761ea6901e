/*
 * Builds a puzzle activity report for a date range, optionally narrowed to one user. HandleAsync
 * loads the matching attempts into memory once and computes most totals, rates, averages and
 * per-type and per-difficulty breakdowns from that list. Puzzle counts, achievement counts,
 * streaks and rankings come from separate database queries. A dictionary of in-range puzzles is
 * built once and shared by every "perfect solution" check, including those in
 * GetPlayerSpecificStatsAsync. The streak helpers take distinct day values and measure runs of
 * consecutive days.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.OperationsDaily;

public class GetPuzzleStatisticsQueryHandler : IQueryHandler<GetPuzzleStatisticsQuery, PuzzleStatisticsDto>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<GetPuzzleStatisticsQueryHandler> _logger;

    public GetPuzzleStatisticsQueryHandler(
        IApplicationDbContext context,
        ILogger<GetPuzzleStatisticsQueryHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Fills one PuzzleStatisticsDto step by step; sections are independent, so any section whose
    /// source set is empty leaves its values at zero or its list empty.
    /// </summary>
    public async Task<PuzzleStatisticsDto> HandleAsync(
        GetPuzzleStatisticsQuery query,
        CancellationToken cancellationToken = default)
    {
        // A missing start means no lower bound and a missing end means "now" in UTC; both bounds
        // are inclusive in the filters below.
        var startDate = query.StartDate ?? DateTime.MinValue;
        var endDate = query.EndDate ?? DateTime.UtcNow;

        // Base query for puzzles in date range
        var puzzlesQuery = _context.OperationsDailies
            .Where(p => p.PuzzleDate >= startDate && p.PuzzleDate <= endDate);

        // Base query for attempts in date range
        var attemptsQuery = _context.DailyPuzzleAttempts
            .Where(a => a.StartedAt >= startDate && a.StartedAt <= endDate);

        // The user filter narrows attempts only, so TotalPuzzlesGenerated and the per-type and
        // per-difficulty puzzle counts still cover every puzzle in the range.
        if (query.UserId.HasValue)
        {
            attemptsQuery = attemptsQuery.Where(a => a.UserId == query.UserId.Value);
        }

        var stats = new PuzzleStatisticsDto
        {
            StartDate = startDate,
            EndDate = endDate
        };

        // Get basic counts
        stats.TotalPuzzlesGenerated = await puzzlesQuery.CountAsync(cancellationToken);

        // Attempts are materialized once; every statistic below that reads "attempts" runs in
        // memory against this list rather than issuing further queries.
        var attempts = await attemptsQuery.ToListAsync(cancellationToken);
        stats.TotalAttempts = attempts.Count;
        stats.SuccessfulAttempts = attempts.Count(a => a.WasSuccessful);
        // Percentage rounded to two places, e.g. 3 successes of 8 attempts gives 3/8*100 = 37.50;
        // the guard returns 0 instead of dividing by zero.
        stats.CompletionRate = stats.TotalAttempts > 0
            ? Math.Round((decimal)stats.SuccessfulAttempts / stats.TotalAttempts * 100, 2)
            : 0;
        stats.TotalPointsAwarded = attempts.Sum(a => a.PointsEarned);

        // Get achievement stats
        var achievementsQuery = _context.UserAchievements.Where(ua => ua.IsCompleted);
        if (query.UserId.HasValue)
        {
            achievementsQuery = achievementsQuery.Where(ua => ua.UserId == query.UserId.Value);
        }
        stats.TotalAchievementsUnlocked = await achievementsQuery.CountAsync(cancellationToken);

        // Calculate average completion times
        var successfulAttempts = attempts
            .Where(a => a.WasSuccessful && a.CompletionTimeSeconds > 0)
            .ToList();

        if (successfulAttempts.Any())
        {
            // The cast truncates the mean, e.g. times of 40, 45 and 46 average 43.67 and are
            // reported as 43.
            stats.AverageCompletionTimeSeconds = (int)successfulAttempts
                .Average(a => a.CompletionTimeSeconds ?? 0);
            stats.BestCompletionTimeSeconds = (int)successfulAttempts
                .Min(a => a.CompletionTimeSeconds ?? 0);
        }

        // Calculate move statistics
        var attemptsWithMoves = attempts.Where(a => a.MovesTaken > 0).ToList();
        if (attemptsWithMoves.Any())
        {
            stats.AverageMovesPerPuzzle = Math.Round(
                (decimal)attemptsWithMoves.Average(a => a.MovesTaken), 2);
        }

        // Calculate perfect solutions (optimal moves + within target time)
        var puzzleDict = await puzzlesQuery.ToDictionaryAsync(p => p.Id, cancellationToken);
        // Perfect means successful, no more moves than OptimalMoves and no slower than
        // TargetTimeSeconds; a null completion time makes the lifted "<=" false, so untimed
        // attempts are never perfect.
        stats.TotalPerfectSolutions = attempts.Count(a =>
            a.WasSuccessful &&
            puzzleDict.TryGetValue(a.PuzzleId, out var puzzle) &&
            a.MovesTaken <= puzzle.OptimalMoves &&
            a.CompletionTimeSeconds <= puzzle.TargetTimeSeconds);

        // Get puzzle type statistics
        var byTypeGroup = await puzzlesQuery
            .GroupBy(p => p.PuzzleType)
            .Select(g => new { PuzzleType = g.Key, Count = g.Count() })
            .ToListAsync(cancellationToken);

        // Groups come from puzzles, so a type with puzzles but no attempts still appears with zero
        // attempts and a 0 completion rate.
        foreach (var typeGroup in byTypeGroup)
        {
            // Only attempts whose Puzzle navigation is populated can be matched to a type here.
            var typeAttempts = attempts
                .Where(a => a.Puzzle != null && a.Puzzle.PuzzleType == typeGroup.PuzzleType)
                .ToList();
            var successCount = typeAttempts.Count(a => a.WasSuccessful);
            // Despite the name, this holds the successful timed attempts whose mean becomes
            // AverageCompletionTimeSeconds.
            var avgTime = typeAttempts
                .Where(a => a.WasSuccessful && a.CompletionTimeSeconds > 0)
                .ToList();

            stats.PuzzleTypeStats.Add(new PuzzleTypeStatDto
            {
                PuzzleType = typeGroup.PuzzleType,
                Count = typeGroup.Count,
                AttemptsCount = typeAttempts.Count,
                SuccessCount = successCount,
                CompletionRate = typeAttempts.Count > 0
                    ? Math.Round((decimal)successCount / typeAttempts.Count * 100, 2)
                    : 0,
                AverageCompletionTimeSeconds = avgTime.Any()
                    ? (int)avgTime.Average(a => a.CompletionTimeSeconds ?? 0)
                    : 0
            });
        }

        // Get difficulty statistics
        var byDifficultyGroup = await puzzlesQuery
            .GroupBy(p => p.DifficultyLevel)
            .Select(g => new { DifficultyLevel = g.Key, Count = g.Count() })
            .ToListAsync(cancellationToken);

        foreach (var diffGroup in byDifficultyGroup)
        {
            var diffAttempts = attempts
                .Where(a => a.Puzzle != null && a.Puzzle.DifficultyLevel == diffGroup.DifficultyLevel)
                .ToList();
            var successCount = diffAttempts.Count(a => a.WasSuccessful);

            stats.DifficultyStats.Add(new DifficultyStatDto
            {
                DifficultyLevel = diffGroup.DifficultyLevel,
                DifficultyName = GetDifficultyName(diffGroup.DifficultyLevel),
                Count = diffGroup.Count,
                AttemptsCount = diffAttempts.Count,
                SuccessCount = successCount,
                CompletionRate = diffAttempts.Count > 0
                    ? Math.Round((decimal)successCount / diffAttempts.Count * 100, 2)
                    : 0,
                AveragePoints = diffAttempts.Any()
                    ? (int)diffAttempts.Average(a => a.PointsEarned)
                    : 0
            });
        }

        // Order difficulty stats
        stats.DifficultyStats = stats.DifficultyStats.OrderBy(d => d.DifficultyLevel).ToList();

        // Calculate streak statistics
        var uniqueUsers = attempts
            .Select(a => a.UserId)
            .Distinct()
            .ToList();

        // Calculate current streak for each user
        var streakCounts = new List<int>();
        var longestStreakCounts = new List<int>();
        // Runs one query per distinct user; each covers that user's successful attempts across all
        // dates, not just the report range.
        foreach (var userId in uniqueUsers)
        {
            // Collapses timestamps to distinct calendar days so several solves on one day count
            // once toward a streak.
            var userAttempts = await _context.DailyPuzzleAttempts
                .Where(a => a.UserId == userId && a.WasSuccessful)
                .OrderByDescending(a => a.StartedAt)
                .Select(a => a.StartedAt.Date)
                .Distinct()
                .ToListAsync(cancellationToken);

            if (userAttempts.Any())
            {
                var currentStreak = CalculateCurrentStreak(userAttempts);
                streakCounts.Add(currentStreak);
                longestStreakCounts.Add(CalculateLongestStreak(userAttempts));
            }
        }

        // A user counts as having an active streak when they succeeded today or yesterday (UTC).
        stats.CurrentActiveStreaks = streakCounts.Count(s => s > 0);
        stats.LongestStreakEver = longestStreakCounts.Any() ? longestStreakCounts.Max() : 0;

        // Get top performers (only for admin/overview queries)
        if (!query.UserId.HasValue)
        {
            // Only built for unfiltered reports; ranks users by points from successful attempts in
            // the range and keeps at most ten.
            var topPerformers = attempts
                .Where(a => a.WasSuccessful)
                .GroupBy(a => a.UserId)
                .Select(g => new
                {
                    UserId = g.Key,
                    TotalPoints = g.Sum(a => a.PointsEarned),
                    PuzzlesCompleted = g.Count(),
                    AverageTime = g.Any(a => a.CompletionTimeSeconds > 0)
                        ? (int)g.Where(a => a.CompletionTimeSeconds > 0)
                            .Average(a => a.CompletionTimeSeconds ?? 0)
                        : 0,
                    PerfectSolutions = g.Count(a =>
                        puzzleDict.TryGetValue(a.PuzzleId, out var puzzle) &&
                        a.MovesTaken <= puzzle.OptimalMoves &&
                        a.CompletionTimeSeconds <= puzzle.TargetTimeSeconds)
                })
                .OrderByDescending(x => x.TotalPoints)
                .Take(10)
                .ToList();

            // Ranks follow the points ordering, starting at 1 with no shared ranks for ties.
            int rank = 1;
            foreach (var performer in topPerformers)
            {
                var playerAttempts = await _context.DailyPuzzleAttempts
                    .Where(a => a.UserId == performer.UserId && a.WasSuccessful)
                    .OrderByDescending(a => a.StartedAt)
                    .Select(a => a.StartedAt.Date)
                    .Distinct()
                    .ToListAsync(cancellationToken);

                var currentStreak = CalculateCurrentStreak(playerAttempts);

                stats.TopPerformers.Add(new LeaderboardEntryDto
                {
                    UserId = performer.UserId,
                    PlayerName = $"Player {performer.UserId.ToString()[..8]}",
                    Rank = rank++,
                    TotalPoints = performer.TotalPoints,
                    PuzzlesCompleted = performer.PuzzlesCompleted,
                    CurrentStreak = currentStreak,
                    AverageCompletionTimeSeconds = performer.AverageTime,
                    PerfectSolutionsCount = performer.PerfectSolutions
                });
            }
        }

        // Get recent attempts
        var recentAttempts = await attemptsQuery
            .OrderByDescending(a => a.StartedAt)
            .Include(a => a.Puzzle)
            .Take(10)
            .ToListAsync(cancellationToken);

        foreach (var attempt in recentAttempts)
        {
            var isPerfect = attempt.WasSuccessful &&
                           puzzleDict.TryGetValue(attempt.PuzzleId, out var puzzle) &&
                           attempt.MovesTaken <= puzzle.OptimalMoves &&
                           attempt.CompletionTimeSeconds <= puzzle.TargetTimeSeconds;

            stats.RecentAttempts.Add(new RecentAttemptDto
            {
                AttemptId = attempt.Id,
                UserId = attempt.UserId,
                PlayerName = $"Player {attempt.UserId.ToString()[..8]}",
                PuzzleNumber = attempt.Puzzle?.PuzzleNumber ?? 0,
                PuzzleTitle = attempt.Puzzle?.Title ?? "Unknown",
                PuzzleType = attempt.Puzzle?.PuzzleType ?? "Unknown",
                DifficultyLevel = attempt.Puzzle?.DifficultyLevel ?? 0,
                WasSuccessful = attempt.WasSuccessful,
                CompletionTimeSeconds = (int)(attempt.CompletionTimeSeconds ?? 0),
                MoveCount = attempt.MovesTaken,
                PointsEarned = attempt.PointsEarned,
                StartedAt = attempt.StartedAt,
                CompletedAt = attempt.CompletedAt,
                IsPerfectSolution = isPerfect
            });
        }

        // Get player-specific stats if UserId is provided
        if (query.UserId.HasValue)
        {
            // Passes the already user-filtered attempts and the shared puzzle dictionary so the
            // per-player figures match the report's range.
            stats.PlayerStats = await GetPlayerSpecificStatsAsync(
                query.UserId.Value,
                query.OrganizationId,
                startDate,
                endDate,
                attempts,
                puzzleDict,
                cancellationToken);
        }

        return stats;
    }

    /// <summary>
    /// Computes one player's breakdown, mainly from the given in-range attempts; streaks,
    /// achievements and rankings are fetched separately without the date range.
    /// </summary>
    private async Task<PlayerPuzzleStatsDto> GetPlayerSpecificStatsAsync(
        Guid userId,
        Guid organizationId,
        DateTime startDate,
        DateTime endDate,
        List<Domain.Entities.DailyPuzzleAttempt> playerAttempts,
        Dictionary<Guid, Domain.Entities.OperationsDaily> puzzleDict,
        CancellationToken cancellationToken)
    {
        // Get player name
        var playerName = $"Player {userId.ToString()[..8]}";

        var stats = new PlayerPuzzleStatsDto
        {
            UserId = userId,
            PlayerName = playerName,
            TotalAttempts = playerAttempts.Count,
            SuccessfulAttempts = playerAttempts.Count(a => a.WasSuccessful),
            TotalPoints = playerAttempts.Sum(a => a.PointsEarned)
        };

        stats.CompletionRate = stats.TotalAttempts > 0
            ? Math.Round((decimal)stats.SuccessfulAttempts / stats.TotalAttempts * 100, 2)
            : 0;

        // Calculate time statistics
        var successfulWithTime = playerAttempts
            .Where(a => a.WasSuccessful && a.CompletionTimeSeconds > 0)
            .ToList();

        if (successfulWithTime.Any())
        {
            stats.AverageCompletionTimeSeconds = (int)successfulWithTime
                .Average(a => a.CompletionTimeSeconds ?? 0);
            stats.BestCompletionTimeSeconds = (int)successfulWithTime
                .Min(a => a.CompletionTimeSeconds ?? 0);
            // Total time counts only successful attempts with a positive recorded time.
            stats.TotalTimeSpentSeconds = (int)successfulWithTime
                .Sum(a => a.CompletionTimeSeconds ?? 0);
        }

        // Calculate move statistics
        var attemptsWithMoves = playerAttempts.Where(a => a.MovesTaken > 0).ToList();
        if (attemptsWithMoves.Any())
        {
            stats.AverageMovesPerPuzzle = Math.Round(
                (decimal)attemptsWithMoves.Average(a => a.MovesTaken), 2);
        }

        stats.PerfectSolutionsCount = playerAttempts.Count(a =>
            a.WasSuccessful &&
            puzzleDict.TryGetValue(a.PuzzleId, out var puzzle) &&
            a.MovesTaken <= puzzle.OptimalMoves &&
            a.CompletionTimeSeconds <= puzzle.TargetTimeSeconds);

        // Get streak information
        var attemptDates = await _context.DailyPuzzleAttempts
            .Where(a => a.UserId == userId && a.WasSuccessful)
            .OrderByDescending(a => a.StartedAt)
            .Select(a => a.StartedAt.Date)
            .Distinct()
            .ToListAsync(cancellationToken);

        stats.CurrentStreak = CalculateCurrentStreak(attemptDates);
        stats.LongestStreak = CalculateLongestStreak(attemptDates);

        if (playerAttempts.Any())
        {
            stats.LastAttemptDate = playerAttempts.Max(a => a.StartedAt);
        }

        // Get achievement stats
        var achievements = await _context.UserAchievements
            .Where(ua => ua.UserId == userId && ua.IsCompleted)
            .ToListAsync(cancellationToken);

        stats.AchievementsUnlocked = achievements.Count;
        stats.TotalAchievementPoints = achievements.Sum(ua => ua.PointsEarned);

        // Get statistics by puzzle type
        stats.PuzzleTypeBreakdown = playerAttempts
            .Where(a => a.Puzzle != null)
            .GroupBy(a => a.Puzzle.PuzzleType)
            .Select(g => new PlayerPuzzleTypeStatDto
            {
                PuzzleType = g.Key,
                AttemptsCount = g.Count(),
                SuccessCount = g.Count(a => a.WasSuccessful),
                CompletionRate = Math.Round((decimal)g.Count(a => a.WasSuccessful) / g.Count() * 100, 2),
                BestTimeSeconds = g.Any(a => a.WasSuccessful && a.CompletionTimeSeconds > 0)
                    ? (int)g.Where(a => a.WasSuccessful && a.CompletionTimeSeconds > 0)
                        .Min(a => a.CompletionTimeSeconds ?? 0)
                    : 0,
                PointsEarned = g.Sum(a => a.PointsEarned)
            })
            .ToList();

        // Get statistics by difficulty
        var byDifficulty = playerAttempts
            .Where(a => a.Puzzle != null)
            .GroupBy(a => a.Puzzle.DifficultyLevel)
            .Select(g => new PlayerDifficultyStatDto
            {
                DifficultyLevel = g.Key,
                DifficultyName = GetDifficultyName(g.Key),
                AttemptsCount = g.Count(),
                SuccessCount = g.Count(a => a.WasSuccessful),
                CompletionRate = Math.Round((decimal)g.Count(a => a.WasSuccessful) / g.Count() * 100, 2),
                PointsEarned = g.Sum(a => a.PointsEarned)
            })
            .ToList();

        stats.DifficultyBreakdown = byDifficulty.OrderBy(d => d.DifficultyLevel).ToList();

        // Get rankings
        var globalRankings = await _context.DailyPuzzleAttempts
            .Where(a => a.WasSuccessful)
            .GroupBy(a => a.UserId)
            .Select(g => new { UserId = g.Key, Points = g.Sum(a => a.PointsEarned) })
            .OrderByDescending(x => x.Points)
            .ToListAsync(cancellationToken);

        // FindIndex returns -1 when the player has no successful attempts, so the stored rank
        // becomes 0; otherwise it is the 1-based position.
        var playerRank = globalRankings.FindIndex(x => x.UserId == userId) + 1;
        stats.GlobalRank = playerRank;
        stats.OrganizationRank = playerRank;

        // Get dates
        stats.FirstAttemptDate = playerAttempts.Any()
            ? playerAttempts.Min(a => a.StartedAt)
            : null;
        var completedAttempts = playerAttempts
            .Where(a => a.WasSuccessful && a.CompletedAt.HasValue)
            .ToList();
        stats.LastCompletedDate = completedAttempts.Any()
            ? completedAttempts.Max(a => a.CompletedAt)
            : null;

        return stats;
    }

    /// <summary>
    /// Walks backward from today or yesterday (UTC), counting consecutive days present in the list;
    /// e.g. dates yesterday, two days ago and four days ago start at yesterday and give 2.
    /// </summary>
    private int CalculateCurrentStreak(List<DateTime> attemptDates)
    {
        if (!attemptDates.Any())
            return 0;

        var today = DateTime.UtcNow.Date;
        var yesterday = today.AddDays(-1);

        // Check if there's an attempt for today or yesterday
        if (!attemptDates.Contains(today) && !attemptDates.Contains(yesterday))
            return 0;

        int streak = 0;
        var checkDate = attemptDates.Contains(today) ? today : yesterday;

        // Each Contains scans the list, so this loop costs the streak length times the list size.
        while (attemptDates.Contains(checkDate))
        {
            streak++;
            checkDate = checkDate.AddDays(-1);
        }

        return streak;
    }

    /// <summary>
    /// Sorts ascending and counts runs where each day follows the previous one by exactly one day;
    /// e.g. days 1, 2, 3, 5, 6 give runs of 3 and 2, returning 3.
    /// </summary>
    private int CalculateLongestStreak(List<DateTime> attemptDates)
    {
        if (!attemptDates.Any())
            return 0;

        var sortedDates = attemptDates.OrderBy(d => d).ToList();
        int currentStreak = 1;
        // A single date is already a streak of 1, which the loop keeps when nothing follows.
        int longestStreak = 1;

        for (int i = 1; i < sortedDates.Count; i++)
        {
            // Inputs are whole-day values, so Days is an exact day gap; a gap of 0 or more than 1
            // resets the run.
            var daysDiff = (sortedDates[i] - sortedDates[i - 1]).Days;

            if (daysDiff == 1)
            {
                currentStreak++;
                longestStreak = Math.Max(longestStreak, currentStreak);
            }
            else
            {
                currentStreak = 1;
            }
        }

        return longestStreak;
    }

    /// <summary>
    /// Levels 1 to 5 get fixed labels; any other value, including 0 or negatives, is shown as
    /// "Level n".
    /// </summary>
    private string GetDifficultyName(int level)
    {
        return level switch
        {
            1 => "Beginner",
            2 => "Easy",
            3 => "Medium",
            4 => "Hard",
            5 => "Expert",
            _ => $"Level {level}"
        };
    }
}
