/*
 * Declares the request and result shapes for starting a written exam attempt on a certificate. The
 * result reports failure through Success and ErrorMessage and flags an exam already in progress
 * with HasActiveExam.
 */
using NorraTia.Application.DTOs.Training;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Training;

/// <summary>
/// Command to start a new written exam attempt
/// </summary>
public class StartWrittenExamCommand : ICommand<StartWrittenExamResult>
{
    public Guid CertificateId { get; set; }
    /// <summary>
    /// Defaults to true, so a timed exam is requested unless the caller sets it to false.
    /// </summary>
    public bool IsTimed { get; set; } = true;

    public string? IpAddress { get; set; }

    public string? UserAgent { get; set; }
}

/// <summary>
/// Result of starting a written exam
/// </summary>
public class StartWrittenExamResult
{
    public bool Success { get; set; }
    public Guid ExamId { get; set; }
    /// <summary>
    /// Has no initializer, so it is null unless it is assigned.
    /// </summary>
    public List<ExamQuestionDto> Questions { get; set; }
    public int TimeLimitMinutes { get; set; }
    public int TotalQuestions { get; set; }
    public decimal PassingScore { get; set; }
    public int AttemptNumber { get; set; }
    public DateTime StartedAt { get; set; }
    public string? ErrorMessage { get; set; }
    public bool HasActiveExam { get; set; }
}
