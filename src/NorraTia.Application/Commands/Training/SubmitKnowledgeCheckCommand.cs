using System.Text.Json;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Commands.Training;

/// <summary>
/// Command to submit answers for a module knowledge check
/// </summary>
public class SubmitKnowledgeCheckCommand : ICommand<SubmitKnowledgeCheckResult>
{
    /// <summary>
    /// Certificate ID for the training enrollment
    /// </summary>
    public Guid CertificateId { get; set; }

    /// <summary>
    /// Module ID being passed
    /// </summary>
    public Guid ModuleId { get; set; }

    /// <summary>
    /// JSON string containing question answers: {"questionId": "A" or optionIndex, ...}
    /// </summary>
    public string AnswersJson { get; set; } = string.Empty;
}

/// <summary>
/// Result of submitting knowledge check
/// </summary>
public class SubmitKnowledgeCheckResult
{
    public bool Success { get; set; }
    public Guid ModuleProgressId { get; set; }

    // Score information
    public decimal Score { get; set; }
    /// <summary>
    /// Raw counts behind Score, for example 8 correct out of 10 questions.
    /// </summary>
    public int CorrectAnswers { get; set; }
    public int TotalQuestions { get; set; }
    public bool Passed { get; set; }
    /// <summary>
    /// The threshold Score is judged against. It is returned so the client can show how far a
    /// failed attempt fell short.
    /// </summary>
    public decimal PassingScore { get; set; }

    // Attempt tracking
    public int AttemptNumber { get; set; }
    /// <summary>
    /// Nullable, so a missing best score is distinct from a best score of zero.
    /// </summary>
    public decimal? BestScore { get; set; }
    public bool CanRetry { get; set; }

    /// <summary>
    /// Validation error message if submission failed
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Per-question feedback with explanations (JSON)
    /// </summary>
    public string? FeedbackJson { get; set; }

    // Gamification rewards
    public int XpAwarded { get; set; }
    /// <summary>
    /// Describes the XpAwarded value, and may be null.
    /// </summary>
    public string? XpDescription { get; set; }
    /// <summary>
    /// Nullable list, so callers must handle null as well as an empty list.
    /// </summary>
    public List<UnlockedAchievementDto>? AchievementsUnlocked { get; set; }

    // Struggle detection (Conductor Carl concept explainer)
    /// <summary>Whether user has consecutive failed attempts on this module (2+)</summary>
    public bool IsStruggling { get; set; }

    /// <summary>Type of intervention suggested: "concept_review", "practice_drill", or null</summary>
    public string? StruggleInterventionType { get; set; }

    /// <summary>Message from Conductor Carl about struggling</summary>
    public string? StruggleMessage { get; set; }

    /// <summary>Whether to auto-trigger Conductor Carl chat with help request</summary>
    public bool ShouldTriggerConductorCarl { get; set; }

    /// <summary>Suggested module IDs for concept review</summary>
    public List<string>? SuggestedReviewConcepts { get; set; }
}
