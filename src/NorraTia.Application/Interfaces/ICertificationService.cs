/*
 * Declares the asynchronous contract for the certification lifecycle. It covers browsing
 * definitions, enrolling a user, working through modules (video progress, knowledge checks,
 * completion), taking written and practical exams, issuing credentials, and tracking tiers,
 * multipliers, questions, leaderboards and stats. Ids pass from one step to the next: a definition
 * id enrols a user into a Certificate, the certificate id starts module progress and exams, and
 * the progress or exam id drives the later updates. Every member returns a Task and takes an
 * optional CancellationToken.
 */
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Core certification service for RailCommand Certified Specialist (RCCS) operations.
/// </summary>
public interface ICertificationService
{
    // ── Definitions ──
    Task<List<CertificationDefinition>> GetAllDefinitionsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Narrows the definition list to a single CertificationCategory. GetAllDefinitionsAsync
    /// returns the definition list without that filter.
    /// </summary>
    Task<List<CertificationDefinition>> GetDefinitionsByCategoryAsync(CertificationCategory category, CancellationToken cancellationToken = default);
    /// <summary>
    /// Looks a definition up by its string code. The nullable result means callers must handle a
    /// code that matches no definition.
    /// </summary>
    Task<CertificationDefinition?> GetDefinitionByCodeAsync(string code, CancellationToken cancellationToken = default);
    /// <summary>
    /// Same lookup as the code overload, keyed by Guid. A null result means no definition has that
    /// id.
    /// </summary>
    Task<CertificationDefinition?> GetDefinitionByIdAsync(Guid definitionId, CancellationToken cancellationToken = default);

    // ── Enrollment & Eligibility ──
    Task<CertificationEligibilityResult> CheckEligibilityAsync(Guid userId, Guid certificationDefinitionId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the same user and definition pair as CheckEligibilityAsync. The returned Certificate's
    /// id is the key that module, exam, credential and tier members take.
    /// </summary>
    Task<Certificate> EnrollAsync(Guid userId, Guid certificationDefinitionId, CancellationToken cancellationToken = default);

    // ── Certificates ──
    Task<List<Certificate>> GetUserCertificatesAsync(Guid userId, CertificateStatus? status = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Nullable, so callers must handle an unknown certificate id.
    /// </summary>
    Task<Certificate?> GetCertificateByIdAsync(Guid certificateId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Verification is keyed by the public verification code rather than the certificate Guid. The
    /// outcome is returned inside a result object instead of as a null.
    /// </summary>
    Task<CertificateVerificationResult> VerifyCertificateAsync(string verificationCode, CancellationToken cancellationToken = default);

    // ── Modules ──
    Task<List<CertificationModule>> GetModulesAsync(Guid certificationDefinitionId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Nullable, so callers must handle an unknown module id.
    /// </summary>
    Task<CertificationModule?> GetModuleByIdAsync(Guid moduleId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The signature takes only a module id, with no certificate or user id, and the result is
    /// nullable.
    /// </summary>
    Task<ModuleProgress?> GetOrCreateModuleProgressAsync(Guid moduleId, CancellationToken cancellationToken = default);

    // Stub-resolution overload: the
    // definition's modules, ordered. Sibling of GetModulesAsync that
    // takes the definition GUID directly, used by the
    // CertificationSeedingService stub-resolution pass to walk a
    // definition's modules in canonical order.
    Task<List<CertificationModule>> GetModulesForDefinitionAsync(Guid certificationDefinitionId, CancellationToken cancellationToken = default);

    // Per-certificate module
    // progress aggregate. PersonnelManagementService.UpdateCertificateAsync
    // calls this when a definition change could leave the cert stranded
    // without module progress rows.
    Task<List<ModuleProgress>> GetModuleProgressAsync(Guid certificateId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Keyed by both certificate and module. The returned ModuleProgress id is what the video,
    /// bookmark, note, knowledge-check and completion members below take.
    /// </summary>
    Task<ModuleProgress> StartModuleAsync(Guid certificateId, Guid moduleId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes a playback position in whole seconds, a decimal completion percent and an integer
    /// seconds value. It returns the updated progress row.
    /// </summary>
    Task<ModuleProgress> UpdateVideoProgressAsync(Guid progressId, int positionSeconds, decimal completionPercent, int additionalTimeSeconds, CancellationToken cancellationToken = default);
    /// <summary>
    /// Bookmarks travel as an opaque JSON string, and no value is returned.
    /// </summary>
    Task UpdateModuleBookmarksAsync(Guid progressId, string bookmarksJson, CancellationToken cancellationToken = default);
    /// <summary>
    /// Notes travel as a JSON string, the same way as bookmarks.
    /// </summary>
    Task UpdateModuleNotesAsync(Guid progressId, string notesJson, CancellationToken cancellationToken = default);
    /// <summary>
    /// Answers map each question Guid to an answer string. The questions for a module come from
    /// GetKnowledgeCheckQuestionsAsync.
    /// </summary>
    Task<KnowledgeCheckResult> SubmitKnowledgeCheckAsync(Guid progressId, Dictionary<Guid, string> answers, CancellationToken cancellationToken = default);
    /// <summary>
    /// Keyed by the progress id, not by the module id.
    /// </summary>
    Task<ModuleProgress> CompleteModuleAsync(Guid progressId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns a decimal percentage for the whole certificate rather than for a single module.
    /// </summary>
    Task<decimal> CalculateCompletionPercentageAsync(Guid certificateId, CancellationToken cancellationToken = default);

    // ── Exams ──
    Task<ExamReadinessResult> CheckExamReadinessAsync(Guid certificateId, CertificationExamType examType, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the exam whose id SubmitWrittenExamAsync or AbandonExamAsync later takes.
    /// </summary>
    Task<CertificationExam> StartWrittenExamAsync(Guid certificateId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the exam whose id RecordPracticalExamResultsAsync or AbandonExamAsync later takes.
    /// </summary>
    Task<CertificationExam> StartPracticalExamAsync(Guid certificateId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Uses the same question-id-to-answer dictionary shape as the knowledge check.
    /// </summary>
    Task<ExamResult> SubmitWrittenExamAsync(Guid examId, Dictionary<Guid, string> answers, CancellationToken cancellationToken = default);
    /// <summary>
    /// Practical outcomes arrive as a list of scenario results rather than as answers.
    /// </summary>
    Task<ExamResult> RecordPracticalExamResultsAsync(Guid examId, List<ScenarioResult> scenarioResults, CancellationToken cancellationToken = default);
    Task<List<CertificationExam>> GetExamHistoryAsync(Guid certificateId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns no result object.
    /// </summary>
    Task AbandonExamAsync(Guid examId, CancellationToken cancellationToken = default);

    // ── Completion & Credentials ──
    Task<Certificate> CompleteCertificationAsync(Guid certificateId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the certificate number and its verification code as a named tuple.
    /// </summary>
    Task<(string CertificateNumber, string VerificationCode)> GenerateCertificateCredentialsAsync(Guid certificateId, CancellationToken cancellationToken = default);

    // ── Tier & Multiplier Tracking ──
    Task<TierProgressResult> TrackSessionAsync(Guid certificateId, decimal hoursPlayed, bool successful, CancellationToken cancellationToken = default);
    /// <summary>
    /// Reads tier status for one certificate.
    /// </summary>
    Task<TierStatusResult> GetTierStatusAsync(Guid certificateId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Per user rather than per certificate. The role code is optional and defaults to null.
    /// </summary>
    Task<decimal> GetUserMultiplierAsync(Guid userId, string? roleCode = null, CancellationToken cancellationToken = default);

    // ── Question Bank ──
    Task<List<CertificationQuestionBank>> GetExamQuestionsAsync(Guid certificationDefinitionId, CertificationExamType examType, int count, CancellationToken cancellationToken = default);
    /// <summary>
    /// Unlike GetExamQuestionsAsync, this takes no count and no exam type, only the module.
    /// </summary>
    Task<List<CertificationQuestionBank>> GetKnowledgeCheckQuestionsAsync(Guid moduleId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Records one answer's correctness and its time as decimal seconds against a question.
    /// </summary>
    Task RecordQuestionUsageAsync(Guid questionId, bool answeredCorrectly, decimal timeSeconds, CancellationToken cancellationToken = default);

    // ── Leaderboards & Stats ──
    Task<List<CertificationLeaderboardEntry>> GetLeaderboardAsync(
        Guid? certificationDefinitionId = null,
        CertificationTier? minimumTier = null,
        int limit = 100,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Aggregates statistics per user rather than per certificate.
    /// </summary>
    Task<UserCertificationStats> GetUserStatsAsync(Guid userId, CancellationToken cancellationToken = default);
}
