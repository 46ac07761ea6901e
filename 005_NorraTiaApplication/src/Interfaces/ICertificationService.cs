using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Interface for certification lookup, learner progress, exams, certificates, physical cards and
/// leaderboards.
/// </summary>
public interface ICertificationService
{
    // Certification retrieval
    Task<IEnumerable<Certification>> GetCertificationsByTypeAsync(CertificationType type, bool includeInactive = false);
    /// <summary>
    /// Returns null when no certification has the given code.
    /// </summary>
    Task<Certification?> GetCertificationByCodeAsync(string code);
    Task<IEnumerable<Certification>> GetRecommendedCertificationsAsync(Guid userId);

    // Progress tracking
    Task<IEnumerable<CertificationProgress>> GetUserProgressAsync(Guid userId);
    Task<CertificationProgress?> GetCertificationProgressAsync(Guid userId, Guid certificationId);
    Task StartCertificationAsync(Guid userId, Guid certificationId);
    /// <summary>
    /// completionPercent and timeSpent are decimals, so partial values are accepted.
    /// </summary>
    Task UpdateModuleProgressAsync(Guid userId, Guid moduleId, decimal completionPercent, decimal timeSpent);

    // Completion tracking
    Task MarkModuleCompleteAsync(Guid userId, Guid moduleId);
    /// <summary>
    /// Answers map each question id to the chosen answer id; QuestionResults reports correctness
    /// keyed by the same question ids.
    /// </summary>
    Task<KnowledgeCheckResult> SubmitKnowledgeCheckAsync(Guid userId, Guid moduleId, Dictionary<Guid, Guid> answers);
    Task<ExamReadinessResult> CheckExamReadinessAsync(Guid userId, Guid certificationId);

    // Exams
    Task<ExamResult> SubmitExamAsync(Guid userId, Guid examId, Dictionary<Guid, Guid> answers);
    Task<Exam?> GetCertificationExamAsync(Guid certificationId);

    // Project verification
    Task SubmitProjectVerificationAsync(Guid userId, Guid certificationId, string projectDetails, string projectUrl);

    // Certificate retrieval
    Task<CertificationCertificate?> GetUserCertificateAsync(Guid userId, Guid certificationId);
    Task<IEnumerable<CertificationCertificate>> GetUserCertificatesAsync(Guid userId);

    // Physical cards
    Task<PhysicalCard?> OrderPhysicalCardAsync(Guid userId, Guid certificationId, string shippingAddress);
    Task<IEnumerable<PhysicalCard>> GetUserCardsAsync(Guid userId);
    Task UpdateCardShippingAsync(Guid cardId, string trackingNumber, string carrier);

    // Leaderboard
    Task<IEnumerable<CertificationLeaderboardEntry>> GetLeaderboardAsync(LeaderboardType type, int count = 50);
    /// <summary>
    /// Returns null when the user has no rank on the chosen leaderboard.
    /// </summary>
    Task<int?> GetUserLeaderboardRankAsync(Guid userId, LeaderboardType type);
}

/// <summary>
/// NextAttemptAvailableAt is null when no waiting period applies; AttemptsUsed is counted against
/// MaxAttempts.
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
