namespace NorraTia.Application.Interfaces;

/// <summary>
/// Training-specific gamification service for awarding discrete XP for learning activities
/// and exam achievements. Centralizes all training XP logic for easy tuning.
/// </summary>
public interface ITrainingGamificationService
{
    /// <summary>
    /// Award XP for completing a training module (+50 XP, x2 first attempt).
    /// </summary>
    /// <param name="userId">User who completed the module</param>
    /// <param name="moduleId">Training module completed</param>
    /// <param name="isFirstAttempt">Whether this was the first attempt at the module</param>
    /// <param name="certificationMultiplier">XP multiplier based on certification tier</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task<TrainingXpResult> AwardModuleCompletionXpAsync(
        Guid userId,
        Guid moduleId,
        bool isFirstAttempt,
        decimal certificationMultiplier = 1.0m,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Award XP for passing a knowledge check (+10 per 10% above 50% threshold).
    /// </summary>
    /// <param name="userId">User who completed the knowledge check</param>
    /// <param name="moduleId">Training module the knowledge check belongs to</param>
    /// <param name="correctAnswers">Number of correct answers</param>
    /// <param name="totalQuestions">Total number of questions</param>
    /// <param name="certificationMultiplier">XP multiplier based on certification tier</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task<TrainingXpResult> AwardKnowledgeCheckXpAsync(
        Guid userId,
        Guid moduleId,
        int correctAnswers,
        int totalQuestions,
        decimal certificationMultiplier = 1.0m,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Award XP for passing a written exam (+200 per 100% of passing score).
    /// </summary>
    /// <param name="userId">User who completed the written exam</param>
    /// <param name="examId">Training exam attempt ID</param>
    /// <param name="score">Exam score percentage</param>
    /// <param name="passed">Whether the exam was passed</param>
    /// <param name="certificationMultiplier">XP multiplier based on certification tier</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task<TrainingXpResult> AwardWrittenExamXpAsync(
        Guid userId,
        Guid examId,
        decimal score,
        bool passed,
        decimal certificationMultiplier = 1.0m,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Award XP for passing a practical exam (+100 per 100% of passing score, +500 bonus for 100% score).
    /// </summary>
    /// <param name="userId">User who completed the practical exam</param>
    /// <param name="examId">Training exam attempt ID</param>
    /// <param name="score">Exam score percentage</param>
    /// <param name="passed">Whether the exam was passed</param>
    /// <param name="isPerfect">Whether the score was 100% (bonus XP)</param>
    /// <param name="certificationMultiplier">XP multiplier based on certification tier</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task<TrainingXpResult> AwardPracticalExamXpAsync(
        Guid userId,
        Guid examId,
        decimal score,
        bool passed,
        bool isPerfect,
        decimal certificationMultiplier = 1.0m,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Award XP for an oral exam (+2500 on pass).
    /// </summary>
    /// <param name="userId">User who completed the oral exam</param>
    /// <param name="examId">Training exam attempt ID</param>
    /// <param name="score">Evaluator-provided score percentage</param>
    /// <param name="passed">Whether the exam was passed</param>
    /// <param name="certificationMultiplier">XP multiplier based on certification tier</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task<TrainingXpResult> AwardOralExamXpAsync(
        Guid userId,
        Guid examId,
        decimal score,
        bool passed,
        decimal certificationMultiplier = 1.0m,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Award XP for a capstone project (+1500 on pass, +1000 bonus for 92%+ distinction).
    /// </summary>
    /// <param name="userId">User who completed the capstone</param>
    /// <param name="certificateId">Capstone certificate ID</param>
    /// <param name="score">Instructor-provided score percentage</param>
    /// <param name="passed">Whether the capstone was passed</param>
    /// <param name="isDistinction">Whether the score qualifies for distinction bonus (92%+)</param>
    /// <param name="certificationMultiplier">XP multiplier based on certification tier</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task<TrainingXpResult> AwardCapstoneXpAsync(
        Guid userId,
        Guid certificateId,
        decimal score,
        bool passed,
        bool isDistinction,
        decimal certificationMultiplier = 1.0m,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Award certification milestone bonus (+1000 XP on earning certification).
    /// </summary>
    /// <param name="userId">User who earned the certification</param>
    /// <param name="certificateId">Certificate ID</param>
    /// <param name="certificationCode">Certification code (e.g. "onboarding", "hostler", "conductor")</param>
    /// <param name="certificationMultiplier">XP multiplier based on certification tier</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task<TrainingXpResult> AwardCertificationCompletionXpAsync(
        Guid userId,
        Guid certificateId,
        string certificationCode,
        decimal certificationMultiplier = 1.0m,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Award tier advancement bonus (+1500 XP when advancing to a new tier).
    /// </summary>
    /// <param name="userId">User who advanced</param>
    /// <param name="certificateId">Certificate ID</param>
    /// <param name="oldTier">Previous tier code</param>
    /// <param name="newTier">New tier code</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task<TrainingXpResult> AwardTierAdvancementXpAsync(
        Guid userId,
        Guid certificateId,
        string oldTier,
        string newTier,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Track daily learning activity and award streak XP.
    /// </summary>
    /// <param name="userId">User whose streak to update</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task<StreakResult> TrackDailyLearningAsync(Guid userId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get current streak information for a user.
    /// </summary>
    /// <param name="userId">User ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task<StreakInfo> GetStreakInfoAsync(Guid userId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get user's total training XP and breakdown.
    /// </summary>
    /// <param name="userId">User ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task<TrainingXpSummary> GetTrainingXpSummaryAsync(Guid userId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Check and award training-specific achievements based on progress.
    /// </summary>
    /// <param name="userId">User who made progress</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task<List<AwardedAchievement>> CheckTrainingAchievementsAsync(Guid userId, CancellationToken cancellationToken = default);
}
