/*
 * Immutable positional records for certification work: readiness before an exam, one graded
 * attempt, a knowledge-check score, and one leaderboard row.
 */
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// The completion and attempt figures come alongside IsReady, so a caller can show why an attempt
/// is not allowed yet.
/// </summary>
public record ExamReadinessResult(
    bool IsReady,
    decimal ModuleCompletionPercent,
    decimal RequiredCompletionPercent,
    int AttemptsUsed,
    int MaxAttempts,
    DateTime? NextAttemptAvailableAt
);

public record ExamResult(
    Guid ExamId,
    decimal Score,
    decimal PassingScore,
    bool Passed,
    int CorrectAnswers,
    int TotalQuestions,
    int AttemptNumber,
    string? Feedback
);

/// <summary>
/// QuestionResults maps each question id to a bool outcome.
/// </summary>
public record KnowledgeCheckResult(
    decimal Score,
    int CorrectAnswers,
    int TotalQuestions,
    bool Passed,
    Dictionary<Guid, bool> QuestionResults
);

public record CertificationLeaderboardEntry(
    int Rank,
    Guid UserId,
    string UserName,
    string? AvatarUrl,
    string CertificationCode,
    string CertificationName,
    CertificationTier Tier,
    decimal OverallScore,
    decimal TotalHours,
    DateTime CompletedAt
);
