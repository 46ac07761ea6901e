/*
 * Computes a user's progress toward achievements and records unlocks. GetUserStatsAsync gathers
 * one stats snapshot from puzzle attempts, awarded points, founding membership, photos, wires and
 * rolling stock. CheckAchievementsAsync reads each achievement's JSON unlock criteria through
 * ParseCriteria, scores it against that snapshot with CalculateProgress, and creates or updates
 * the user's UserAchievement rows. Every change made in one check goes through the shared context
 * and is committed by a single SaveChangesAsync at the end.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Models.Achievements;

namespace NorraTia.Infrastructure.Services;

public class AchievementProgressService : IAchievementProgressService
{
    /// <summary>
    /// Every query and every tracked change goes through this context, so entities created or
    /// modified during one check are saved together.
    /// </summary>
    private readonly IApplicationDbContext _context;
    /// <summary>
    /// Built once and reused for every criteria deserialization; case-insensitive matching lets
    /// "count" or "Count" fill the same property.
    /// </summary>
    private static readonly JsonSerializerOptions CriteriaJsonOptions = new() { PropertyNameCaseInsensitive = true };

    public AchievementProgressService(IApplicationDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Loads all active achievements, keeps only their codes, and runs the full check on them. An
    /// achievement that is inactive is never scored here.
    /// </summary>
    public async Task<List<AchievementProgressResult>> CheckAllAchievementsAsync(Guid userId, CancellationToken cancellationToken = default)
    {
        // Get all active achievement codes
        var achievementCodes = (await _context.Achievements
            .Where(a => a.IsActive)
            .ToListAsync(cancellationToken))
            .Select(a => a.Code)
            .ToList();

        return await CheckAchievementsAsync(userId, achievementCodes, cancellationToken);
    }

    /// <summary>
    /// Returns one result per active achievement whose code is listed and whose criteria parse.
    /// Codes that match nothing, inactive achievements and unparseable criteria add no entry, and
    /// duplicate codes produce a single entry.
    /// </summary>
    public async Task<List<AchievementProgressResult>> CheckAchievementsAsync(Guid userId, List<string> achievementCodes, CancellationToken cancellationToken = default)
    {
        // Results follow the order in which the achievements query returns rows.
        var results = new List<AchievementProgressResult>();

        // Get user stats
        var userStats = await GetUserStatsAsync(userId, cancellationToken);

        // Get achievements by code
        var achievements = await _context.Achievements
            .Where(a => achievementCodes.Contains(a.Code) && a.IsActive)
            .ToListAsync(cancellationToken);

        // Get existing user achievements
        var userAchievements = await _context.UserAchievements
            .Where(ua => ua.UserId == userId && achievementCodes.Contains(ua.Achievement.Code))
            .Include(ua => ua.Achievement)
            .ToListAsync(cancellationToken);

        // The stats snapshot is computed once before this loop, so every achievement in this call
        // is scored against the same numbers.
        foreach (var achievement in achievements)
        {
            // Matches in memory against the user's rows loaded above, so the loop runs no extra
            // query per achievement.
            var userAchievement = userAchievements.FirstOrDefault(ua => ua.AchievementId == achievement.Id);

            // Create UserAchievement if it doesn't exist
            if (userAchievement == null)
            {
                // A missing row is created on the first check and added to the context, so it is
                // saved at the end even if its criteria fail to parse below.
                userAchievement = UserAchievement.Create(userId, achievement.Id, achievement.OrganizationId);
                await _context.UserAchievements.AddAsync(userAchievement, cancellationToken);
            }

            // Already unlocked achievements are reported as complete
            if (userAchievement.IsCompleted)
            {
                // A row that was already completed is reported with its stored PointsEarned and is
                // not scored again. Its unlock context is left out of this result.
                results.Add(new AchievementProgressResult
                {
                    AchievementId = achievement.Id,
                    AchievementCode = achievement.Code,
                    Progress = 100,
                    IsUnlocked = true,
                    WasJustUnlocked = false,
                    PointsEarned = userAchievement.PointsEarned
                });
                continue;
            }

            // Parse criteria
            var criteria = ParseCriteria(achievement.UnlockCriteria);
            // Criteria that are malformed or of an unknown type skip the achievement and add no
            // result.
            if (criteria == null)
            {
                continue;
            }

            // Calculate progress
            var progress = CalculateProgress(criteria, userStats);
            // The unlock test below reads IsCompleted after UpdateProgress, so an unlock is
            // detected only when UpdateProgress itself marks the row completed.
            var wasUnlockedBefore = userAchievement.IsCompleted;
            userAchievement.UpdateProgress(progress);

            // Check if just unlocked
            var isUnlocked = !wasUnlockedBefore && userAchievement.IsCompleted;
            if (isUnlocked)
            {
                // Create unlock context snapshot
                var unlockContext = JsonSerializer.Serialize(new
                {
                    stats = userStats,
                    timestamp = DateTime.UtcNow
                });

                // Award achievement
                userAchievement.Complete(achievement.PointsReward, unlockContext);
                // The achievement's own unlock record changes here and is saved by the same
                // SaveChangesAsync as the user's row.
                achievement.RecordUnlock();
            }

            // PointsEarned is the reward only on the call that unlocks the achievement and is 0
            // otherwise, so the caller can total the points gained in this check.
            results.Add(new AchievementProgressResult
            {
                AchievementId = achievement.Id,
                AchievementCode = achievement.Code,
                Progress = progress,
                IsUnlocked = userAchievement.IsCompleted,
                WasJustUnlocked = isUnlocked,
                PointsEarned = isUnlocked ? achievement.PointsReward : 0,
                UnlockContext = userAchievement.UnlockContext
            });
        }

        // The single save commits new rows, progress updates and unlocks together. If cancellation
        // stops the loop first, nothing from this check is saved.
        await _context.SaveChangesAsync(cancellationToken);

        return results;
    }

    /// <summary>
    /// Runs several separate queries and returns one snapshot. The certification, social share and
    /// article read figures are assigned 0 here, so criteria of those types score 0.
    /// </summary>
    public async Task<UserAchievementStats> GetUserStatsAsync(Guid userId, CancellationToken cancellationToken = default)
    {
        // Get puzzle attempts
        var puzzleAttempts = await _context.DailyPuzzleAttempts
            .Where(a => a.UserId == userId)
            .ToListAsync(cancellationToken);

        // Count, best rank and perfect run use only successful attempts; the streak and puzzle
        // points use all attempts.
        var successfulPuzzles = puzzleAttempts.Where(a => a.WasSuccessful).ToList();
        var puzzleCount = successfulPuzzles.Count;
        // Unranked attempts count as int.MaxValue, so they never win the minimum. If no attempt
        // has a rank, the result stays at int.MaxValue and is reported as 0 below.
        var bestRank = successfulPuzzles.Any() ? successfulPuzzles.Min(a => a.LeaderboardRank ?? int.MaxValue) : int.MaxValue;
        // If Puzzle is null, both limits become int.MaxValue, so that attempt passes on
        // IsBestAttempt alone.
        var hasPerfect = successfulPuzzles.Any(a =>
            a.IsBestAttempt &&
            a.MovesTaken <= (a.Puzzle?.OptimalMoves ?? int.MaxValue) &&
            a.CompletionTimeSeconds <= (a.Puzzle?.TargetTimeSeconds ?? int.MaxValue));

        // Calculate current streak
        var currentStreak = CalculateCurrentStreak(puzzleAttempts);

        // Get total points from achievements
        var totalPoints = await _context.UserAchievements
            .Where(ua => ua.UserId == userId && ua.IsCompleted)
            .SumAsync(ua => ua.PointsEarned, cancellationToken);

        // Adds the points of every attempt, successful or not, to the points from completed
        // achievements. For example, 250 achievement points plus attempts worth 10, 0 and 15 gives
        // 275.
        totalPoints += puzzleAttempts.Sum(a => a.PointsEarned);

        // Get certification stats
        var certificationCount = 0;
        var hasAllCertTypes = false;
        var maxCertLevel = 0;

        // Get founding member status
        var isFoundingMember = await _context.FoundingMembers
            .AnyAsync(fm => fm.UserId == userId && fm.IsActive && fm.DeletedAt == null, cancellationToken);

        // Get social share count
        var socialShareCount = 0;

        // Get photo stats
        var photoCount = await _context.Photos
            .CountAsync(p => p.CreatedBy == userId.ToString() && p.DeletedAt == null, cancellationToken);

        // Get telegraph post count
        var telegraphPostCount = await _context.Wires
            .CountAsync(w => w.UserId == userId && w.DeletedAt == null, cancellationToken);

        // Get night owl count (rolling stock created between 12am and 5am)
        var nightOwlCount = await _context.RollingStocks
            .CountAsync(i =>
                i.CreatedBy == userId.ToString() &&
                i.DeletedAt == null &&
                i.CreatedAt.Hour >= 0 && i.CreatedAt.Hour < 5, cancellationToken);

        // Get collection completeness
        var totalItems = await _context.RollingStocks.CountAsync(i => i.DeletedAt == null, cancellationToken);
        // When there are no rolling stock items, the photo query is skipped.
        var photosWithGear = totalItems > 0
            ? await _context.Photos
                .Where(p => p.EntityType == "RollingStock" && p.DeletedAt == null)
                .Select(p => p.EntityId)
                .Distinct()
                .CountAsync(cancellationToken)
            : 0;
        // Truncates toward zero. For example, 7 distinct photographed items out of 20 gives 7 /
        // 20.0 = 0.35, which becomes 35.
        var collectionCompleteness = totalItems > 0 ? (int)((photosWithGear / (double)totalItems) * 100) : 0;

        // Get article read count
        var articleReadCount = 0;

        // SessionCount and DailyPuzzleCount both take the successful puzzle count.
        return new UserAchievementStats
        {
            UserId = userId,
            SessionCount = puzzleCount, // Using puzzle count as session proxy
            CurrentStreak = currentStreak,
            TotalPoints = totalPoints,
            DailyPuzzleCount = puzzleCount,
            BestDailyPuzzleRank = bestRank == int.MaxValue ? 0 : bestRank,
            HasPerfectPuzzle = hasPerfect,
            CertificationCount = certificationCount,
            HasAllCertificationTypes = hasAllCertTypes,
            MaxCertificationLevel = maxCertLevel,
            IsFoundingMember = isFoundingMember,
            SocialShareCount = socialShareCount,
            NightOwlActionCount = nightOwlCount,
            PhotoCount = photoCount,
            TelegraphPostCount = telegraphPostCount,
            CollectionCompletenessPercent = collectionCompleteness,
            ArticleReadCount = articleReadCount
        };
    }

    /// <summary>
    /// Maps each criteria type to a whole percentage from 0 to 100. Count-like criteria divide the
    /// stat by the target as a decimal, multiply by 100, truncate and cap. For example, 3 of 5
    /// gives 60, 2 of 3 gives 66, and 12 of 10 is capped at 100. Rank, perfect, all-types and
    /// founding member criteria score only 0 or 100, and an unknown type scores 0.
    /// </summary>
    public int CalculateProgress(AchievementCriteria criteria, UserAchievementStats stats)
    {
        // Rank criteria need a best rank of at least 1, so the 0 that means "no ranked attempt"
        // never satisfies them. For example, best rank 3 against a target rank of 5 gives 100.
        return criteria switch
        {
            SessionCountCriteria c => Math.Min(100, (int)((stats.SessionCount / (decimal)c.Count) * 100)),
            CurrentStreakCriteria c => Math.Min(100, (int)((stats.CurrentStreak / (decimal)c.Days) * 100)),
            TotalPointsCriteria c => Math.Min(100, (int)((stats.TotalPoints / (decimal)c.Points) * 100)),
            DailyPuzzleCountCriteria c => Math.Min(100, (int)((stats.DailyPuzzleCount / (decimal)c.Count) * 100)),
            DailyPuzzleRankCriteria c => stats.BestDailyPuzzleRank > 0 && stats.BestDailyPuzzleRank <= c.Rank ? 100 : 0,
            DailyPuzzlePerfectCriteria => stats.HasPerfectPuzzle ? 100 : 0,
            CertificationCountCriteria c => Math.Min(100, (int)((stats.CertificationCount / (decimal)c.Count) * 100)),
            CertificationAllTypesCriteria => stats.HasAllCertificationTypes ? 100 : 0,
            CertificationLevelCriteria c => Math.Min(100, (int)((stats.MaxCertificationLevel / (decimal)c.Level) * 100)),
            FoundingMemberCriteria => stats.IsFoundingMember ? 100 : 0,
            SocialShareCriteria c => Math.Min(100, (int)((stats.SocialShareCount / (decimal)c.Count) * 100)),
            NightOwlCriteria c => Math.Min(100, (int)((stats.NightOwlActionCount / (decimal)c.Count) * 100)),
            PhotoCountCriteria c => Math.Min(100, (int)((stats.PhotoCount / (decimal)c.Count) * 100)),
            TelegraphPostCountCriteria c => Math.Min(100, (int)((stats.TelegraphPostCount / (decimal)c.Count) * 100)),
            CollectionCompletenessCriteria c => Math.Min(100, (int)((stats.CollectionCompletenessPercent / (decimal)c.Percent) * 100)),
            ArticleReadCountCriteria c => Math.Min(100, (int)((stats.ArticleReadCount / (decimal)c.Count) * 100)),
            _ => 0
        };
    }

    /// <summary>
    /// Met only when progress reaches the 100 cap, so 99 from truncation does not count.
    /// </summary>
    public bool IsCriteriaMet(AchievementCriteria criteria, UserAchievementStats stats)
    {
        return CalculateProgress(criteria, stats) >= 100;
    }

    /// <summary>
    /// Reads the "type" discriminator first, then deserializes the whole JSON into the matching
    /// criteria type, matching member names whatever their case. Single quotes, as the seeded
    /// criteria use, are read as double quotes. It returns null when "type" is missing, when the
    /// type is unknown, or when the JSON is invalid, so the caller skips that achievement.
    /// </summary>
    private AchievementCriteria? ParseCriteria(string unlockCriteriaJson)
    {
        // Any exception makes the method return null, including a null input or a "type" value
        // that is not a JSON string.
        try
        {
            unlockCriteriaJson = unlockCriteriaJson.Replace('\'', '"');
            var json = JsonDocument.Parse(unlockCriteriaJson);
            var root = json.RootElement;

            if (!root.TryGetProperty("type", out var typeElement))
                return null;

            var type = typeElement.GetString();

            // Type names are compared exactly, so a different case or spelling falls through to
            // null.
            return type switch
            {
                "session_count" => JsonSerializer.Deserialize<SessionCountCriteria>(unlockCriteriaJson, CriteriaJsonOptions),
                "current_streak" => JsonSerializer.Deserialize<CurrentStreakCriteria>(unlockCriteriaJson, CriteriaJsonOptions),
                "total_points" => JsonSerializer.Deserialize<TotalPointsCriteria>(unlockCriteriaJson, CriteriaJsonOptions),
                "daily_puzzle_count" => JsonSerializer.Deserialize<DailyPuzzleCountCriteria>(unlockCriteriaJson, CriteriaJsonOptions),
                "daily_puzzle_rank" => JsonSerializer.Deserialize<DailyPuzzleRankCriteria>(unlockCriteriaJson, CriteriaJsonOptions),
                "daily_puzzle_perfect" => JsonSerializer.Deserialize<DailyPuzzlePerfectCriteria>(unlockCriteriaJson, CriteriaJsonOptions),
                "certification_count" => JsonSerializer.Deserialize<CertificationCountCriteria>(unlockCriteriaJson, CriteriaJsonOptions),
                "certification_all_types" => JsonSerializer.Deserialize<CertificationAllTypesCriteria>(unlockCriteriaJson, CriteriaJsonOptions),
                "certification_level" => JsonSerializer.Deserialize<CertificationLevelCriteria>(unlockCriteriaJson, CriteriaJsonOptions),
                "founding_member" => JsonSerializer.Deserialize<FoundingMemberCriteria>(unlockCriteriaJson, CriteriaJsonOptions),
                "social_share" => JsonSerializer.Deserialize<SocialShareCriteria>(unlockCriteriaJson, CriteriaJsonOptions),
                "night_owl" => JsonSerializer.Deserialize<NightOwlCriteria>(unlockCriteriaJson, CriteriaJsonOptions),
                "photo_count" => JsonSerializer.Deserialize<PhotoCountCriteria>(unlockCriteriaJson, CriteriaJsonOptions),
                "telegraph_post_count" => JsonSerializer.Deserialize<TelegraphPostCountCriteria>(unlockCriteriaJson, CriteriaJsonOptions),
                "collection_completeness" => JsonSerializer.Deserialize<CollectionCompletenessCriteria>(unlockCriteriaJson, CriteriaJsonOptions),
                "article_read_count" => JsonSerializer.Deserialize<ArticleReadCountCriteria>(unlockCriteriaJson, CriteriaJsonOptions),
                _ => null
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Counts consecutive calendar days with at least one successful attempt, ending today or
    /// yesterday by UTC date. Several successes on one day count as one.
    /// </summary>
    private int CalculateCurrentStreak(List<DailyPuzzleAttempt> attempts)
    {
        if (!attempts.Any()) return 0;

        // Days come from StartedAt, so an attempt that ends after midnight counts toward the day
        // it began.
        var completedDates = attempts
            .Where(a => a.WasSuccessful)
            .Select(a => a.StartedAt.Date)
            .Distinct()
            .OrderByDescending(d => d)
            .ToList();

        if (!completedDates.Any()) return 0;

        var today = DateTime.UtcNow.Date;
        // After descending order, the first entry is the latest day. If it is older than
        // yesterday, the streak is 0.
        var mostRecent = completedDates.First();

        // If the most recent completion is not today or yesterday, streak is broken
        if (mostRecent != today && mostRecent != today.AddDays(-1))
            return 0;

        // The most recent day counts as 1 because the check above accepted it.
        var streak = 1;
        var currentDate = mostRecent;

        // Walks back one day at a time. With days D, D-1, D-2 and D-4, the count stops at D-4 and
        // the result is 3.
        for (int i = 1; i < completedDates.Count; i++)
        {
            var expectedDate = currentDate.AddDays(-1);
            if (completedDates[i] == expectedDate)
            {
                streak++;
                currentDate = expectedDate;
            }
            else
            {
                // The first gap ends the streak; older days are never counted.
                break;
            }
        }

        return streak;
    }
}
