/*
 * Saves one answer in a certification exam that is still in progress, then reports the number of
 * answers so far and the time left. Answers are kept as a JSON object in AnswersJson, keyed by
 * question id. The guards check sign-in, that the exam exists and is not deleted, ownership, the
 * InProgress status, and the time limit; an exam that has run out of time is abandoned and saved,
 * and the answer is dropped. Each save reads the stored JSON, adds or replaces one entry and
 * writes it back only if the stored value has not changed; if it has changed, the loop reloads the
 * JSON and tries again. Any exception is logged and returned as a generic failure.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Commands.Training;

/// <summary>
/// Handler for saving individual exam answers
/// Uses ExecuteUpdateAsync for atomic JSONB update (avoids SaveChanges conflicts)
/// </summary>
public class SubmitExamAnswerCommandHandler
    : ICommandHandler<SubmitExamAnswerCommand, SubmitExamAnswerResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<SubmitExamAnswerCommandHandler> _logger;

    public SubmitExamAnswerCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<SubmitExamAnswerCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<SubmitExamAnswerResult> HandleAsync(
        SubmitExamAnswerCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var userId = _currentUserService.UserId;
            if (userId == Guid.Empty)
            {
                return new SubmitExamAnswerResult
                {
                    Success = false,
                    ErrorMessage = "User not authenticated"
                };
            }

            var exam = await _context.CertificationExams
                .Where(e => e.Id == command.ExamId && e.DeletedAt == null)
                .FirstOrDefaultAsync(cancellationToken);

            if (exam == null)
            {
                return new SubmitExamAnswerResult
                {
                    Success = false,
                    ErrorMessage = "Exam not found"
                };
            }

            if (exam.UserId != userId)
            {
                return new SubmitExamAnswerResult
                {
                    Success = false,
                    ErrorMessage = "You do not have access to this exam"
                };
            }

            if (exam.Status != CertificationExamStatus.InProgress)
            {
                return new SubmitExamAnswerResult
                {
                    Success = false,
                    ErrorMessage = "This exam is no longer in progress"
                };
            }

            // Check if exam has timed out
            if (exam.HasTimedOut())
            {
                // This is the only change-tracker save in the handler. The answer being submitted
                // is not stored.
                exam.Abandon();
                await _context.SaveChangesAsync(cancellationToken);

                _logger.LogInformation(
                    "Exam {ExamId} timed out while submitting answer for question {QuestionId}",
                    command.ExamId, command.QuestionId);

                return new SubmitExamAnswerResult
                {
                    Success = false,
                    ExamId = command.ExamId,
                    ExamTimedOut = true,
                    ErrorMessage = "The exam time limit has expired"
                };
            }

            // Parse existing answers
            Dictionary<string, ExamAnswerRecord> answers;
            var currentAnswersJson = exam.AnswersJson;
            // Optimistic merge loop. It ends only when a conditional update matches a row, or when
            // the exam row has disappeared (that case throws).
            while (true)
            {
                // A missing or empty value means no answers yet. A stored JSON null deserializes
                // to null, and the ?? fallback turns that into an empty map as well.
                if (string.IsNullOrEmpty(currentAnswersJson))
                {
                    answers = new Dictionary<string, ExamAnswerRecord>();
                }
                else
                {
                    answers = JsonSerializer.Deserialize<Dictionary<string, ExamAnswerRecord>>(currentAnswersJson)
                        ?? new Dictionary<string, ExamAnswerRecord>();
                }

                // Add/update the answer
                var questionKey = command.QuestionId.ToString();
                // The indexer replaces an earlier answer to the same question, so a resubmission
                // updates that entry without increasing the count. AnsweredAt is refreshed on
                // every retry.
                answers[questionKey] = new ExamAnswerRecord
                {
                    AnswerValue = command.AnswerValue,
                    TimeSpentSeconds = command.TimeSpentSeconds,
                    FlaggedForReview = command.FlaggedForReview,
                    AnsweredAt = DateTime.UtcNow
                };

                var answersJson = JsonSerializer.Serialize(answers);

                // Use ExecuteUpdateAsync for atomic update - this directly updates the database
                // without affecting the DbContext's change tracker. The update only applies if
                // the stored answers are still the ones this merge was based on.
                var updatedRows = await _context.CertificationExams
                    .Where(e => e.Id == command.ExamId && e.AnswersJson == currentAnswersJson)
                    .ExecuteUpdateAsync(
                        setters => setters
                            .SetProperty(e => e.AnswersJson, answersJson)
                            .SetProperty(e => e.UpdatedAt, DateTime.UtcNow),
                        cancellationToken);

                // Zero rows means the stored AnswersJson no longer equals the text this merge was
                // based on, because another request wrote first, or that the row is gone.
                if (updatedRows > 0)
                {
                    break;
                }

                // Answers changed meanwhile: reload them and merge again
                var latest = await _context.CertificationExams
                    .Where(e => e.Id == command.ExamId)
                    .Select(e => new { e.AnswersJson })
                    .FirstOrDefaultAsync(cancellationToken);

                // The throw is caught by the handler's own catch block and turned into the generic
                // error result.
                if (latest == null)
                {
                    throw new InvalidOperationException("Exam no longer exists");
                }

                // The next pass merges onto the newer JSON, so answers written in the meantime are
                // kept. For example, if requests for q1 and q2 both start from empty JSON and q1
                // wins, q2 reloads {q1}, adds itself, and reports 2 answered.
                currentAnswersJson = latest.AnswersJson;
            }

            // Calculate remaining time
            int remainingTimeSeconds = 0;
            // Without a time limit, the remaining time is reported as 0. With a 30-minute limit
            // and a start 10 min 20 s ago, the result is 1800 − 620 = 1180 seconds. Math.Max
            // clamps to 0 if the limit passed after the timeout check.
            if (exam.TimeLimitMinutes.HasValue)
            {
                var elapsed = DateTime.UtcNow - exam.StartedAt;
                var total = TimeSpan.FromMinutes(exam.TimeLimitMinutes.Value);
                var remaining = total - elapsed;
                remainingTimeSeconds = Math.Max(0, (int)remaining.TotalSeconds);
            }

            _logger.LogInformation(
                "Saved answer for question {QuestionId} in exam {ExamId}. " +
                "Questions answered: {AnsweredCount}/{TotalQuestions}",
                command.QuestionId, command.ExamId, answers.Count, exam.TotalQuestions);

            // QuestionsAnswered is the entry count of the merged map, flagged answers included.
            // TotalQuestions comes from the exam loaded at the start.
            return new SubmitExamAnswerResult
            {
                Success = true,
                ExamId = command.ExamId,
                QuestionId = command.QuestionId,
                AnswerSaved = true,
                QuestionsAnswered = answers.Count,
                TotalQuestions = exam.TotalQuestions,
                RemainingTimeSeconds = remainingTimeSeconds
            };
        }
        catch (Exception ex)
        {
            // Failures reaching this point return no ExamId or QuestionId, unlike the timeout
            // result.
            _logger.LogError(ex,
                "Error submitting answer for question {QuestionId} in exam {ExamId}",
                command.QuestionId, command.ExamId);

            return new SubmitExamAnswerResult
            {
                Success = false,
                ErrorMessage = "An error occurred while saving the answer"
            };
        }
    }
}

/// <summary>
/// Answer record stored within the JSONB AnswersJson
/// </summary>
internal class ExamAnswerRecord
{
    /// <summary>
    /// Under the serializer's default settings these property names become the JSON keys stored in
    /// AnswersJson. Renaming a property would leave existing stored answers deserializing with
    /// default values for that property.
    /// </summary>
    public string AnswerValue { get; set; } = string.Empty;
    public int TimeSpentSeconds { get; set; }
    public bool FlaggedForReview { get; set; }
    public DateTime AnsweredAt { get; set; }
}
