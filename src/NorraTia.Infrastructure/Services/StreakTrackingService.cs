/*
 * Keeps each user's puzzle completion streak and any wager placed on it in step, reading and
 * writing both through one database context. Completions come in through RecordCompletionAsync,
 * which loads or creates the user's streak row, lets the entity apply the completion, saves, and
 * then settles any active wager against whether the streak broke. Sweep methods handle users who
 * stopped playing: ProcessExpiredStreaksAsync breaks lapsed streaks and
 * ProcessWagerResolutionsAsync settles wagers that have reached their end. The query methods
 * return streaks sorted by size for lists and the leaderboard. All day boundaries come from
 * DateTime.UtcNow, so "today" and "yesterday" are UTC calendar days.
 */
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Service for tracking puzzle completion streaks.
/// Handles streak updates, expiration, and freeze management.
/// </summary>
public class StreakTrackingService : IStreakTrackingService
{
    /// <summary>
    /// Shared by every method, and each method that changes a streak or wager calls
    /// SaveChangesAsync on it itself rather than leaving the save to the caller.
    /// </summary>
    private readonly IApplicationDbContext _context;
    private readonly ILogger<StreakTrackingService> _logger;

    public StreakTrackingService(
        IApplicationDbContext context,
        ILogger<StreakTrackingService> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<PuzzleStreak> GetOrCreateStreakAsync(Guid userId, CancellationToken cancellationToken = default)
    {
        // Soft-deleted rows are skipped, so a user whose streak was deleted gets a fresh record
        // rather than the old one.
        var streak = await _context.PuzzleStreaks
            .FirstOrDefaultAsync(s => s.UserId == userId && s.DeletedAt == null, cancellationToken);

        if (streak == null)
        {
            streak = PuzzleStreak.Create(userId);
            _context.PuzzleStreaks.Add(streak);
            // Saved at once so the new row exists even when the caller only reads it; callers that
            // go on to change the streak save again.
            await _context.SaveChangesAsync(cancellationToken);
            _logger.LogInformation("Created new puzzle streak record for user {UserId}", userId);
        }

        return streak;
    }

    public async Task<StreakUpdateResult> RecordCompletionAsync(Guid userId, int pointsEarned, int completionTimeSeconds, CancellationToken cancellationToken = default)
    {
        try
        {
            // Loading before RecordCompletion lets previousStreak capture the count as it stood
            // before this completion.
            var streak = await GetOrCreateStreakAsync(userId, cancellationToken);
            var previousStreak = streak.CurrentStreak;

            // Record the completion
            streak.RecordCompletion(DateTime.UtcNow, pointsEarned, completionTimeSeconds);
            // The streak is saved before wager resolution runs, so if the wager step throws, the
            // completion stays recorded while the caller still gets a failure result from the
            // catch block.
            await _context.SaveChangesAsync(cancellationToken);

            var streakExtended = streak.CurrentStreak > previousStreak;
            // Example: previous 5 and current 1 gives extended false and broken true; previous 0
            // and current 1 gives extended true; previous 1 and current 1 gives neither, since a
            // restart from 1 to 1 cannot be told apart from no change.
            var streakBroken = (streak.CurrentStreak == 1 && previousStreak > 1);
            // Passing the old count lets the entity report only the milestones crossed by this
            // completion.
            var newMilestones = streak.GetNewlyAchievedMilestones(previousStreak);

            var result = new StreakUpdateResult
            {
                Success = true,
                CurrentStreak = streak.CurrentStreak,
                PreviousStreak = previousStreak,
                StreakExtended = streakExtended,
                StreakBroken = streakBroken,
                NewMilestonesAchieved = newMilestones,
                StreakMultiplier = streak.GetStreakMultiplier()
            };

            _logger.LogInformation(
                "Updated streak for user {UserId}: {PreviousStreak} -> {CurrentStreak} (extended: {Extended})",
                userId, previousStreak, streak.CurrentStreak, streakExtended);

            // Check and resolve active wagers based on streak outcome
            await ResolveUserWagersAsync(userId, streakBroken, cancellationToken);

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error recording completion for user {UserId}", userId);
            // Every exception, cancellation included, becomes a failed result instead of
            // propagating to the caller.
            return new StreakUpdateResult { Success = false, ErrorMessage = "Failed to record completion" };
        }
    }

    public async Task<bool> IsStreakAtRiskAsync(Guid userId, CancellationToken cancellationToken = default)
    {
        var streak = await _context.PuzzleStreaks
            .FirstOrDefaultAsync(s => s.UserId == userId && s.DeletedAt == null, cancellationToken);

        // A user with no streak row is reported as not at risk.
        return streak?.IsStreakAtRisk() ?? false;
    }

    public async Task<List<PuzzleStreak>> GetActiveStreaksAsync(int minStreak = 1, CancellationToken cancellationToken = default)
    {
        var today = DateTime.UtcNow.Date;
        // LastCompletionDate keeps its time of day, but comparing it against midnight at the start
        // of yesterday still admits any completion made yesterday or today.
        var yesterday = today.AddDays(-1);

        return await _context.PuzzleStreaks
            .Where(s =>
                s.DeletedAt == null &&
                s.CurrentStreak >= minStreak &&
                s.LastCompletionDate != null &&
                s.LastCompletionDate >= yesterday) // Active if completed yesterday or today
            .OrderByDescending(s => s.CurrentStreak)
            .ToListAsync(cancellationToken);
    }

    public async Task<List<PuzzleStreak>> GetAtRiskStreaksAsync(CancellationToken cancellationToken = default)
    {
        var todayUtc = DateTime.UtcNow;
        var today = todayUtc.Date;
        // Only rows whose last completion fell on yesterday's date qualify; a completion today is
        // already safe, and one two or more days back is left to ProcessExpiredStreaksAsync.
        var yesterday = today.AddDays(-1);

        // At-risk: has streak but hasn't completed today yet
        return await _context.PuzzleStreaks
            .Where(s =>
                s.DeletedAt == null &&
                s.CurrentStreak > 0 &&
                s.LastCompletionDate != null &&
                s.LastCompletionDate.Value.Date == yesterday) // Last completed yesterday
            .OrderByDescending(s => s.CurrentStreak)
            .ToListAsync(cancellationToken);
    }

    public async Task<int> ProcessExpiredStreaksAsync(CancellationToken cancellationToken = default)
    {
        var today = DateTime.UtcNow.Date;
        // With today as day D, a last completion on D-2 or earlier is selected, meaning all of day
        // D-1 passed without one.
        var twoDaysAgo = today.AddDays(-2);
        var brokenCount = 0;

        // Find all streaks where last completion was 2+ days ago
        var expiredStreaks = await _context.PuzzleStreaks
            .Where(s =>
                s.DeletedAt == null &&
                s.CurrentStreak > 0 &&
                s.LastCompletionDate != null &&
                s.LastCompletionDate.Value.Date <= twoDaysAgo)
            .ToListAsync(cancellationToken);

        foreach (var streak in expiredStreaks)
        {
            // The entity makes the final decision, so a selected streak may survive; only the
            // streaks it reports broken are counted and have their active wager marked lost.
            if (streak.CheckAndBreakStreakIfExpired())
            {
                brokenCount++;
                _logger.LogInformation(
                    "Streak broken for user {UserId}: was {Streak} days",
                    streak.UserId, streak.BestStreak);

                // Resolve any active wagers — streak is broken
                await ResolveUserWagersAsync(streak.UserId, streakBroken: true, cancellationToken);
            }
        }

        // Streaks that were checked but not broken may still have been changed by the entity;
        // those changes are saved whenever any streak was checked in this run.
        if (expiredStreaks.Count > 0)
        {
            await _context.SaveChangesAsync(cancellationToken);
            _logger.LogInformation("Processed {Count} expired streaks", brokenCount);
        }

        return brokenCount;
    }

    public async Task AddStreakFreezesAsync(Guid userId, int count, CancellationToken cancellationToken = default)
    {
        var streak = await GetOrCreateStreakAsync(userId, cancellationToken);
        // Because of GetOrCreateStreakAsync, freezes can be granted to a user who has never
        // completed a puzzle.
        streak.AddStreakFreezes(count);
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Added {Count} streak freezes for user {UserId}", count, userId);
    }

    public async Task<List<StreakLeaderboardEntry>> GetStreakLeaderboardAsync(int limit = 100, CancellationToken cancellationToken = default)
    {
        // Ties on current streak are broken by best streak and then by total points; Include loads
        // the user so the display name can be read below.
        var streaks = await _context.PuzzleStreaks
            .Include(s => s.User)
            .Where(s => s.DeletedAt == null && s.CurrentStreak > 0)
            .OrderByDescending(s => s.CurrentStreak)
            .ThenByDescending(s => s.BestStreak)
            .ThenByDescending(s => s.TotalPointsEarned)
            .Take(limit)
            .ToListAsync(cancellationToken);

        // Rank is the list position, so entries with equal values still get distinct ranks; a
        // missing user or missing names fall back to "Unknown".
        return streaks.Select((s, index) => new StreakLeaderboardEntry
        {
            Rank = index + 1,
            UserId = s.UserId,
            DisplayName = s.User?.DisplayName ?? s.User?.UserName ?? "Unknown",
            AvatarUrl = null,
            CurrentStreak = s.CurrentStreak,
            BestStreak = s.BestStreak,
            TotalPuzzlesCompleted = s.TotalPuzzlesCompleted,
            TotalPointsEarned = s.TotalPointsEarned
        }).ToList();
    }

    /// <summary>
    /// Resolves all pending (Active status) wagers for a user based on whether their streak was broken.
    /// Called from both RecordCompletionAsync and ProcessExpiredStreaksAsync to ensure wagers are always resolved.
    /// </summary>
    public async Task ResolveUserWagersAsync(Guid userId, bool streakBroken, CancellationToken cancellationToken = default)
    {
        // Only the first matching active wager is looked at, so a user is handled as holding at
        // most one.
        var activeWager = await _context.StreakWagers
            .FirstOrDefaultAsync(w => w.UserId == userId && w.Status == StreakWagerStatus.Active && w.DeletedAt == null, cancellationToken);

        if (activeWager == null)
            return;

        // A broken streak loses the wager at once; an unbroken one wins only once the wager has
        // expired, and otherwise the wager stays active and nothing is saved.
        if (streakBroken)
        {
            activeWager.ResolveLost();
            _logger.LogInformation(
                "Wager LOST (streak broken) for user {UserId}: {Days}-day wager",
                userId, activeWager.WagerDays);
            await _context.SaveChangesAsync(cancellationToken);
        }
        else if (activeWager.IsExpired())
        {
            activeWager.ResolveWon();
            _logger.LogInformation(
                "Wager WON for user {UserId}: {Days}-day wager, +{Xp} XP bonus",
                userId, activeWager.WagerDays, activeWager.BonusXp);
            await _context.SaveChangesAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Checks all active wagers and resolves those that have expired.
    /// A wager wins if the user's streak is still active at the end of the wager period.
    /// </summary>
    public async Task<int> ProcessWagerResolutionsAsync(CancellationToken cancellationToken = default)
    {
        var resolvedCount = 0;
        var today = DateTime.UtcNow.Date;

        // EndDate <= today selects wagers whose end falls on or before the start of the current
        // UTC day.
        var activeWagers = await _context.StreakWagers
            .Where(w => w.Status == StreakWagerStatus.Active
                        && w.EndDate <= today
                        && w.DeletedAt == null)
            .ToListAsync(cancellationToken);

        foreach (var wager in activeWagers)
        {
            // The streak is looked up per wager, so this issues one query for each due wager.
            var streak = await _context.PuzzleStreaks
                .FirstOrDefaultAsync(s => s.UserId == wager.UserId && s.DeletedAt == null, cancellationToken);

            // A win needs a streak row with a positive count that the entity also reports as
            // active; a missing row counts as a loss.
            if (streak != null && streak.CurrentStreak > 0 && streak.IsStreakActive())
            {
                wager.ResolveWon();
                _logger.LogInformation(
                    "Wager WON for user {UserId}: {Days}-day wager, +{Xp} XP bonus",
                    wager.UserId, wager.WagerDays, wager.BonusXp);
            }
            else
            {
                wager.ResolveLost();
                _logger.LogInformation(
                    "Wager LOST for user {UserId}: {Days}-day wager (streak broken)",
                    wager.UserId, wager.WagerDays);
            }

            resolvedCount++;
        }

        if (resolvedCount > 0)
        {
            // A single save after the loop persists every resolution made in this run, and nothing
            // is saved when no wager was due.
            await _context.SaveChangesAsync(cancellationToken);
            _logger.LogInformation("Resolved {Count} streak wagers", resolvedCount);
        }

        return resolvedCount;
    }
}
