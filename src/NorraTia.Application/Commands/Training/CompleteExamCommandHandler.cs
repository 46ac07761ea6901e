/*
 * Defines the request and result shapes for finishing a certification exam. The command names the
 * exam, the total time and an optional final answer list. The result carries the exam score,
 * per-question feedback and the certificate's progress. It also holds XP and achievements, plus
 * details of a certificate awarded automatically when requirements are met.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Training;

/// <summary>
/// Command to complete a certification exam.
/// </summary>
public class CompleteExamCommand : ICommand<CompleteExamResult>
{
    public Guid ExamId { get; set; }
    public int TotalTimeSpentSeconds { get; set; }
    /// <summary>
    /// Nullable, so a command may omit final answers entirely; each entry pairs a question id with
    /// an answer string and the seconds spent on it.
    /// </summary>
    public List<ExamAnswerSubmission>? FinalAnswers { get; set; }
}

/// <summary>
/// A single answer submission for a question in the exam.
/// </summary>
public class ExamAnswerSubmission
{
    public Guid QuestionId { get; set; }
    /// <summary>
    /// Initialised to an empty string so that a submission built without an answer carries empty
    /// text rather than null.
    /// </summary>
    public string AnswerValue { get; set; } = string.Empty;
    public int TimeSpentSeconds { get; set; }
}

/// <summary>
/// Result of exam completion.
/// </summary>
public class CompleteExamResult
{
    public bool Success { get; set; }
    public bool ExamAlreadyCompleted { get; set; }
    public Guid ExamId { get; set; }
    public Guid CertificateId { get; set; }
    public decimal Score { get; set; }
    public decimal PassingScore { get; set; }
    public bool Passed { get; set; }
    public int CorrectAnswers { get; set; }
    public int TotalQuestions { get; set; }
    public int TotalTimeSpentSeconds { get; set; }
    public int AttemptNumber { get; set; }
    public List<ExamQuestionFeedbackDto>? QuestionFeedback { get; set; }

    // Certificate status
    public decimal? OverallScore { get; set; }
    public bool CertificateCompleted { get; set; }
    public string? CertificateNumber { get; set; }

    // Gamification
    public int XpAwarded { get; set; }
    public int BonusXp { get; set; }
    public string? XpDescription { get; set; }
    /// <summary>
    /// Holds full achievement details for the exam step, whereas CertificationAchievements below
    /// keeps only names for the certificate award step.
    /// </summary>
    public List<UnlockedAchievementDto>? AchievementsUnlocked { get; set; }

    // Auto-award certificate when requirements are met
    public bool CertificateAutoAwarded { get; set; }
    public string? AwardedCertificateNumber { get; set; }
    public string? AwardedVerificationCode { get; set; }
    public int CertificationXpAwarded { get; set; }
    public List<string>? CertificationAchievements { get; set; }

    public string? ErrorMessage { get; set; }
}

public class UnlockedAchievementDto
{
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Rarity { get; set; } = string.Empty;
    public int XpAwarded { get; set; }
    public string? IconUrl { get; set; }
}

/// <summary>
/// Pairs the user's answer with the correct one for a single question; ExplanationText is optional
/// and may be null.
/// </summary>
public class ExamQuestionFeedbackDto
{
    public Guid QuestionId { get; set; }
    public int QuestionNumber { get; set; }
    public string QuestionText { get; set; } = string.Empty;
    public string UserAnswer { get; set; } = string.Empty;
    public string CorrectAnswer { get; set; } = string.Empty;
    public bool IsCorrect { get; set; }
    public string? ExplanationText { get; set; }
    public int TimeSpentSeconds { get; set; }
}
