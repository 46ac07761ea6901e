/*
 * These are the data shapes passed to and from adaptive learning: a learner's profile, one
 * recorded answer, the outcome of recording it, candidate questions and per-concept strength.
 * Apart from Accuracy, every property is a plain stored value. Difficulty is a string on the
 * profile and the request but the QuestionDifficulty enum on the result and the candidate, so
 * callers must convert between the two.
 */
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

public class LearnerProfileDto
{
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public Guid? CertificationDefinitionId { get; set; }
    public decimal OverallSkillLevel { get; set; }
    public decimal RecentAccuracy { get; set; }
    public decimal AverageResponseTimeSeconds { get; set; }
    public int ConsecutiveCorrect { get; set; }
    public int ConsecutiveWrong { get; set; }
    public decimal FrustrationScore { get; set; }
    public int QuestionsThisSession { get; set; }
    public int CorrectThisSession { get; set; }
    public int TotalQuestionsAnswered { get; set; }
    public int TotalCorrectAnswers { get; set; }
    /// <summary>
    /// The string properties default to empty rather than null, so an unfilled profile reads as ""
    /// instead of failing.
    /// </summary>
    public string PreferredPace { get; set; } = string.Empty;
    public string PreferredStyle { get; set; } = string.Empty;
    public string CurrentDifficultyLevel { get; set; } = string.Empty;
    public string RecommendedAdjustment { get; set; } = string.Empty;
    public string FlowState { get; set; } = string.Empty;
}

public class RecordAnswerRequest
{
    public Guid? CertificationDefinitionId { get; set; }
    public Guid QuestionId { get; set; }
    public bool IsCorrect { get; set; }
    public decimal ResponseTimeSeconds { get; set; }
    public string? Category { get; set; }
    public string? ConceptCode { get; set; }
    /// <summary>
    /// This is free text here, unlike the typed Difficulty on AdaptiveQuestionCandidate.
    /// </summary>
    public string? QuestionDifficulty { get; set; }
}

public class AdaptiveAnswerResult
{
    public bool Success { get; set; }
    public QuestionDifficulty RecommendedDifficulty { get; set; }
    public DifficultyAdjustment Adjustment { get; set; }
    public decimal SkillLevel { get; set; }
    public decimal RecentAccuracy { get; set; }
    public decimal FrustrationScore { get; set; }
    public string FlowState { get; set; } = string.Empty;
    public string? EncouragementMessage { get; set; }
    public bool ShouldShowEncouragement { get; set; }
    public bool ShouldShowChallenge { get; set; }
    /// <summary>
    /// Null means no multiplier applies, which is different from a multiplier of 1.
    /// </summary>
    public decimal? BonusXpMultiplier { get; set; }
}

public class AdaptiveQuestionCandidate
{
    public Guid QuestionId { get; set; }
    public QuestionDifficulty Difficulty { get; set; }
    public string? Category { get; set; }
    public int TimesUsed { get; set; }
    public int TimesCorrect { get; set; }
}

public class AdaptiveKnowledgeStrengthDto
{
    public Guid Id { get; set; }
    public string ConceptCode { get; set; } = string.Empty;
    public string ConceptName { get; set; } = string.Empty;
    public decimal StrengthScore { get; set; }
    public int TotalAttempts { get; set; }
    public int CorrectAttempts { get; set; }

    /// <summary>
    /// The cast to decimal happens before the division, so 7 correct out of 10 gives 0.7 rather
    /// than integer 0. With zero attempts the result is 0, which avoids dividing by zero.
    /// </summary>
    public decimal Accuracy => TotalAttempts > 0 ? (decimal)CorrectAttempts / TotalAttempts : 0;

    public DateTime? NextReviewDue { get; set; }

    /// <summary>
    /// This is set independently and is not computed from NextReviewDue here.
    /// </summary>
    public bool IsDueForReview { get; set; }
}
