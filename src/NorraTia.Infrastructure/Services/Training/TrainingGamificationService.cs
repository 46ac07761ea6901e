/*
 * Turns training events into experience points and records each award as a TrainingXpLog row. Each
 * award method builds a base amount, adds bonuses, lets TrainingXpResult.Awarded combine them with
 * the certification multiplier, and writes the result through LogTrainingXpAsync, which saves at
 * once. A daily learning streak is kept in LearningStreaks and earns its own per-day and milestone
 * awards. GetTrainingXpSummaryAsync adds up the logs, and that summary drives both achievement
 * grants and the level and tier lookup in GetLevelInfo. Random mystery bonuses come from one
 * static Random shared by every instance.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Infrastructure.Services.Training;

/// <summary>
/// Training Gamification Service - Connects learning activities to XP/achievements
/// </summary>
public class TrainingGamificationService : ITrainingGamificationService
{
    /// <summary>
    /// Every read and write in the class goes through this context, so rows added here are written
    /// by whichever SaveChangesAsync runs next, including the one inside LogTrainingXpAsync.
    /// </summary>
    private readonly IApplicationDbContext _context;
    private readonly ILogger<TrainingGamificationService> _logger;

    public TrainingGamificationService(
        IApplicationDbContext context,
        ILogger<TrainingGamificationService> logger)
    {
        _context = context;
        _logger = logger;
    }

    // ===== XP REWARD CONSTANTS =====
    private static readonly Guid SystemOrgId = Guid.Parse("00000000-0000-0000-0000-000000000001");

    /// <summary>
    /// Module award is 75 base plus 25 for a first attempt and 25 for a perfect score, so a perfect
    /// first attempt passes 75 base and 50 bonus to Awarded before any mystery bonus.
    /// </summary>
    private const int MODULE_BASE_XP = 75;
    private const int MODULE_PERFECT_SCORE_BONUS = 25;
    private const int MODULE_FIRST_ATTEMPT_BONUS = 25;

    /// <summary>
    /// Knowledge checks pay per correct answer, and both bonuses also scale with the correct count:
    /// 8 of 8 on a first, fast try gives base 120, first-try 40 and speed 80.
    /// </summary>
    private const int KNOWLEDGE_CHECK_XP_PER_CORRECT = 15;
    private const int KNOWLEDGE_CHECK_FIRST_TRY_BONUS = 5;
    private const int KNOWLEDGE_CHECK_SPEED_BONUS = 10;

    /// <summary>
    /// Exam bases and bonuses are plain additions; the score thresholds that unlock them sit in the
    /// award methods.
    /// </summary>
    private const int WRITTEN_EXAM_BASE_XP = 750;
    private const int WRITTEN_EXAM_FIRST_ATTEMPT_BONUS = 250;
    private const int WRITTEN_EXAM_HIGH_SCORE_BONUS = 100;

    private const int PRACTICAL_EXAM_BASE_XP = 750;
    private const int PRACTICAL_EXAM_FIRST_ATTEMPT_BONUS = 250;
    private const int PRACTICAL_EXAM_PERFECT_BONUS = 150;

    private const int ORAL_EXAM_BASE_XP = 1000;
    private const int ORAL_EXAM_HIGH_SCORE_BONUS = 250;

    private const int CAPSTONE_BASE_XP = 1500;
    private const int CAPSTONE_DISTINCTION_BONUS = 500;

    /// <summary>
    /// Certification and tier awards; tier advancement ignores the certification multiplier and
    /// always passes 1.0.
    /// </summary>
    private const int CERTIFICATION_COMPLETION_XP = 2500;
    private const int CERTIFICATION_DISTINCTION_BONUS = 500;
    private const int TIER_ADVANCEMENT_XP = 500;

    // Learning Streak Bonuses
    private const int STREAK_DAILY_BASE = 25;
    /// <summary>
    /// Daily streak pay is capped by the 30-day limit in TrackDailyLearningAsync, so this per-day
    /// bonus adds at most 150.
    /// </summary>
    private const int STREAK_PER_DAY_BONUS = 5;
    /// <summary>
    /// Milestones pay only on the exact day counts matched in GetStreakMilestoneBonus, not on every
    /// day past them.
    /// </summary>
    private const int STREAK_7_DAY_MILESTONE = 100;
    private const int STREAK_14_DAY_MILESTONE = 200;
    private const int STREAK_30_DAY_MILESTONE = 500;
    private const int STREAK_60_DAY_MILESTONE = 1000;
    private const int STREAK_100_DAY_MILESTONE = 2500;
    private const int STREAK_365_DAY_MILESTONE = 10000;

    // Mystery Bonus - Variable Ratio Reinforcement (THE HOOK!)
    // 10% chance on qualifying achievements for 2x-5x bonus
    private static readonly Random _random = new();
    /// <summary>
    /// Compared against NextDouble in TryAwardMysteryBonus; a draw at or below 0.10 grants the
    /// bonus.
    /// </summary>
    private const double MYSTERY_BONUS_CHANCE = 0.10; // 10% chance
    /// <summary>
    /// The max is passed as max + 1 because Random.Next excludes its upper bound, so multipliers 2
    /// through 5 are all possible.
    /// </summary>
    private const int MYSTERY_BONUS_MIN_MULTIPLIER = 2;
    private const int MYSTERY_BONUS_MAX_MULTIPLIER = 5;

    // Level thresholds by tier, each tier spanning 5 levels ending at baseLevel
    // Format: (minXp, maxXp, baseLevel, title)
    private static readonly (int minXp, int maxXp, int baseLevel, string title)[] LevelThresholds = new[]
    {
        // Tier 1 - 0 to 500 XP
        (0, 500, 5, "Novice"),
        
        // Tier 2 - 501 to 1,500 XP
        (501, 1500, 10, "Apprentice"),
        
        // Tier 3 - 1,501 to 3,500 XP
        (1501, 3500, 15, "Journeyman"),
        
        // Tier 4 - 3,501 to 7,000 XP
        (3501, 7000, 20, "Professional"),
        
        // Tier 5 - 7,001 to 12,000 XP
        (7001, 12000, 25, "Expert"),
        
        // Tier 6 - 12,001 to 20,000 XP
        (12001, 20000, 30, "Master"),
        
        // Tier 7 - 20,001 to 35,000 XP
        (20001, 35000, 35, "Veteran"),
        
        // Tier 8 - 35,001 to 50,000 XP
        (35001, 50000, 40, "Legend"),
        
        // Tier 9 - 50,001+ XP
        (50001, int.MaxValue, 99, "Hall of Fame")
    };

    // ===== XP AWARD METHODS =====

    public async Task<TrainingXpResult> AwardModuleCompletionXpAsync(
        Guid userId,
        Guid moduleId,
        bool isFirstAttempt,
        decimal certificationMultiplier = 1.0m,
        CancellationToken cancellationToken = default)
    {
        // Same award with no perfect-score bonus.
        return await AwardModuleCompletionXpAsync(userId, moduleId, isFirstAttempt, false, certificationMultiplier, cancellationToken);
    }

    public async Task<TrainingXpResult> AwardModuleCompletionXpAsync(
        Guid userId,
        Guid moduleId,
        bool isFirstAttempt,
        bool isPerfectScore,
        decimal certificationMultiplier = 1.0m,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Bonuses build up here and stay apart from the base so that Awarded receives them as
            // a separate argument.
            int bonusXp = 0;
            var bonusDescriptions = new List<string> { "Module completed" };

            // The description list grows in step with each bonus, so the logged text names exactly
            // the bonuses that were added.
            if (isFirstAttempt)
            {
                bonusXp += MODULE_FIRST_ATTEMPT_BONUS;
                bonusDescriptions.Add("first attempt bonus");
            }

            if (isPerfectScore)
            {
                bonusXp += MODULE_PERFECT_SCORE_BONUS;
                bonusDescriptions.Add("perfect score bonus");
            }

            // Check for mystery bonus (THE HOOK!)
            int mysteryBonus = TryAwardMysteryBonus(MODULE_BASE_XP);
            // The mystery bonus is worked out from the 75 base alone, never from the first-attempt
            // or perfect-score bonuses.
            if (mysteryBonus > 0)
            {
                bonusXp += mysteryBonus;
                // Bonus divided by base plus one recovers the multiplier: a draw of 3 adds 150,
                // and 150 / 75 + 1 shows x3.
                bonusDescriptions.Add($"🎲 MYSTERY BONUS x{(mysteryBonus / MODULE_BASE_XP) + 1}!");
            }

            var description = string.Join(" + ", bonusDescriptions);
            // The log below stores result.TotalXp, so whatever Awarded does with the multiplier is
            // what gets recorded.
            var result = TrainingXpResult.Awarded(MODULE_BASE_XP, bonusXp, certificationMultiplier, description);

            // Saves immediately; if this throws, the catch returns a failed result even though the
            // XP was computed.
            await LogTrainingXpAsync(userId, moduleId, "ModuleCompletion", result.TotalXp, description, cancellationToken);

            _logger.LogInformation("Awarded {TotalXp} XP to user {UserId} for module completion (mystery={HasMystery})", result.TotalXp, userId, mysteryBonus > 0);
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error awarding module completion XP to user {UserId}", userId);
            return TrainingXpResult.Failed("Failed to award XP");
        }
    }

    public async Task<TrainingXpResult> AwardKnowledgeCheckXpAsync(
        Guid userId,
        Guid moduleId,
        int correctAnswers,
        int totalQuestions,
        decimal certificationMultiplier = 1.0m,
        CancellationToken cancellationToken = default)
    {
        // Same award with neither the first-try nor the speed bonus.
        return await AwardKnowledgeCheckXpAsync(userId, moduleId, correctAnswers, totalQuestions, false, false, certificationMultiplier, cancellationToken);
    }

    public async Task<TrainingXpResult> AwardKnowledgeCheckXpAsync(
        Guid userId,
        Guid moduleId,
        int correctAnswers,
        int totalQuestions,
        bool isFirstTry,
        bool isFastResponse,
        decimal certificationMultiplier = 1.0m,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // XP = (correct answers × 15) + bonuses
            int baseXp = correctAnswers * KNOWLEDGE_CHECK_XP_PER_CORRECT;
            int bonusXp = 0;
            var bonusDescriptions = new List<string> { $"Knowledge check: {correctAnswers}/{totalQuestions} correct" };

            // The first-try bonus needs full marks and pays 5 per correct answer, so 10 of 10 adds
            // 50; 9 of 10 adds nothing.
            if (isFirstTry && correctAnswers == totalQuestions)
            {
                bonusXp += KNOWLEDGE_CHECK_FIRST_TRY_BONUS * correctAnswers;
                bonusDescriptions.Add("first try bonus");
            }

            // Speed bonus: +10 XP per correct answer
            if (isFastResponse)
            {
                // The speed bonus does not need full marks: 6 correct with a fast response adds
                // 60.
                bonusXp += KNOWLEDGE_CHECK_SPEED_BONUS * correctAnswers;
                bonusDescriptions.Add("⚡ speed bonus");
            }
            
            // Mystery bonus for perfect scores (variable ratio reinforcement - THE HOOK!)
            if (correctAnswers == totalQuestions)
            {
                // The mystery roll uses the per-answer base, so a 0-of-0 check passes the
                // full-marks test but can only ever add 0.
                int mysteryBonus = TryAwardMysteryBonus(baseXp);
                if (mysteryBonus > 0)
                {
                    bonusXp += mysteryBonus;
                    bonusDescriptions.Add("🎲 MYSTERY BONUS!");
                }
            }

            var description = string.Join(" + ", bonusDescriptions);
            var result = TrainingXpResult.Awarded(baseXp, bonusXp, certificationMultiplier, description);

            await LogTrainingXpAsync(userId, moduleId, "KnowledgeCheck", result.TotalXp, description, cancellationToken);

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error awarding knowledge check XP to user {UserId}", userId);
            return TrainingXpResult.Failed("Failed to award XP");
        }
    }

    public async Task<TrainingXpResult> AwardWrittenExamXpAsync(
        Guid userId,
        Guid examId,
        decimal score,
        bool passed,
        decimal certificationMultiplier = 1.0m,
        CancellationToken cancellationToken = default)
    {
        return await AwardWrittenExamXpAsync(userId, examId, score, passed, false, certificationMultiplier, cancellationToken);
    }

    public async Task<TrainingXpResult> AwardWrittenExamXpAsync(
        Guid userId,
        Guid examId,
        decimal score,
        bool passed,
        bool isFirstAttempt,
        decimal certificationMultiplier = 1.0m,
        CancellationToken cancellationToken = default)
    {
        // A failed exam returns zero XP before the try block, so nothing is logged and nothing is
        // saved.
        if (!passed)
        {
            return TrainingXpResult.Awarded(0, 0, 1.0m, "Exam not passed - no XP awarded");
        }

        try
        {
            int bonusXp = 0;
            // F0 rounds the score to a whole percent for the description only; the thresholds
            // below compare the exact decimal.
            var bonusDescriptions = new List<string> { $"Written exam passed ({score:F0}%)" };

            if (isFirstAttempt)
            {
                bonusXp += WRITTEN_EXAM_FIRST_ATTEMPT_BONUS;
                bonusDescriptions.Add("🌟 first attempt pass!");
            }

            // Scores run 90 and up for the high-score bonus and 95 and up for the mystery roll, so
            // 96 qualifies for both while 92 gets only the first.
            if (score >= 90)
            {
                bonusXp += WRITTEN_EXAM_HIGH_SCORE_BONUS;
                bonusDescriptions.Add("high score bonus");
            }

            // Mystery bonus for exceptional performance
            if (score >= 95)
            {
                int mysteryBonus = TryAwardMysteryBonus(WRITTEN_EXAM_BASE_XP);
                if (mysteryBonus > 0)
                {
                    bonusXp += mysteryBonus;
                    bonusDescriptions.Add("🎲 MYSTERY BONUS!");
                }
            }

            var description = string.Join(" + ", bonusDescriptions);
            var result = TrainingXpResult.Awarded(WRITTEN_EXAM_BASE_XP, bonusXp, certificationMultiplier, description);

            await LogTrainingXpAsync(userId, examId, "WrittenExam", result.TotalXp, description, cancellationToken);

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error awarding written exam XP to user {UserId}", userId);
            return TrainingXpResult.Failed("Failed to award XP");
        }
    }

    public async Task<TrainingXpResult> AwardPracticalExamXpAsync(
        Guid userId,
        Guid examId,
        decimal score,
        bool passed,
        bool isPerfect,
        decimal certificationMultiplier = 1.0m,
        CancellationToken cancellationToken = default)
    {
        return await AwardPracticalExamXpAsync(userId, examId, score, passed, isPerfect, false, certificationMultiplier, cancellationToken);
    }

    public async Task<TrainingXpResult> AwardPracticalExamXpAsync(
        Guid userId,
        Guid examId,
        decimal score,
        bool passed,
        bool isPerfect,
        bool isFirstAttempt,
        decimal certificationMultiplier = 1.0m,
        CancellationToken cancellationToken = default)
    {
        if (!passed)
        {
            // As with written exams, a fail returns early with no log.
            return TrainingXpResult.Awarded(0, 0, 1.0m, "Exam not passed - no XP awarded");
        }

        try
        {
            int bonusXp = 0;
            var bonusDescriptions = new List<string> { $"Practical exam passed ({score:F0}%)" };

            if (isFirstAttempt)
            {
                bonusXp += PRACTICAL_EXAM_FIRST_ATTEMPT_BONUS;
                bonusDescriptions.Add("🌟 first attempt pass!");
            }

            // Only the caller's isPerfect flag unlocks the perfect bonus and the mystery roll; the
            // score value is used only in the description.
            if (isPerfect)
            {
                bonusXp += PRACTICAL_EXAM_PERFECT_BONUS;
                bonusDescriptions.Add("🏆 perfect score!");

                // Mystery bonus for perfect scores - THE HOOK!
                int mysteryBonus = TryAwardMysteryBonus(WRITTEN_EXAM_BASE_XP);
                if (mysteryBonus > 0)
                {
                    bonusXp += mysteryBonus;
                    bonusDescriptions.Add("🎲 MYSTERY BONUS!");
                }
            }

            var description = string.Join(" + ", bonusDescriptions);
            var result = TrainingXpResult.Awarded(WRITTEN_EXAM_BASE_XP, bonusXp, certificationMultiplier, description);

            await LogTrainingXpAsync(userId, examId, "PracticalExam", result.TotalXp, description, cancellationToken);

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error awarding practical exam XP to user {UserId}", userId);
            return TrainingXpResult.Failed("Failed to award XP");
        }
    }

    public async Task<TrainingXpResult> AwardOralExamXpAsync(
        Guid userId,
        Guid examId,
        decimal score,
        bool passed,
        decimal certificationMultiplier = 1.0m,
        CancellationToken cancellationToken = default)
    {
        if (!passed)
        {
            // A fail returns early with no log.
            return TrainingXpResult.Awarded(0, 0, 1.0m, "Oral exam not passed - no XP awarded");
        }

        try
        {
            int bonusXp = 0;
            var bonusDescriptions = new List<string> { $"Oral exam passed ({score:F0}%)" };

            // Oral exams are the hardest - higher reward with high score bonus
            if (score >= 90)
            {
                // Score 90 or above adds 250 to the 1000 base.
                bonusXp += ORAL_EXAM_HIGH_SCORE_BONUS;
                bonusDescriptions.Add("🌟 high score bonus!");
            }
            
            // Mystery bonus for oral exam - hardest assessment
            int mysteryBonus = TryAwardMysteryBonus(ORAL_EXAM_BASE_XP);
            // Unlike the other exams, every passed oral exam gets a mystery roll whatever the
            // score.
            if (mysteryBonus > 0)
            {
                bonusXp += mysteryBonus;
                bonusDescriptions.Add("🎲 MYSTERY BONUS!");
            }

            var description = string.Join(" + ", bonusDescriptions);
            var result = TrainingXpResult.Awarded(ORAL_EXAM_BASE_XP, bonusXp, certificationMultiplier, description);

            await LogTrainingXpAsync(userId, examId, "OralExam", result.TotalXp, description, cancellationToken);

            _logger.LogInformation("Awarded {TotalXp} XP to user {UserId} for oral exam (score={Score}%)", result.TotalXp, userId, score);
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error awarding oral exam XP to user {UserId}", userId);
            return TrainingXpResult.Failed("Failed to award XP");
        }
    }

    public async Task<TrainingXpResult> AwardCapstoneXpAsync(
        Guid userId,
        Guid certificateId,
        decimal score,
        bool passed,
        bool isDistinction,
        decimal certificationMultiplier = 1.0m,
        CancellationToken cancellationToken = default)
    {
        if (!passed)
        {
            // A fail returns early with no log.
            return TrainingXpResult.Awarded(0, 0, 1.0m, "Capstone not passed - no XP awarded");
        }

        try
        {
            int bonusXp = 0;
            var bonusDescriptions = new List<string> { $"Capstone project completed ({score:F0}%)" };

            // Distinction is decided by the caller; the score is only shown in the description.
            if (isDistinction)
            {
                bonusXp += CAPSTONE_DISTINCTION_BONUS;
                bonusDescriptions.Add("⭐ distinction grade!");
            }
            
            // Mystery bonus for capstone - significant accomplishment
            int mysteryBonus = TryAwardMysteryBonus(CAPSTONE_BASE_XP);
            // Every passed capstone gets a mystery roll on the 1500 base.
            if (mysteryBonus > 0)
            {
                bonusXp += mysteryBonus;
                bonusDescriptions.Add("🎲 MYSTERY BONUS!");
            }

            var description = string.Join(" + ", bonusDescriptions);
            var result = TrainingXpResult.Awarded(CAPSTONE_BASE_XP, bonusXp, certificationMultiplier, description);

            await LogTrainingXpAsync(userId, certificateId, "Capstone", result.TotalXp, description, cancellationToken);

            _logger.LogInformation("Awarded {TotalXp} XP to user {UserId} for capstone (distinction={Distinction})", result.TotalXp, userId, isDistinction);
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error awarding capstone XP to user {UserId}", userId);
            return TrainingXpResult.Failed("Failed to award XP");
        }
    }

    public async Task<TrainingXpResult> AwardCertificationCompletionXpAsync(
        Guid userId,
        Guid certificateId,
        string certificationCode,
        decimal certificationMultiplier = 1.0m,
        CancellationToken cancellationToken = default)
    {
        // Same award without the distinction bonus.
        return await AwardCertificationCompletionXpAsync(userId, certificateId, certificationCode, false, certificationMultiplier, cancellationToken);
    }

    public async Task<TrainingXpResult> AwardCertificationCompletionXpAsync(
        Guid userId,
        Guid certificateId,
        string certificationCode,
        bool withDistinction,
        decimal certificationMultiplier = 1.0m,
        CancellationToken cancellationToken = default)
    {
        try
        {
            int bonusXp = 0;
            var bonusDescriptions = new List<string> { $"🎓 Certification completed: {certificationCode}" };

            if (withDistinction)
            {
                bonusXp += CERTIFICATION_DISTINCTION_BONUS;
                bonusDescriptions.Add("⭐ with distinction!");
            }
            
            // Mystery bonus for FULL CERTIFICATION - the ultimate reward
            int mysteryBonus = TryAwardMysteryBonus(CERTIFICATION_COMPLETION_XP);
            // Every certification gets a mystery roll on the 2500 base, so a x5 draw adds 10000
            // bonus.
            if (mysteryBonus > 0)
            {
                bonusXp += mysteryBonus;
                bonusDescriptions.Add("🎲 MYSTERY BONUS!");
            }

            var description = string.Join(" + ", bonusDescriptions);
            var result = TrainingXpResult.Awarded(CERTIFICATION_COMPLETION_XP, bonusXp, certificationMultiplier, description);

            await LogTrainingXpAsync(userId, certificateId, "CertificationCompletion", result.TotalXp, description, cancellationToken);

            _logger.LogInformation("🎓 User {UserId} earned {CertCode} certification! +{Xp} XP (distinction={Distinction})",
                userId, certificationCode, result.TotalXp, withDistinction);
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error awarding certification completion XP to user {UserId}", userId);
            return TrainingXpResult.Failed("Failed to award XP");
        }
    }

    public async Task<TrainingXpResult> AwardTierAdvancementXpAsync(
        Guid userId,
        Guid certificateId,
        string oldTier,
        string newTier,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var description = $"Tier advancement: {oldTier} → {newTier}";
            // No bonuses, no mystery roll and a fixed 1.0 multiplier; only the old and new tier
            // names vary, and only in the text.
            var result = TrainingXpResult.Awarded(TIER_ADVANCEMENT_XP, 0, 1.0m, description);

            await LogTrainingXpAsync(userId, certificateId, "TierAdvancement", result.TotalXp, description, cancellationToken);

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error awarding tier advancement XP to user {UserId}", userId);
            return TrainingXpResult.Failed("Failed to award XP");
        }
    }

    // ===== STREAK TRACKING =====

    public async Task<StreakResult> TrackDailyLearningAsync(Guid userId, CancellationToken cancellationToken = default)
    {
        try
        {
            // Days are compared as UTC calendar dates, so the day boundary falls at midnight UTC
            // for every user.
            var today = DateTime.UtcNow.Date;
            var streak = await _context.LearningStreaks.FirstOrDefaultAsync(s => s.UserId == userId, cancellationToken);

            // A missing row is created and tracked here; it is written by the next save, which is
            // the streak-bonus log below.
            if (streak == null)
            {
                streak = LearningStreak.Create(userId);
                _context.LearningStreaks.Add(streak);
            }

            // The date is captured before ExtendStreak or ResetStreak can change it, so callers
            // see the previous activity date.
            var result = new StreakResult { LastActivityDate = streak.LastActivityDate };

            // Already logged today
            if (streak.LastActivityDate?.Date == today)
            {
                // A second call on the same day returns the current counts with no bonus, no log
                // and no save; a new row cannot get here because its date is null.
                result.CurrentStreak = streak.CurrentStreak;
                result.LongestStreak = streak.LongestStreak;

                return result;
            }

            // Only yesterday's date continues the streak; any older date counts as a break.
            var yesterday = today.AddDays(-1);

            // Streak continues
            if (streak.LastActivityDate?.Date == yesterday)
            {
                // Activity yesterday extends the streak.
                streak.ExtendStreak();
                result.StreakExtended = true;
            }
            // Streak broken (and was previously active)
            else if (streak.LastActivityDate != null)
            {
                // A gap of two or more days resets the streak; the daily bonus below is still paid
                // on the reset day.
                streak.ResetStreak();
                result.StreakBroken = true;
            }
            // First activity ever
            else
            {
                // A row with no previous date is treated as an extension, so the first day ever
                // counts as a streak day.
                streak.ExtendStreak();
                result.StreakExtended = true;
            }

            // Read after the extend or reset so the result and the bonus both reflect the updated
            // streak.
            result.CurrentStreak = streak.CurrentStreak;
            result.LongestStreak = streak.LongestStreak;

            // Award streak bonus
            int streakBonus = STREAK_DAILY_BASE + (Math.Min(streak.CurrentStreak, 30) * STREAK_PER_DAY_BONUS);
            // Bonus is 25 plus 5 per streak day up to 30 days: day 3 pays 40, and day 30 and day
            // 45 both pay 175.
            result.BonusXpAwarded = streakBonus;

            // Streak awards have no source record, so the reference id is Guid.Empty.
            await LogTrainingXpAsync(userId, Guid.Empty, "StreakBonus", streakBonus, $"🔥 Day {streak.CurrentStreak} streak! (+{streakBonus} XP)", cancellationToken);

            // Milestone bonuses
            int milestoneBonus = GetStreakMilestoneBonus(streak.CurrentStreak);
            // A milestone pays on top of the daily bonus, so day 7 pays 60 + 100 = 160 in two
            // separate log rows.
            if (milestoneBonus > 0)
            {
                // Set only on day 7; the other milestones show up only in BonusXpAwarded.
                result.SevenDayMilestone = streak.CurrentStreak == 7;
                result.BonusXpAwarded += milestoneBonus;

                var milestoneEmoji = streak.CurrentStreak switch
                {
                    7 => "🔥",
                    14 => "🔥🔥",
                    30 => "🌟",
                    60 => "🏆",
                    100 => "💎",
                    365 => "👑",
                    _ => "🎯"
                };
                await LogTrainingXpAsync(userId, Guid.Empty, "StreakMilestone", milestoneBonus,
                    $"{milestoneEmoji} {streak.CurrentStreak}-DAY STREAK MILESTONE! (+{milestoneBonus} XP)", cancellationToken);

                _logger.LogInformation("🔥 User {UserId} hit {Days}-day streak milestone! +{Bonus} XP",
                    userId, streak.CurrentStreak, milestoneBonus);
            }

            // Writes whatever streak changes the earlier log saves have not already written.
            await _context.SaveChangesAsync(cancellationToken);

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error tracking daily learning for user {UserId}", userId);
            // Any error gives an all-default result, so callers cannot tell a failure from a zero
            // streak.
            return new StreakResult { CurrentStreak = 0 };
        }
    }

    /// <summary>
    /// Exact matches only: day 8 or day 31 returns 0.
    /// </summary>
    private static int GetStreakMilestoneBonus(int currentStreak) => currentStreak switch
    {
        7 => STREAK_7_DAY_MILESTONE,
        14 => STREAK_14_DAY_MILESTONE,
        30 => STREAK_30_DAY_MILESTONE,
        60 => STREAK_60_DAY_MILESTONE,
        100 => STREAK_100_DAY_MILESTONE,
        365 => STREAK_365_DAY_MILESTONE,
        _ => 0
    };

    /// <summary>
    /// Mystery bonus system (Variable Ratio Reinforcement - THE HOOK!)
    /// 10% chance to multiply XP by 2x-5x on any qualifying achievement
    /// </summary>
    /// <param name="baseXp">The base XP amount to potentially multiply</param>
    /// <returns>Mystery bonus amount (0 if no bonus, otherwise the extra XP to add)</returns>
    private static int TryAwardMysteryBonus(int baseXp)
    {
        // NextDouble returns values in [0, 1), so values above 0.10 about nine times in ten mean
        // no bonus.
        if (_random.NextDouble() > MYSTERY_BONUS_CHANCE)
            return 0;

        // Returns only the extra part: base 1000 with multiplier 4 returns 3000, so base plus
        // bonus is four times the base.
        int multiplier = _random.Next(MYSTERY_BONUS_MIN_MULTIPLIER, MYSTERY_BONUS_MAX_MULTIPLIER + 1);
        // Return the extra XP (total is base*2/3/4/5, so extra is base*(multiplier-1))
        return baseXp * (multiplier - 1);
    }

    /// <summary>
    /// Reads the streak without changing it and reports how close the user is to losing it or
    /// reaching the next multiple of seven.
    /// </summary>
    public async Task<StreakInfo> GetStreakInfoAsync(Guid userId, CancellationToken cancellationToken = default)
    {
        try
        {
            var streak = await _context.LearningStreaks.FirstOrDefaultAsync(s => s.UserId == userId, cancellationToken);

            if (streak == null)
            {
                // A user with no streak row is a week away from the first multiple of seven.
                return new StreakInfo { DaysUntilNextMilestone = 7 };
            }

            var today = DateTime.UtcNow.Date;
            bool isActiveToday = streak.LastActivityDate?.Date == today;
            // 1 if the user was active today or yesterday, else 0, which means the streak has
            // already lapsed and the next TrackDailyLearningAsync will reset it.
            int daysUntilStreakBreaks = isActiveToday ||
                                        streak.LastActivityDate?.Date == today.AddDays(-1) ? 1 : 0;

            // Gives the next multiple of seven above the current count: 10 gives 14 (4 days away),
            // and 7 gives 14 (7 days away), since a reached multiple is not counted again.
            int nextMilestone = ((streak.CurrentStreak / 7) + 1) * 7;

            return new StreakInfo
            {
                CurrentStreak = streak.CurrentStreak,
                LongestStreak = streak.LongestStreak,
                LastActivityDate = streak.LastActivityDate,
                IsActiveToday = isActiveToday,
                DaysUntilStreakBreaks = daysUntilStreakBreaks,
                DaysUntilNextMilestone = nextMilestone - streak.CurrentStreak
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting streak info for user {UserId}", userId);
            return new StreakInfo { DaysUntilNextMilestone = 7 };
        }
    }

    // ===== TRAINING XP SUMMARY =====

    public async Task<TrainingXpSummary> GetTrainingXpSummaryAsync(Guid userId, CancellationToken cancellationToken = default)
    {
        // All of the user's logs are loaded, and every total below is computed in memory from this
        // one list.
        var xpLogs = await _context.TrainingXpLogs
            .Where(l => l.UserId == userId)
            .ToListAsync(cancellationToken);

        var streak = await _context.LearningStreaks
            .FirstOrDefaultAsync(s => s.UserId == userId, cancellationToken);

        // Certifications are counted from active, undeleted certificates rather than from
        // CertificationCompletion logs.
        var certificationsEarned = await _context.Certificates
            .CountAsync(c => c.UserId == userId && c.DeletedAt == null && c.Status == CertificateStatus.Active, cancellationToken);

        // TotalTrainingXp adds every activity type, including StreakMilestone, KnowledgeCheck,
        // Capstone and TierAdvancement, which get no category field of their own. ExamXp matches
        // by substring, so WrittenExam, PracticalExam and OralExam all count. Failed exams write
        // no log, so ExamsPassed counts logged exams with positive XP. This method has no catch,
        // so database errors reach the caller.
        return new TrainingXpSummary
        {
            TotalTrainingXp = xpLogs.Sum(l => l.XpAwarded),
            ModuleXp = xpLogs.Where(l => l.ActivityType == "ModuleCompletion").Sum(l => l.XpAwarded),
            ExamXp = xpLogs.Where(l => l.ActivityType.Contains("Exam")).Sum(l => l.XpAwarded),
            CertificationXp = xpLogs.Where(l => l.ActivityType == "CertificationCompletion").Sum(l => l.XpAwarded),
            StreakBonusXp = xpLogs.Where(l => l.ActivityType == "StreakBonus").Sum(l => l.XpAwarded),
            AchievementXp = xpLogs.Where(l => l.ActivityType == "Achievement").Sum(l => l.XpAwarded),
            ModulesCompleted = xpLogs.Count(l => l.ActivityType == "ModuleCompletion"),
            ExamsPassed = xpLogs.Count(l => l.ActivityType.Contains("Exam") && l.XpAwarded > 0),
            CertificationsEarned = certificationsEarned,
            CurrentStreak = streak?.CurrentStreak ?? 0
        };
    }

    public async Task<List<AwardedAchievement>> CheckTrainingAchievementsAsync(
        Guid userId,
        CancellationToken cancellationToken = default)
    {
        // Created outside the try so that a failure partway still returns the achievements built
        // up to that point.
        var awardedAchievements = new List<AwardedAchievement>();

        try
        {
            // The summary is taken once before the loop, so Achievement XP logged in this call
            // cannot unlock an XP threshold until the next call.
            var summary = await GetTrainingXpSummaryAsync(userId, cancellationToken);

            // Get existing achievements
            var existingAchievementIds = await _context.UserAchievements
                .Where(ua => ua.UserId == userId && ua.IsCompleted)
                .Select(ua => ua.AchievementId)
                .ToListAsync(cancellationToken);

            // Get training achievements user doesn't have
            var trainingAchievements = await _context.Achievements
                .Where(a => a.Category == "Training" && a.OrganizationId == SystemOrgId && !existingAchievementIds.Contains(a.Id))
                .ToListAsync(cancellationToken);

            // The query already drops ids the user has completed, so each achievement is granted
            // at most once per completed record.
            foreach (var achievement in trainingAchievements)
            {
                // Codes without a rule return false and are never granted.
                bool shouldAward = ShouldAwardAchievement(achievement.Code, summary);

                if (shouldAward)
                {
                    // Records are created under the fixed system organization that the query
                    // filtered on.
                    var userAchievement = UserAchievement.Create(userId, achievement.Id, SystemOrgId);
                    userAchievement.Complete(achievement.PointsReward, $"Training: {achievement.Code}");
                    _context.UserAchievements.Add(userAchievement);
                    // The catalog entity is tracked, so this change is saved along with the new
                    // UserAchievement.
                    achievement.RecordUnlock();

                    awardedAchievements.Add(new AwardedAchievement
                    {
                        AchievementId = achievement.Id,
                        Code = achievement.Code,
                        Name = achievement.Name,
                        Description = achievement.Description,
                        Rarity = GetRarityName(achievement.RarityTier),
                        XpAwarded = achievement.PointsReward,
                        IconUrl = achievement.BadgeIcon,
                        AwardedAt = DateTime.UtcNow
                    });

                    // Log the XP
                    if (achievement.PointsReward > 0)
                    {
                        // Saves at once, which also writes the UserAchievement and unlock changes
                        // added so far in this loop.
                        await LogTrainingXpAsync(userId, achievement.Id, "Achievement", achievement.PointsReward,
                            $"Achievement: {achievement.Name}", cancellationToken);
                    }
                }
            }

            // Catches any rows not yet saved, such as achievements with no XP reward.
            if (awardedAchievements.Count > 0)
            {
                await _context.SaveChangesAsync(cancellationToken);
            }
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed; callers receive the list as built so far.
            _logger.LogError(ex, "Error checking training achievements for user {UserId}", userId);
        }

        return awardedAchievements;
    }

    private static bool ShouldAwardAchievement(string code, TrainingXpSummary summary)
    {
        // Each code is a fixed threshold on one summary count. The alias codes repeat the
        // thresholds of their standard codes, so either seeded name unlocks at the same point.
        return code switch
        {
            "FIRST_MODULE" => summary.ModulesCompleted >= 1,
            "MODULE_10" => summary.ModulesCompleted >= 10,
            "MODULE_25" => summary.ModulesCompleted >= 25,
            "MODULE_50" => summary.ModulesCompleted >= 50,
            "MODULE_100" => summary.ModulesCompleted >= 100,
            "FIRST_CERT" => summary.CertificationsEarned >= 1,
            "CERT_3" => summary.CertificationsEarned >= 3,
            "CERT_5" => summary.CertificationsEarned >= 5,
            "CERT_10" => summary.CertificationsEarned >= 10,
            "LEARN_STREAK_7" => summary.CurrentStreak >= 7,
            "LEARN_STREAK_30" => summary.CurrentStreak >= 30,
            "LEARN_STREAK_100" => summary.CurrentStreak >= 100,
            "XP_1000" => summary.TotalTrainingXp >= 1000,
            "XP_5000" => summary.TotalTrainingXp >= 5000,
            "XP_10000" => summary.TotalTrainingXp >= 10000,
            "XP_50000" => summary.TotalTrainingXp >= 50000,
            // Alias codes for seeded achievements
            "TEN_MODULES" => summary.ModulesCompleted >= 10,
            "FIVE_CERTS" => summary.CertificationsEarned >= 5,
            "WEEK_STREAK" => summary.CurrentStreak >= 7,
            "MONTH_STREAK" => summary.CurrentStreak >= 30,
            "XP_COLLECTOR_1K" => summary.TotalTrainingXp >= 1000,
            "XP_COLLECTOR_10K" => summary.TotalTrainingXp >= 10000,
            _ => false
        };
    }

    /// <summary>
    /// Tiers outside 1 to 5 display as Common.
    /// </summary>
    private static string GetRarityName(int tier) => tier switch
    {
        1 => "Common",
        2 => "Uncommon",
        3 => "Rare",
        4 => "Epic",
        5 => "Legendary",
        _ => "Common"
    };

    // ===== LEVEL CALCULATION =====

    /// <summary>
    /// Get level information for a given XP amount
    /// </summary>
    public static (int level, string tierTitle, int xpToNextLevel, int currentLevelXp) GetLevelInfo(int totalXp)
    {
        // Rows are scanned in order and the first range containing totalXp wins. The rows cover 0
        // through int.MaxValue without gaps, so only a negative total falls through to the
        // fallback return.
        foreach (var (minXp, maxXp, baseLevel, title) in LevelThresholds)
        {
            if (totalXp >= minXp && totalXp <= maxXp)
            {
                // Calculate sub-level within tier
                int tierRange = maxXp - minXp;
                // Each tier is split into five equal sub-levels using integer division. For 1200
                // XP in the 501 to 1500 tier, the range is 999, each step is 199, and the offset
                // is 699.
                int xpIntoPos = totalXp - minXp;
                int levelsPerTier = 5; // Each tier spans 5 levels
                int xpPerSubLevel = tierRange / levelsPerTier;
                // The sub-level is capped at 4 so the top of a range stays in the tier's last
                // level. For the 699 offset this gives 699 / 199 = 3, and 500 XP gives min(5, 4) =
                // 4.
                int subLevel = xpPerSubLevel > 0 ? Math.Min(xpIntoPos / xpPerSubLevel, levelsPerTier - 1) : 0;

                // The tier's first level is baseLevel − 4: 1200 XP gives 10 − 5 + 1 + 3 = level 9.
                // The last row's base of 99 makes it start at level 95.
                int actualLevel = baseLevel - levelsPerTier + 1 + subLevel;
                int xpIntoCurrentSubLevel = xpPerSubLevel > 0 ? (xpIntoPos % xpPerSubLevel) : 0;
                // The remainder inside the sub-level gives progress: 699 % 199 = 102, so 97 XP
                // remain to the next level.
                int xpToNext = xpPerSubLevel - xpIntoCurrentSubLevel;

                return (actualLevel, title, xpToNext, xpIntoCurrentSubLevel);
            }
        }

        // Max level reached
        return (99, "Hall of Fame", 0, totalXp - 50001);
    }

    /// <summary>
    /// Get detailed level info for a user
    /// </summary>
    public async Task<(int level, string tierTitle, int totalXp, int xpToNextLevel)> GetUserLevelAsync(
        Guid userId,
        CancellationToken cancellationToken = default)
    {
        // Level comes only from training XP logs. This method has no catch, so summary errors
        // propagate.
        var summary = await GetTrainingXpSummaryAsync(userId, cancellationToken);
        var (level, title, xpToNext, _) = GetLevelInfo(summary.TotalTrainingXp);

        return (level, title, summary.TotalTrainingXp, xpToNext);
    }

    private async Task LogTrainingXpAsync(
        Guid userId,
        Guid referenceId,
        string activityType,
        int xpAwarded,
        string description,
        CancellationToken cancellationToken)
    {
        // AwardedAt is stamped here in UTC, so it is the time the log was written, not when the
        // activity happened.
        var log = new TrainingXpLog
        {
            UserId = userId,
            ReferenceId = referenceId,
            ActivityType = activityType,
            XpAwarded = xpAwarded,
            Description = description,
            AwardedAt = DateTime.UtcNow
        };

        _context.TrainingXpLogs.Add(log);
        // Each log is saved on its own, so a multi-award flow such as streak plus milestone can
        // stop after the first row if a later save fails.
        await _context.SaveChangesAsync(cancellationToken);
    }
}
