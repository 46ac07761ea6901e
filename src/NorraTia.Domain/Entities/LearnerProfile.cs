/*
 * Tracks one learner's answer history and adapts question difficulty to it. RecordAnswer updates
 * the lifetime and session counters, the correct/wrong streaks and a 0–100 frustration score, then
 * derives recent accuracy, a smoothed response time, a 0–100 skill level and the next difficulty,
 * in that order. GetRecommendedAdjustment turns those values into a decrease, increase or keep
 * decision, and UpdateDifficultyLevel moves the difficulty by at most one step per call.
 * StartSession resets only the per-session counters, and RecordFrustration can lower the
 * difficulty without an answer being recorded.
 */
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

public class LearnerProfile : BaseEntity
{
    public Guid UserId { get; private set; }
    public Guid? CertificationDefinitionId { get; private set; }

    public decimal OverallSkillLevel { get; private set; }
    public decimal RecentAccuracy { get; private set; }
    public decimal AverageResponseTimeSeconds { get; private set; }

    public LearningPace PreferredPace { get; private set; }
    public LearningStyle PreferredStyle { get; private set; }

    public int ConsecutiveCorrect { get; private set; }
    public int ConsecutiveWrong { get; private set; }
    public decimal FrustrationScore { get; private set; }

    public int QuestionsThisSession { get; private set; }
    public int CorrectThisSession { get; private set; }
    public DateTime? SessionStartedAt { get; private set; }

    public int TotalQuestionsAnswered { get; private set; }
    public int TotalCorrectAnswers { get; private set; }
    
    /// <summary>
    /// Gets or sets the current difficulty level for next question generation.
    /// </summary>
    public QuestionDifficulty CurrentDifficultyLevel { get; private set; }

    private LearnerProfile() { }

    /// <summary>
    /// A new learner starts at skill 50, Medium difficulty, zero frustration and no answers.
    /// </summary>
    public static LearnerProfile Create(Guid userId, Guid? certificationDefinitionId = null)
    {
        return new LearnerProfile
        {
            UserId = userId,
            CertificationDefinitionId = certificationDefinitionId,
            OverallSkillLevel = 50.00m,
            RecentAccuracy = 0.00m,
            AverageResponseTimeSeconds = 0.00m,
            PreferredPace = LearningPace.Moderate,
            PreferredStyle = LearningStyle.Mixed,
            ConsecutiveCorrect = 0,
            ConsecutiveWrong = 0,
            FrustrationScore = 0.00m,
            QuestionsThisSession = 0,
            CorrectThisSession = 0,
            TotalQuestionsAnswered = 0,
            TotalCorrectAnswers = 0,
            CurrentDifficultyLevel = QuestionDifficulty.Medium,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Counters and streaks change first because the derived values below read them. A correct
    /// answer resets the wrong streak and lowers frustration by 5, never below 0; a wrong one
    /// resets the correct streak and raises it by 10, never above 100.
    /// </summary>
    public void RecordAnswer(bool correct, decimal responseTimeSeconds)
    {
        TotalQuestionsAnswered++;
        QuestionsThisSession++;

        if (correct)
        {
            TotalCorrectAnswers++;
            CorrectThisSession++;
            ConsecutiveCorrect++;
            ConsecutiveWrong = 0;
            FrustrationScore = Math.Max(0m, FrustrationScore - 5m);
        }
        else
        {
            ConsecutiveWrong++;
            ConsecutiveCorrect = 0;
            FrustrationScore = Math.Min(100m, FrustrationScore + 10m);
        }

        // Order matters: the difficulty decision reads the accuracy and response time just
        // computed, and the skill change reads the updated streaks.
        UpdateRecentAccuracy();
        UpdateAverageResponseTime(responseTimeSeconds);
        UpdateSkillLevel(correct);
        UpdateDifficultyLevel();

        UpdatedAt = DateTime.UtcNow;
    }

    public DifficultyAdjustment GetRecommendedAdjustment()
    {
        // Decrease is checked first, so it wins whenever any one of its conditions holds, even
        // while the increase conditions also hold.
        if (RecentAccuracy < 0.60m || ConsecutiveWrong >= 3 || FrustrationScore > 60m)
        {
            return DifficultyAdjustment.Decrease;
        }

        // All three must hold, e.g. accuracy 0.95, average 6 s and 3 correct in a row gives
        // Increase.
        if (RecentAccuracy > 0.90m && AverageResponseTimeSeconds < 8m && ConsecutiveCorrect >= 3)
        {
            return DifficultyAdjustment.Increase;
        }

        return DifficultyAdjustment.Maintain;
    }

    /// <summary>
    /// Streaks, frustration, difficulty and lifetime totals carry over; only the session counters
    /// and start time reset.
    /// </summary>
    public void StartSession()
    {
        QuestionsThisSession = 0;
        CorrectThisSession = 0;
        SessionStartedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetPreferredPace(LearningPace pace)
    {
        PreferredPace = pace;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetPreferredStyle(LearningStyle style)
    {
        PreferredStyle = style;
        UpdatedAt = DateTime.UtcNow;
    }

    public void RecordFrustration(decimal amount = 15m)
    {
        // Capped at 100 and followed by a difficulty update, so enough frustration alone (above
        // 60) steps the difficulty down.
        FrustrationScore = Math.Min(100m, FrustrationScore + amount);
        UpdateDifficultyLevel();
        UpdatedAt = DateTime.UtcNow;
    }

    private void UpdateRecentAccuracy()
    {
        if (TotalQuestionsAnswered == 0)
        {
            RecentAccuracy = 0m;
            return;
        }

        // With 50 answers overall and 5 this session, 20 > 5 selects the lifetime ratio; with 25
        // this session, 20 ≤ 25 selects the session ratio.
        var windowSize = Math.Min(TotalQuestionsAnswered, 20);

        if (windowSize > QuestionsThisSession)
        {
            RecentAccuracy = (decimal)TotalCorrectAnswers / TotalQuestionsAnswered;
        }
        else
        {
            RecentAccuracy = QuestionsThisSession > 0
                ? (decimal)CorrectThisSession / QuestionsThisSession
                : 0m;
        }
    }

    private void UpdateAverageResponseTime(decimal responseTimeSeconds)
    {
        if (TotalQuestionsAnswered <= 1)
        {
            // The first answer (the count is already 1) becomes the average outright.
            AverageResponseTimeSeconds = responseTimeSeconds;
        }
        else
        {
            // Exponential smoothing: an average of 10 s and a new 5 s answer give 10 × 0.8 + 5 ×
            // 0.2 = 9 s.
            var weight = 0.2m;
            AverageResponseTimeSeconds =
                (AverageResponseTimeSeconds * (1 - weight)) +
                (responseTimeSeconds * weight);
        }
    }

    private void UpdateSkillLevel(bool correct)
    {
        // The streak overrides below replace this base value: five or more correct in a row gives
        // +3, three or more wrong gives −5, and the result is clamped to 0–100, e.g. 99 + 3
        // becomes 100.
        var adjustment = correct ? 2.0m : -3.0m;

        if (ConsecutiveCorrect >= 5)
        {
            adjustment = 3.0m;
        }

        if (ConsecutiveWrong >= 3)
        {
            adjustment = -5.0m;
        }

        OverallSkillLevel = Math.Clamp(OverallSkillLevel + adjustment, 0m, 100m);
    }

    private void UpdateDifficultyLevel()
    {
        var adjustment = GetRecommendedAdjustment();
        
        // Moves one step in the enum's integer value and stays put at the ends, never below 0 or
        // above 3.
        CurrentDifficultyLevel = adjustment switch
        {
            DifficultyAdjustment.Decrease when (int)CurrentDifficultyLevel > 0 => 
                (QuestionDifficulty)((int)CurrentDifficultyLevel - 1),
            DifficultyAdjustment.Increase when (int)CurrentDifficultyLevel < 3 => 
                (QuestionDifficulty)((int)CurrentDifficultyLevel + 1),
            _ => CurrentDifficultyLevel
        };
    }
}
