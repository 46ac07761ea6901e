/*
 * Finishes a user's in-progress certification exam. It loads the exam with its certificate, merges
 * the stored answers with any final answers sent in the command, and grades each stored question
 * against its question-bank entry. It then saves the score to the exam and to the certificate.
 * Only after that save does it award written or practical exam XP, check training achievements
 * and, when the exam was passed, ask the completion service to auto-award the certificate.
 * CheckAnswer and FormatCorrectAnswer read the same correct-answer JSON shapes ("answer",
 * "answers", "order", "matches"), while StoredQuestion and AnswerRecord describe the exam's
 * question and answer JSON. Every failure, whether a checked condition or a thrown exception,
 * comes back as a CompleteExamResult with Success false.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Training;

/// <summary>
/// Handler for CompleteExamCommand.
/// Grades exam answers and completes the exam.
/// </summary>
public class CompleteExamCommandHandler : ICommandHandler<CompleteExamCommand, CompleteExamResult>
{
    /// <summary>
    /// Supplies the exam, certificate and question-bank entities; it is saved once, after grading
    /// and the certificate score update.
    /// </summary>
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ITrainingGamificationService _gamificationService;
    /// <summary>
    /// Called only after a passed exam, to try to award the whole certificate.
    /// </summary>
    private readonly ICertificationCompletionService _completionService;
    private readonly ILogger<CompleteExamCommandHandler> _logger;

    public CompleteExamCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ITrainingGamificationService gamificationService,
        ICertificationCompletionService completionService,
        ILogger<CompleteExamCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _gamificationService = gamificationService;
        _completionService = completionService;
        _logger = logger;
    }

    /// <summary>
    /// Runs the guards in order: authentication, existence, ownership, then InProgress status. It
    /// then grades, saves and only afterwards awards XP and tries the auto-award, building
    /// QuestionFeedback along the way.
    /// </summary>
    public async Task<CompleteExamResult> HandleAsync(CompleteExamCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            // Get current user ID
            var userId = _currentUserService.UserId;
            // Guid.Empty means there is no signed-in user; this is checked before any database
            // access, so an anonymous call never loads an exam.
            if (userId == Guid.Empty)
            {
                return new CompleteExamResult
                {
                    Success = false,
                    ErrorMessage = "User not authenticated"
                };
            }

            // Get the exam
            var exam = await _context.CertificationExams
                .Include(e => e.Certificate)
                .ThenInclude(c => c.CertificationDefinition)
                .Where(e => e.Id == command.ExamId && e.DeletedAt == null)
                .FirstOrDefaultAsync(cancellationToken);

            // The query excludes exams with DeletedAt set, so a soft-deleted exam reports as not
            // found.
            if (exam == null)
            {
                return new CompleteExamResult
                {
                    Success = false,
                    ErrorMessage = "Exam not found"
                };
            }

            // Verify exam belongs to user
            if (exam.UserId != userId)
            {
                // Ownership is checked after loading, so another user's exam gets this access
                // error rather than "not found".
                return new CompleteExamResult
                {
                    Success = false,
                    ErrorMessage = "You do not have access to this exam"
                };
            }

            // Check if already completed
            if (exam.Status != CertificationExamStatus.InProgress)
            {
                // Any status other than InProgress is refused, so a second submission cannot
                // regrade the exam or award XP again. ExamId and ExamAlreadyCompleted let the
                // caller tell this case apart from other failures.
                return new CompleteExamResult
                {
                    Success = false,
                    ExamId = command.ExamId,
                    ExamAlreadyCompleted = true,
                    ErrorMessage = "This exam has already been completed"
                };
            }

            // Parse stored answers
            Dictionary<string, AnswerRecord> answers;
            // Answers are keyed by the question id as a string. Empty AnswersJson and a JSON
            // literal null both yield an empty dictionary.
            if (!string.IsNullOrEmpty(exam.AnswersJson))
            {
                answers = JsonSerializer.Deserialize<Dictionary<string, AnswerRecord>>(exam.AnswersJson)
                    ?? new Dictionary<string, AnswerRecord>();
            }
            else
            {
                answers = new Dictionary<string, AnswerRecord>();
            }

            // Apply any final answers from the command
            if (command.FinalAnswers != null && command.FinalAnswers.Count > 0)
            {
                foreach (var finalAnswer in command.FinalAnswers)
                {
                    // The key must use the same Guid-to-string format as the lookup in the grading
                    // loop, or final answers would never be found.
                    var key = finalAnswer.QuestionId.ToString();

                    // A final answer replaces any stored answer for the same question outright.
                    // The new record is stamped with the current UTC time and leaves
                    // FlaggedForReview false.
                    answers[key] = new AnswerRecord
                    {
                        AnswerValue = finalAnswer.AnswerValue,
                        TimeSpentSeconds = finalAnswer.TimeSpentSeconds,
                        AnsweredAt = DateTime.UtcNow
                    };
                }
            }

            // Parse stored questions to get correct answers
            List<StoredQuestion> questionsData = JsonSerializer.Deserialize<List<StoredQuestion>>(exam.QuestionsJson)
                ?? new List<StoredQuestion>();

            // Get question IDs from the exam
            List<Guid> questionIds = questionsData.Select(q => q.QuestionId).ToList();

            // Fetch all questions from the question bank to record usage
            Dictionary<Guid, CertificationQuestionBank> questionBankLookup = await _context.CertificationQuestionBanks
                .Where(q => questionIds.Contains(q.Id) && q.DeletedAt == null)
                .ToDictionaryAsync(q => q.Id, cancellationToken);

            // Grade the exam and collect question feedback
            int correctAnswers = 0;
            List<ExamQuestionFeedbackDto> questionFeedback = new List<ExamQuestionFeedbackDto>();

            // Grading walks the stored question list rather than the answers. Answers for ids
            // outside the exam are ignored, and an unanswered question is graded with an empty
            // string, which CheckAnswer always marks wrong.
            foreach (StoredQuestion question in questionsData)
            {
                string answerKey = question.QuestionId.ToString();
                string userAnswer = answers.TryGetValue(answerKey, out AnswerRecord? answerRecord)
                    ? answerRecord.AnswerValue
                    : "";

                // Check if answer is correct
                bool isCorrect = false;

                // Try to get the question from the bank to use the grading logic
                if (questionBankLookup.TryGetValue(question.QuestionId, out CertificationQuestionBank? bankQuestion))
                {
                    // Only questions found in the bank lookup reach this point. A question whose
                    // bank entry is missing or soft-deleted is never counted correct and gets no
                    // feedback entry, so QuestionFeedback can be shorter than TotalQuestions.
                    isCorrect = CheckAnswer(userAnswer, bankQuestion.CorrectAnswerJson, bankQuestion.QuestionType);

                    // Record usage in the question bank
                    if (isCorrect)
                    {
                        correctAnswers++;
                        // A correct grade implies a non-empty answer, since blank answers grade
                        // wrong. Wrong answers record usage only when an answer record exists, so
                        // skipped questions leave the bank statistics untouched.
                        bankQuestion.RecordUsage(true, answerRecord?.TimeSpentSeconds ?? 0);
                    }
                    else if (answerRecord != null)
                    {
                        bankQuestion.RecordUsage(false, answerRecord.TimeSpentSeconds);
                    }

                    // Build feedback entry with explanation
                    questionFeedback.Add(new ExamQuestionFeedbackDto
                    {
                        QuestionId = question.QuestionId,
                        QuestionNumber = question.QuestionNumber,
                        QuestionText = question.QuestionText,
                        UserAnswer = userAnswer,
                        CorrectAnswer = FormatCorrectAnswer(bankQuestion.CorrectAnswerJson),
                        IsCorrect = isCorrect,
                        ExplanationText = bankQuestion.ExplanationText,
                        TimeSpentSeconds = answerRecord?.TimeSpentSeconds ?? 0
                    });
                }
            }

            // Update exam with final answers
            var finalAnswersJson = JsonSerializer.Serialize(answers);
            // SubmitAnswers receives the merged answers, the count of correct answers and the
            // client-reported total time. Score and Passed are read back from the exam after this
            // call, with null treated as 0 and false.
            exam.SubmitAnswers(
                finalAnswersJson,
                correctAnswers,
                command.TotalTimeSpentSeconds);

            // Update certificate progress
            var certificate = exam.Certificate;
            var definition = certificate.CertificationDefinition;

            // Only Written and Practical exams update a certificate score. Any other exam type
            // leaves the certificate unchanged, gets no XP and reports 0 XP in the result.
            if (exam.ExamType == CertificationExamType.Written)
            {
                certificate.RecordWrittenExamScore(exam.Score.GetValueOrDefault(), exam.Passed.GetValueOrDefault());
            }
            else if (exam.ExamType == CertificationExamType.Practical)
            {
                certificate.RecordPracticalExamScore(exam.Score.GetValueOrDefault(), exam.Passed.GetValueOrDefault());
            }

            // This single save commits the graded exam, the certificate score and any question
            // usage changes. The XP, achievement and auto-award steps run after it, so an
            // exception in them still returns the generic failure even though the grading is
            // already stored.
            await _context.SaveChangesAsync(cancellationToken);

            // Award XP for exam completion
            TrainingXpResult? xpResult = null;
            decimal examScore = exam.Score.GetValueOrDefault();
            bool passed = exam.Passed.GetValueOrDefault();
            // Example: a score of 100 sets isExcellent, while 99.5 does not. Only the practical XP
            // award receives this flag.
            var isExcellent = examScore >= 100; // 100% score is "excellent"

            if (exam.ExamType == CertificationExamType.Written)
            {
                // Both XP calls pass a fixed multiplier of 1.0 and are keyed by the exam id as
                // well as the user.
                xpResult = await _gamificationService.AwardWrittenExamXpAsync(
                    userId,
                    exam.Id,
                    examScore,
                    passed,
                    certificationMultiplier: 1.0m,
                    cancellationToken);
            }
            else if (exam.ExamType == CertificationExamType.Practical)
            {
                xpResult = await _gamificationService.AwardPracticalExamXpAsync(
                    userId,
                    exam.Id,
                    examScore,
                    passed,
                    isExcellent,
                    certificationMultiplier: 1.0m,
                    cancellationToken);
            }

            // Check for achievements
            List<AwardedAchievement> achievements = await _gamificationService.CheckTrainingAchievementsAsync(userId, cancellationToken);

            _logger.LogInformation(
                "Completed exam {ExamId} for certificate {CertificateId}. Score: {Score}%, Passed: {Passed}, XP: {Xp}, Achievements: {AchievementCount}",
                command.ExamId,
                certificate.Id,
                exam.Score,
                exam.Passed,
                xpResult?.TotalXp ?? 0,
                achievements.Count);

            // Build result
            var result = new CompleteExamResult
            {
                Success = true,
                ExamId = command.ExamId,
                CertificateId = certificate.Id,
                Score = exam.Score.GetValueOrDefault(),
                PassingScore = exam.PassingScore,
                Passed = exam.Passed.GetValueOrDefault(),
                CorrectAnswers = correctAnswers,
                TotalQuestions = exam.TotalQuestions,
                TotalTimeSpentSeconds = command.TotalTimeSpentSeconds,
                AttemptNumber = exam.AttemptNumber,
                QuestionFeedback = questionFeedback,
                // Overall score info
                OverallScore = certificate.OverallScore,
                // XP and gamification info
                XpAwarded = xpResult?.TotalXp ?? 0,
                BonusXp = xpResult?.BonusXp ?? 0,
                XpDescription = xpResult?.Reason,
                AchievementsUnlocked = achievements.Select(a => new UnlockedAchievementDto
                {
                    Name = a.Name,
                    Description = a.Description,
                    Rarity = a.Rarity,
                    XpAwarded = a.XpAwarded,
                    IconUrl = a.IconUrl
                }).ToList()
            };

            // Try to auto-award the certificate if the exam was passed
            if (passed)
            {
                // Auto-completion is attempted only on a pass. A null result or Awarded false
                // leaves every certificate field of the result at its default.
                AutoCompleteResult? completionResult = await _completionService.TryAutoCompleteAsync(
                    certificate.Id, cancellationToken);

                if (completionResult != null && completionResult.Awarded)
                {
                    result.CertificateCompleted = true;
                    result.CertificateAutoAwarded = true;
                    // CertificateNumber and AwardedCertificateNumber are both filled with the same
                    // awarded number.
                    result.CertificateNumber = completionResult.CertificateNumber;
                    result.AwardedCertificateNumber = completionResult.CertificateNumber;
                    result.AwardedVerificationCode = completionResult.VerificationCode;
                    result.CertificationXpAwarded = completionResult.XpAwarded;
                    result.CertificationAchievements = completionResult.AchievementsUnlocked;

                    _logger.LogInformation(
                        "Auto-awarded certificate {CertificateNumber} after exam {ExamId} completion",
                        completionResult.CertificateNumber, command.ExamId);
                }
            }

            return result;
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation, is logged with the exam id. The caller gets
            // only a generic message, without the exception's details.
            _logger.LogError(ex, "Error completing exam {ExamId}", command.ExamId);
            return new CompleteExamResult
            {
                Success = false,
                ErrorMessage = "An error occurred while completing the exam"
            };
        }
    }

    /// <summary>
    /// Check if the user's answer is correct based on question type.
    /// </summary>
    private static bool CheckAnswer(string userAnswer, string correctAnswerJson, QuestionType questionType)
    {
        // A blank or whitespace answer is wrong for every question type, before any JSON is
        // parsed.
        if (string.IsNullOrWhiteSpace(userAnswer))
            return false;

        try
        {
            // The stored correct answer must be a JSON object with the property expected for its
            // type. If that property is absent or of the wrong kind, the case returns false.
            var correctAnswer = JsonSerializer.Deserialize<JsonElement>(correctAnswerJson);

            switch (questionType)
            {
                case QuestionType.MultipleChoice:
                    // Single answer - compare exact string
                    if (correctAnswer.TryGetProperty("answer", out var mcAnswer))
                    {
                        // Trims both sides and ignores case. Example: a user answer " b " matches
                        // a stored {"answer":"B"}.
                        return string.Equals(userAnswer.Trim(), mcAnswer.GetString()?.Trim(),
                            StringComparison.OrdinalIgnoreCase);
                    }
                    return false;

                case QuestionType.TrueFalse:
                    // Boolean comparison
                    if (correctAnswer.TryGetProperty("answer", out var tfAnswer)
                        && (tfAnswer.ValueKind == JsonValueKind.True || tfAnswer.ValueKind == JsonValueKind.False))
                    {
                        var userBool = userAnswer.Trim().ToLowerInvariant();
                        // A stored value that is not a JSON boolean is skipped above and grades
                        // as wrong.
                        var correctBool = tfAnswer.GetBoolean();
                        // After trimming and lower-casing, the user's text must be exactly "true"
                        // or "false". For example, "True " matches a stored true, while "yes" or
                        // "1" is always wrong.
                        return (userBool == "true" && correctBool) || (userBool == "false" && !correctBool);
                    }
                    return false;

                case QuestionType.MultipleSelect:
                    // Set comparison (order doesn't matter)
                    if (correctAnswer.TryGetProperty("answers", out var msAnswers)
                        && msAnswers.ValueKind == JsonValueKind.Array)
                    {
                        // Null entries are dropped from the correct set, and trimming plus
                        // lower-casing make the comparison case-insensitive.
                        var correctSet = msAnswers.EnumerateArray()
                            .Select(x => x.GetString()?.Trim().ToLowerInvariant())
                            .Where(x => x != null)
                            .ToHashSet();

                        // A multiple-select answer is itself a JSON array of strings, and
                        // duplicates collapse in the set. Example: a stored ["A","B"] is matched
                        // by ["b"," a ","a"], but ["a"] alone or ["a","b","c"] is wrong.
                        var userList = JsonSerializer.Deserialize<List<string>>(userAnswer);
                        var userSet = userList?.Select(x => x.Trim().ToLowerInvariant()).ToHashSet()
                            ?? new HashSet<string>();

                        return correctSet.SetEquals(userSet);
                    }
                    return false;

                case QuestionType.Sequencing:
                    // Exact order comparison
                    if (correctAnswer.TryGetProperty("order", out var seqOrder)
                        && seqOrder.ValueKind == JsonValueKind.Array)
                    {
                        // Order matters here. Entries are trimmed and compared ignoring case, so a
                        // stored ["1","2","3"] is not matched by ["1","3","2"].
                        var correctList = seqOrder.EnumerateArray()
                            .Select(x => x.GetString()?.Trim())
                            .ToList();

                        var userList = JsonSerializer.Deserialize<List<string>>(userAnswer)
                            ?.Select(x => x.Trim()).ToList() ?? new List<string>();

                        return correctList.SequenceEqual(userList, StringComparer.OrdinalIgnoreCase);
                    }
                    return false;

                case QuestionType.Matching:
                    // Dictionary comparison
                    if (correctAnswer.TryGetProperty("matches", out var matchingMatches)
                        && matchingMatches.ValueKind == JsonValueKind.Object)
                    {
                        // Keys and values are lower-cased on both sides but not trimmed, so
                        // surrounding spaces make a pair differ.
                        var correctDict = new Dictionary<string, string>();
                        foreach (var pair in matchingMatches.EnumerateObject())
                        {
                            correctDict[pair.Name.ToLowerInvariant()] = pair.Value.GetString()?.ToLowerInvariant() ?? "";
                        }

                        var userDict = JsonSerializer.Deserialize<Dictionary<string, string>>(userAnswer)
                            ?.ToDictionary(kvp => kvp.Key.ToLowerInvariant(), kvp => kvp.Value.ToLowerInvariant())
                            ?? new Dictionary<string, string>();

                        // The count check makes extra user pairs wrong. Every correct pair plus
                        // one more fails, even though the All check below would pass.
                        if (correctDict.Count != userDict.Count)
                            return false;

                        return correctDict.All(kvp =>
                            userDict.TryGetValue(kvp.Key, out var val) && val == kvp.Value);
                    }
                    return false;

                // Question types without a case here never grade as correct.
                default:
                    return false;
            }
        }
        catch (JsonException)
        {
            // Malformed JSON in either the stored correct answer or the user's answer grades the
            // question as wrong instead of failing the whole exam.
            return false;
        }
    }

    /// <summary>
    /// Format the correct answer for display in feedback.
    /// </summary>
    private static string FormatCorrectAnswer(string correctAnswerJson)
    {
        try
        {
            // Checks the same property names CheckAnswer uses, in the fixed order answer, answers,
            // order, matches, and returns the first one found.
            var correctAnswer = JsonSerializer.Deserialize<JsonElement>(correctAnswerJson);

            // Single answer
            if (correctAnswer.TryGetProperty("answer", out var answer))
            {
                // ToString on a JSON string returns its bare text, so {"answer":"B"} shows as B.
                // Arrays and objects in the branches below come back as JSON text, such as
                // ["A","B"].
                return answer.ToString();
            }

            // Multiple answers
            if (correctAnswer.TryGetProperty("answers", out var answers))
            {
                return answers.ToString();
            }

            // Sequence/Order
            if (correctAnswer.TryGetProperty("order", out var order))
            {
                return order.ToString();
            }

            // Matching
            if (correctAnswer.TryGetProperty("matches", out var matches))
            {
                return matches.ToString();
            }

            // An object with none of the known properties is shown as the raw stored JSON. So is
            // non-object or unparsable JSON, which the catch below handles.
            return correctAnswerJson;
        }
        catch
        {
            return correctAnswerJson;
        }
    }
}

/// <summary>
/// Helper class for stored question data.
/// </summary>
internal class StoredQuestion
{
    /// <summary>
    /// One entry of the exam's QuestionsJson. Only QuestionId, QuestionNumber and QuestionText are
    /// read in this file; correctness comes from the question bank, not from CorrectAnswer.
    /// </summary>
    public Guid QuestionId { get; set; }
    public int QuestionNumber { get; set; }
    public string QuestionText { get; set; } = string.Empty;
    public string QuestionType { get; set; } = string.Empty;
    public string Options { get; set; } = "[]";
    public string CorrectAnswer { get; set; } = "{}";
    public int Points { get; set; } = 1;
}

/// <summary>
/// Helper class for answer records.
/// </summary>
internal class AnswerRecord
{
    /// <summary>
    /// One entry of AnswersJson, keyed by question id and written back after merging. A final
    /// answer from the command replaces the whole record, which resets FlaggedForReview to false.
    /// </summary>
    public string AnswerValue { get; set; } = string.Empty;
    public int TimeSpentSeconds { get; set; }
    public bool FlaggedForReview { get; set; }
    public DateTime AnsweredAt { get; set; }
}
