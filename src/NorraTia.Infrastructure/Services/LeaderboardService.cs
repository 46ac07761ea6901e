/*
 * Builds leaderboard lists and per-user rank results from an injected database context, skipping
 * soft-deleted rows via DeletedAt. Daily, weekly and monthly views read successful best attempts:
 * daily lists single attempts, while weekly and monthly sum points per user inside a UTC window
 * that starts on Monday or on the first of the month. All-time and streak views read running
 * totals kept on per-user streak records. Public rank lookups hand off to private helpers that
 * count rows with a strictly higher score, so tied users share a rank. Refresh soft-deletes
 * expired cached entries, and UpdateUserRankAsync writes a computed rank onto the user's attempt.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Identity;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Service for managing and querying leaderboard rankings
/// </summary>
public class LeaderboardService : ILeaderboardService
{
    /// <summary>
    /// Every method queries this context, and the refresh and rank-update paths also write to it
    /// through SaveChangesAsync.
    /// </summary>
    private readonly IApplicationDbContext _context;
    private readonly ILogger<LeaderboardService> _logger;

    public LeaderboardService(
        IApplicationDbContext context,
        ILogger<LeaderboardService> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<List<LeaderboardEntryDto>> GetDailyLeaderboardAsync(
        Guid puzzleId,
        int limit = 100,
        CancellationToken cancellationToken = default)
    {
        // Ties on points go to the faster completion time, then to fewer moves; limit is applied
        // in the query, so a limit of 0 yields an empty list.
        var entries = await _context.DailyPuzzleAttempts
            .Include(a => a.User)
            .Where(a => a.PuzzleId == puzzleId
                && a.DeletedAt == null
                && a.WasSuccessful
                && a.IsBestAttempt)
            .OrderByDescending(a => a.PointsEarned)
            .ThenBy(a => a.CompletionTimeSeconds)
            .ThenBy(a => a.MovesTaken)
            .Take(limit)
            .ToListAsync(cancellationToken);

        // Rank is the position in the ordered page, so users with equal points, time and moves
        // still get distinct consecutive ranks. This differs from GetUserDailyRankAsync, where
        // ties share a rank. The name falls back to UserName, then "Unknown" when the user row is
        // missing.
        return entries.Select((a, index) => new LeaderboardEntryDto
        {
            Rank = index + 1,
            UserId = a.UserId,
            DisplayName = a.User?.DisplayName ?? a.User?.UserName ?? "Unknown",
            AvatarUrl = null,
            Score = a.PointsEarned,
            MovesTaken = a.MovesTaken,
            CompletionTime = a.CompletionTimeSeconds,
            CurrentStreak = a.StreakAtAttempt
        }).ToList();
    }

    public async Task<List<LeaderboardEntryDto>> GetWeeklyLeaderboardAsync(
        DateTime? weekStart = null,
        int limit = 100,
        CancellationToken cancellationToken = default)
    {
        // With no argument the window is the current UTC week from Monday at midnight, and the end
        // is exclusive. For example, on a Wednesday GetWeekStart steps back two days, and the
        // window ends at the following Monday's midnight. A supplied weekStart is used as given
        // and is not aligned to Monday.
        var start = weekStart ?? GetWeekStart(DateTime.UtcNow);
        var end = start.AddDays(7);

        // Grouping on the user's names together with UserId lets the query project the names
        // without loading users. Each group sums points and counts best attempts. Ties on points
        // go to the user with more completed puzzles.
        var weeklyStats = await _context.DailyPuzzleAttempts
            .Include(a => a.User)
            .Where(a => a.DeletedAt == null
                && a.WasSuccessful
                && a.IsBestAttempt
                && a.CompletedAt >= start
                && a.CompletedAt < end)
            .GroupBy(a => new { a.UserId, UserDisplayName = a.User!.DisplayName, UserName = a.User.UserName })
            .Select(g => new
            {
                g.Key.UserId,
                DisplayName = g.Key.UserDisplayName ?? g.Key.UserName ?? "Unknown",
                TotalPoints = g.Sum(a => a.PointsEarned),
                PuzzlesCompleted = g.Count()
            })
            .OrderByDescending(x => x.TotalPoints)
            .ThenByDescending(x => x.PuzzlesCompleted)
            .Take(limit)
            .ToListAsync(cancellationToken);

        // Only aggregate fields are filled; moves, time and streak stay at their defaults because
        // a group has no single attempt to take them from.
        return weeklyStats.Select((x, index) => new LeaderboardEntryDto
        {
            Rank = index + 1,
            UserId = x.UserId,
            DisplayName = x.DisplayName,
            AvatarUrl = null,
            Score = x.TotalPoints,
            PuzzlesCompleted = x.PuzzlesCompleted
        }).ToList();
    }

    public async Task<List<LeaderboardEntryDto>> GetMonthlyLeaderboardAsync(
        DateTime? monthStart = null,
        int limit = 100,
        CancellationToken cancellationToken = default)
    {
        // The default window is the first day of the current UTC month up to the first day of the
        // next month, exclusive. A supplied monthStart is used as given, so a mid-month start
        // spans to the same day of the next month.
        var start = monthStart ?? new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1);
        var end = start.AddMonths(1);

        // The aggregation matches the weekly query, only over the month window.
        var monthlyStats = await _context.DailyPuzzleAttempts
            .Include(a => a.User)
            .Where(a => a.DeletedAt == null
                && a.WasSuccessful
                && a.IsBestAttempt
                && a.CompletedAt >= start
                && a.CompletedAt < end)
            .GroupBy(a => new { a.UserId, UserDisplayName = a.User!.DisplayName, UserName = a.User.UserName })
            .Select(g => new
            {
                g.Key.UserId,
                DisplayName = g.Key.UserDisplayName ?? g.Key.UserName ?? "Unknown",
                TotalPoints = g.Sum(a => a.PointsEarned),
                PuzzlesCompleted = g.Count()
            })
            .OrderByDescending(x => x.TotalPoints)
            .ThenByDescending(x => x.PuzzlesCompleted)
            .Take(limit)
            .ToListAsync(cancellationToken);

        return monthlyStats.Select((x, index) => new LeaderboardEntryDto
        {
            Rank = index + 1,
            UserId = x.UserId,
            DisplayName = x.DisplayName,
            AvatarUrl = null,
            Score = x.TotalPoints,
            PuzzlesCompleted = x.PuzzlesCompleted
        }).ToList();
    }

    public async Task<List<LeaderboardEntryDto>> GetAllTimeLeaderboardAsync(
        int limit = 100,
        CancellationToken cancellationToken = default)
    {
        // Uses lifetime totals kept on streak records rather than attempts, and leaves out users
        // with no points. Ties on points go to more completed puzzles.
        var streaks = await _context.PuzzleStreaks
            .Include(s => s.User)
            .Where(s => s.DeletedAt == null && s.TotalPointsEarned > 0)
            .OrderByDescending(s => s.TotalPointsEarned)
            .ThenByDescending(s => s.TotalPuzzlesCompleted)
            .Take(limit)
            .ToListAsync(cancellationToken);

        return streaks.Select((s, index) => new LeaderboardEntryDto
        {
            Rank = index + 1,
            UserId = s.UserId,
            DisplayName = s.User?.DisplayName ?? s.User?.UserName ?? "Unknown",
            AvatarUrl = null,
            Score = s.TotalPointsEarned,
            PuzzlesCompleted = s.TotalPuzzlesCompleted,
            CurrentStreak = s.CurrentStreak,
            BestStreak = s.BestStreak
        }).ToList();
    }

    public async Task<UserRankResult?> GetUserRankAsync(
        Guid userId,
        string leaderboardType,
        Guid? puzzleId = null,
        CancellationToken cancellationToken = default)
    {
        // The type string must match exactly. "Daily" needs a puzzleId: without one, or for any
        // other string, the result is null. Weekly and monthly always refer to the current UTC
        // period.
        return leaderboardType switch
        {
            "Daily" when puzzleId.HasValue => await GetUserDailyRankAsync(userId, puzzleId.Value, cancellationToken),
            "Weekly" => await GetUserWeeklyRankAsync(userId, cancellationToken),
            "Monthly" => await GetUserMonthlyRankAsync(userId, cancellationToken),
            "AllTime" => await GetUserAllTimeRankAsync(userId, cancellationToken),
            "Streak" => await GetUserStreakRankAsync(userId, cancellationToken),
            _ => null
        };
    }

    public async Task<UserLeaderboardSummary> GetUserLeaderboardSummaryAsync(
        Guid userId,
        CancellationToken cancellationToken = default)
    {
        // Today's puzzle is matched by UTC calendar date among active puzzles; when none exists
        // the daily rank stays null.
        var todayPuzzle = await _context.OperationsDailies
            .Where(p => p.DeletedAt == null && p.IsActive && p.PuzzleDate.Date == DateTime.UtcNow.Date)
            .FirstOrDefaultAsync(cancellationToken);

        // The awaits run one after another, so the shared context only ever handles one query at a
        // time. The summary costs up to five separate rank computations.
        return new UserLeaderboardSummary
        {
            UserId = userId,
            DailyRank = todayPuzzle is not null ? await GetUserDailyRankAsync(userId, todayPuzzle.Id, cancellationToken) : null,
            WeeklyRank = await GetUserWeeklyRankAsync(userId, cancellationToken),
            MonthlyRank = await GetUserMonthlyRankAsync(userId, cancellationToken),
            AllTimeRank = await GetUserAllTimeRankAsync(userId, cancellationToken),
            StreakRank = await GetUserStreakRankAsync(userId, cancellationToken)
        };
    }

    public async Task RefreshLeaderboardCacheAsync(
        string leaderboardType,
        Guid? puzzleId = null,
        CancellationToken cancellationToken = default)
    {
        // This only soft-deletes cached entries of the given type whose ExpiresAt has passed. A
        // null puzzleId matches entries for every puzzle.
        _logger.LogInformation("Refreshing {Type} leaderboard cache", leaderboardType);

        // Clear expired entries
        var expiredEntries = await _context.PuzzleLeaderboardEntries
            .Where(e => e.DeletedAt == null
                && e.LeaderboardType == leaderboardType
                && (puzzleId == null || e.PuzzleId == puzzleId)
                && e.ExpiresAt <= DateTime.UtcNow)
            .ToListAsync(cancellationToken);

        foreach (var entry in expiredEntries)
        {
            // Entries are marked rather than removed, so the DeletedAt == null filters hide them
            // from later reads.
            entry.DeletedAt = DateTime.UtcNow;
        }

        // Runs even when nothing expired; the logged count can then be 0.
        await _context.SaveChangesAsync(cancellationToken);
        _logger.LogInformation("Removed {Count} expired leaderboard entries", expiredEntries.Count);
    }

    /// <summary>
    /// The rank comes from the supplied score, not from the stored attempt: it is the number of
    /// successful best attempts on the puzzle with strictly more points, plus one. For example,
    /// with scores 900, 800 and 800, a score of 800 gives rank 2. The user's best attempt is then
    /// looked up without requiring success, and nothing is saved if there is none.
    /// </summary>
    public async Task UpdateUserRankAsync(
        Guid puzzleId,
        Guid userId,
        int score,
        CancellationToken cancellationToken = default)
    {
        // Calculate new rank
        var rank = await _context.DailyPuzzleAttempts
            .Where(a => a.PuzzleId == puzzleId
                && a.DeletedAt == null
                && a.WasSuccessful
                && a.IsBestAttempt
                && a.PointsEarned > score)
            .CountAsync(cancellationToken) + 1;

        // Update the attempt record
        var userAttempt = await _context.DailyPuzzleAttempts
            .FirstOrDefaultAsync(a => a.PuzzleId == puzzleId
                && a.UserId == userId
                && a.DeletedAt == null
                && a.IsBestAttempt, cancellationToken);

        if (userAttempt is not null)
        {
            userAttempt.SetLeaderboardRank(rank);
            await _context.SaveChangesAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Returns null when the user has no successful best attempt on the puzzle. Participants and
    /// the count of higher scores come from two further queries. Percentile is (1 - rank / total) *
    /// 100, so rank 1 of 4 gives 75 and rank 4 of 4 gives 0.
    /// </summary>
    private async Task<UserRankResult?> GetUserDailyRankAsync(Guid userId, Guid puzzleId, CancellationToken cancellationToken)
    {
        var userAttempt = await _context.DailyPuzzleAttempts
            .FirstOrDefaultAsync(a => a.UserId == userId
                && a.PuzzleId == puzzleId
                && a.DeletedAt == null
                && a.WasSuccessful
                && a.IsBestAttempt, cancellationToken);

        if (userAttempt is null)
            return null;

        var totalParticipants = await _context.DailyPuzzleAttempts
            .Where(a => a.PuzzleId == puzzleId
                && a.DeletedAt == null
                && a.WasSuccessful
                && a.IsBestAttempt)
            .CountAsync(cancellationToken);

        var rank = await _context.DailyPuzzleAttempts
            .Where(a => a.PuzzleId == puzzleId
                && a.DeletedAt == null
                && a.WasSuccessful
                && a.IsBestAttempt
                && a.PointsEarned > userAttempt.PointsEarned)
            .CountAsync(cancellationToken) + 1;

        // The totalParticipants guard keeps the percentile from dividing by zero.
        return new UserRankResult
        {
            Rank = rank,
            TotalParticipants = totalParticipants,
            Score = userAttempt.PointsEarned,
            Percentile = totalParticipants > 0
                ? (1 - (decimal)rank / totalParticipants) * 100
                : 0
        };
    }

    /// <summary>
    /// Returns null when the user's summed points for the current UTC week are 0, whether there
    /// were no attempts or only zero-point ones.
    /// </summary>
    private async Task<UserRankResult?> GetUserWeeklyRankAsync(Guid userId, CancellationToken cancellationToken)
    {
        var weekStart = GetWeekStart(DateTime.UtcNow);
        var weekEnd = weekStart.AddDays(7);

        var userScore = await _context.DailyPuzzleAttempts
            .Where(a => a.UserId == userId
                && a.DeletedAt == null
                && a.WasSuccessful
                && a.IsBestAttempt
                && a.CompletedAt >= weekStart
                && a.CompletedAt < weekEnd)
            .SumAsync(a => a.PointsEarned, cancellationToken);

        if (userScore == 0)
            return null;

        // Per-user weekly totals are loaded into memory and compared there. For example, totals of
        // 120, 90, 90 and 40 with the user on 90 give rank 2 of 4 and a percentile of 50.
        var scores = await _context.DailyPuzzleAttempts
            .Where(a => a.DeletedAt == null
                && a.WasSuccessful
                && a.IsBestAttempt
                && a.CompletedAt >= weekStart
                && a.CompletedAt < weekEnd)
            .GroupBy(a => a.UserId)
            .Select(g => g.Sum(a => a.PointsEarned))
            .ToListAsync(cancellationToken);

        // A strict comparison means users with equal totals share a rank.
        var rank = scores.Count(s => s > userScore) + 1;
        var totalParticipants = scores.Count;

        return new UserRankResult
        {
            Rank = rank,
            TotalParticipants = totalParticipants,
            Score = userScore,
            Percentile = totalParticipants > 0
                ? (1 - (decimal)rank / totalParticipants) * 100
                : 0
        };
    }

    /// <summary>
    /// Works like the weekly rank, only over the current UTC calendar month.
    /// </summary>
    private async Task<UserRankResult?> GetUserMonthlyRankAsync(Guid userId, CancellationToken cancellationToken)
    {
        var monthStart = new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1);
        var monthEnd = monthStart.AddMonths(1);

        var userScore = await _context.DailyPuzzleAttempts
            .Where(a => a.UserId == userId
                && a.DeletedAt == null
                && a.WasSuccessful
                && a.IsBestAttempt
                && a.CompletedAt >= monthStart
                && a.CompletedAt < monthEnd)
            .SumAsync(a => a.PointsEarned, cancellationToken);

        if (userScore == 0)
            return null;

        var scores = await _context.DailyPuzzleAttempts
            .Where(a => a.DeletedAt == null
                && a.WasSuccessful
                && a.IsBestAttempt
                && a.CompletedAt >= monthStart
                && a.CompletedAt < monthEnd)
            .GroupBy(a => a.UserId)
            .Select(g => g.Sum(a => a.PointsEarned))
            .ToListAsync(cancellationToken);

        var rank = scores.Count(s => s > userScore) + 1;
        var totalParticipants = scores.Count;

        return new UserRankResult
        {
            Rank = rank,
            TotalParticipants = totalParticipants,
            Score = userScore,
            Percentile = totalParticipants > 0
                ? (1 - (decimal)rank / totalParticipants) * 100
                : 0
        };
    }

    private async Task<UserRankResult?> GetUserAllTimeRankAsync(Guid userId, CancellationToken cancellationToken)
    {
        // Takes the first non-deleted streak record for the user; a missing record or zero
        // lifetime points yields null.
        var userStreak = await _context.PuzzleStreaks
            .FirstOrDefaultAsync(s =>
                s.UserId == userId && s.DeletedAt == null, cancellationToken);

        if (userStreak is null || userStreak.TotalPointsEarned == 0)
            return null;

        // Participants exclude zero-point records, matching the all-time list; rank counts records
        // with strictly higher totals.
        var totalParticipants = await _context.PuzzleStreaks
            .Where(s => s.DeletedAt == null && s.TotalPointsEarned > 0)
            .CountAsync(cancellationToken);

        var rank = await _context.PuzzleStreaks
            .Where(s => s.DeletedAt == null && s.TotalPointsEarned > userStreak.TotalPointsEarned)
            .CountAsync(cancellationToken) + 1;

        return new UserRankResult
        {
            Rank = rank,
            TotalParticipants = totalParticipants,
            Score = userStreak.TotalPointsEarned,
            Percentile = totalParticipants > 0
                ? (1 - (decimal)rank / totalParticipants) * 100
                : 0
        };
    }

    /// <summary>
    /// Ranks by current streak length, which is also reported as Score; users with no active streak
    /// are excluded and get null.
    /// </summary>
    private async Task<UserRankResult?> GetUserStreakRankAsync(Guid userId, CancellationToken cancellationToken)
    {
        var userStreak = await _context.PuzzleStreaks
            .FirstOrDefaultAsync(s =>
                s.UserId == userId && s.DeletedAt == null, cancellationToken);

        if (userStreak is null || userStreak.CurrentStreak == 0)
            return null;

        var totalParticipants = await _context.PuzzleStreaks
            .Where(s => s.DeletedAt == null && s.CurrentStreak > 0)
            .CountAsync(cancellationToken);

        var rank = await _context.PuzzleStreaks
            .Where(s => s.DeletedAt == null && s.CurrentStreak > userStreak.CurrentStreak)
            .CountAsync(cancellationToken) + 1;

        return new UserRankResult
        {
            Rank = rank,
            TotalParticipants = totalParticipants,
            Score = userStreak.CurrentStreak,
            Percentile = totalParticipants > 0
                ? (1 - (decimal)rank / totalParticipants) * 100
                : 0
        };
    }

    /// <summary>
    /// DayOfWeek numbers Sunday as 0 and Monday as 1, and adding 7 keeps the value non-negative
    /// before the modulo. Sunday gives (7 + (0 - 1)) % 7 = 6 days back, Monday 0 and Saturday 5.
    /// The result is midnight of that Monday in the input's own time kind.
    /// </summary>
    private static DateTime GetWeekStart(DateTime date)
    {
        // Start week on Monday
        var diff = (7 + (date.DayOfWeek - DayOfWeek.Monday)) % 7;
        return date.Date.AddDays(-diff);
    }
}
