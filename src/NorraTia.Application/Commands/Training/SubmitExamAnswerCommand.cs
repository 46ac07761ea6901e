using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Training;

/// <summary>
/// Command to save a single answer within an in-progress certification exam
/// </summary>
public class SubmitExamAnswerCommand : ICommand<SubmitExamAnswerResult>
{
    /// <summary>
    /// Exam being answered
    /// </summary>
    public Guid ExamId { get; set; }

    /// <summary>
    /// Question being answered
    /// </summary>
    public Guid QuestionId { get; set; }

    /// <summary>
    /// Time spent on the question in seconds
    /// </summary>
    public int TimeSpentSeconds { get; set; }

    /// <summary>
    /// Whether the question is flagged for later review
    /// </summary>
    public bool FlaggedForReview { get; set; }

    /// <summary>
    /// The submitted answer value
    /// </summary>
    public string AnswerValue { get; set; } = string.Empty;
}

/// <summary>
/// Result of saving an exam answer
/// </summary>
public class SubmitExamAnswerResult
{
    public bool Success { get; set; }
    /// <summary>
    /// These echo the command's ids so the caller can match the response to the answer it sent.
    /// </summary>
    public Guid ExamId { get; set; }
    public Guid QuestionId { get; set; }
    public bool AnswerSaved { get; set; }

    // Progress information
    public int QuestionsAnswered { get; set; }
    /// <summary>
    /// The total number of questions, against which QuestionsAnswered measures progress.
    /// </summary>
    public int TotalQuestions { get; set; }
    /// <summary>
    /// Seconds left on the exam time limit. ExamTimedOut reports the case where the limit has
    /// already expired.
    /// </summary>
    public int RemainingTimeSeconds { get; set; }

    /// <summary>
    /// Whether the exam time limit expired before the answer could be saved
    /// </summary>
    public bool ExamTimedOut { get; set; }

    /// <summary>
    /// Error message if submission failed
    /// </summary>
    public string? ErrorMessage { get; set; }
}
