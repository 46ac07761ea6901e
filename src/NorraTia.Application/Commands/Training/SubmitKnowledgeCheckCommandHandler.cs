/*
 * Grades a learner's knowledge-check answers for one module of their certificate enrollment and
 * returns the score, pass status, per-question feedback, XP, achievements and struggle signals.
 * HandleAsync first checks the user, the answers, the certificate and the module. It then picks a
 * question source: active knowledge-check rows from the question bank first, then the module's
 * KnowledgeCheckJson, then a "knowledgeChecks" array inside DocumentContentJson. The matching
 * grader returns a (score, correct, total, feedbackJson) tuple; GradeFromQuestionBank calls
 * CheckAnswerFromJson for each question. The attempt is saved before the adaptive-difficulty,
 * struggle-detection and gamification services run. Only the first two of those services are
 * wrapped so that a failure just logs a warning.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Training;

/// <summary>
/// Handler for SubmitKnowledgeCheckCommand.
/// Grades knowledge check, tracks attempts, awards XP and checks achievements.
///
/// Source of truth for knowledge check content:
/// - Primary: CertificationQuestionBank table
/// - Fallback: KnowledgeCheckJson on CertificationModule (legacy, being phased out)
///
/// Grading for DB questions:
/// - MCQ: compare the option at the correct index with the selected answer
/// - TRUE_FALSE / FILL_IN_BLANK: case-insensitive text comparison
/// </summary>
public class SubmitKnowledgeCheckCommandHandler : ICommandHandler<SubmitKnowledgeCheckCommand, SubmitKnowledgeCheckResult>
{
    /// <summary>
    /// The handler reads these services and never reassigns them; they are all set in the
    /// constructor.
    /// </summary>
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ITrainingGamificationService _gamificationService;
    private readonly IAdaptiveDifficultyService _adaptiveDifficultyService;
    private readonly IStruggleDetectionService _struggleDetectionService;
    private readonly ILogger<SubmitKnowledgeCheckCommandHandler> _logger;

    /// <summary>
    /// One question in the KnowledgeCheckJson format. CorrectAnswer holds the expected answer text,
    /// which is compared case-insensitively with the submitted text. The graders never read Options
    /// for this format.
    /// </summary>
    private class KnowledgeCheckQuestion
    {
        public string Id { get; set; } = string.Empty;
        public string Question { get; set; } = string.Empty;
        public List<string> Options { get; set; } = new();
        public string CorrectAnswer { get; set; } = string.Empty;
        public string? Explanation { get; set; }
    }

    /// <summary>
    /// One element of the submitted AnswersJson array. The JSON is read with case-insensitive
    /// property names. QuestionId is matched case-insensitively against the id that each grader
    /// expects.
    /// </summary>
    private class SubmittedAnswer
    {
        public string QuestionId { get; set; } = string.Empty;
        public string SelectedAnswer { get; set; } = string.Empty;
    }

    /// <summary>
    /// The per-question result that the graders serialize into feedbackJson. HandleAsync
    /// deserializes it again to feed adaptive tracking. Explanation is filled only when the answer
    /// was wrong.
    /// </summary>
    private class AnswerFeedback
    {
        public string QuestionId { get; set; } = string.Empty;
        public bool Correct { get; set; }
        public string? Explanation { get; set; }
    }

    // Document content question (with integer-based answer)
    private class DocumentContentQuestion
    {
        public string Id { get; set; } = string.Empty;
        public string Question { get; set; } = string.Empty;
        public List<string> Options { get; set; } = new();
        /// <summary>
        /// A zero-based index into Options. An index outside the list makes the expected answer an
        /// empty string.
        /// </summary>
        public int CorrectAnswer { get; set; }
        public string? Explanation { get; set; }
    }


    /// <summary>
    /// Compared with the stored attempt count before grading: a count of 5 or more rejects the
    /// submission outright. The same limit also decides CanRetry on a graded result.
    /// </summary>
    private const int MaxAttempts = 5;

    // Passing threshold for knowledge checks (70%)
    private static readonly decimal PassingScorePercent = 70m;

    public SubmitKnowledgeCheckCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ITrainingGamificationService gamificationService,
        IAdaptiveDifficultyService adaptiveDifficultyService,
        IStruggleDetectionService struggleDetectionService,
        ILogger<SubmitKnowledgeCheckCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _gamificationService = gamificationService;
        _adaptiveDifficultyService = adaptiveDifficultyService;
        _struggleDetectionService = struggleDetectionService;
        _logger = logger;
    }

    /// <summary>
    /// Runs the checks, grading, recording and side services in a fixed order. Every expected
    /// failure returns Success = false with a message instead of throwing. A JsonException raised
    /// anywhere outside the inner try blocks becomes an "invalid format" error, and any other
    /// exception becomes a generic error.
    /// </summary>
    public async Task<SubmitKnowledgeCheckResult> HandleAsync(
        SubmitKnowledgeCheckCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Guid.Empty is treated as "no signed-in user".
            var userId = _currentUserService.UserId;
            if (userId == Guid.Empty)
            {
                return new SubmitKnowledgeCheckResult
                {
                    Success = false,
                    ErrorMessage = "User not authenticated"
                };
            }

            // Only null or blank input is rejected here. Malformed JSON surfaces later as a
            // JsonException from the grader and is caught by the outer handler.
            if (string.IsNullOrWhiteSpace(command.AnswersJson))
            {
                return new SubmitKnowledgeCheckResult
                {
                    Success = false,
                    ErrorMessage = "Answers are required"
                };
            }

            // Verify enrollment belongs to this user
            var certificate = await _context.Certificates
                .FirstOrDefaultAsync(c =>
                    c.Id == command.CertificateId &&
                    c.UserId == userId &&
                    c.DeletedAt == null,
                    cancellationToken);

            // Null covers three cases: a missing id, a certificate owned by someone else, and a
            // soft-deleted row. The caller cannot tell these cases apart.
            if (certificate == null)
            {
                return new SubmitKnowledgeCheckResult
                {
                    Success = false,
                    ErrorMessage = "Certificate enrollment not found"
                };
            }

            // Only certificates in the InProgress state accept submissions.
            if (certificate.Status != CertificateStatus.InProgress)
            {
                return new SubmitKnowledgeCheckResult
                {
                    Success = false,
                    ErrorMessage = "Cannot submit knowledge check for a certificate that is not in progress"
                };
            }

            // Get the module
            var module = await _context.CertificationModules
                .FirstOrDefaultAsync(m =>
                    m.Id == command.ModuleId &&
                    m.CertificationDefinitionId == certificate.CertificationDefinitionId &&
                    m.DeletedAt == null,
                    cancellationToken);

            // The module must belong to the certificate's own program definition, so a module id
            // from another program is rejected here.
            if (module == null)
            {
                return new SubmitKnowledgeCheckResult
                {
                    Success = false,
                    ErrorMessage = "Module not found in this certification program"
                };
            }

            // Try to load questions from the DB bank first (new approach)
            var questionBankEntries = await _context.CertificationQuestionBanks
                .Where(q => q.ModuleId == command.ModuleId
                    && q.IsActive
                    && q.DeletedAt == null
                    && q.ExamType == QuestionExamType.KnowledgeCheck) // Only training/formative questions
                .OrderBy(q => q.CreatedAt)
                .ToListAsync(cancellationToken);

            // Determine the knowledge check source
            string? knowledgeCheckJson = null;
            // Set to true only when questions come from the DocumentContentJson array. It switches
            // GradeKnowledgeCheck to integer-index grading.
            bool usesDocumentContentFormat = false;

            // Bank entries always win. The legacy sources are consulted only when the module has
            // no active, undeleted KnowledgeCheck-type bank rows.
            if (questionBankEntries.Count == 0)
            {
                // Fall back to legacy KnowledgeCheckJson
                knowledgeCheckJson = module.KnowledgeCheckJson;

                // If not in dedicated field, try to parse from document_content_json
                if (string.IsNullOrWhiteSpace(knowledgeCheckJson) && !string.IsNullOrWhiteSpace(module.DocumentContentJson))
                {
                    // Any failure here is swallowed: bad JSON, a root that is not an object, or a
                    // non-array "knowledgeChecks". The blank check below then reports that the
                    // module has no knowledge check.
                    try
                    {
                        var docRoot = JsonDocument.Parse(module.DocumentContentJson).RootElement;
                        // An empty array counts as absent, so the blank check below still rejects
                        // the module.
                        if (docRoot.TryGetProperty("knowledgeChecks", out var kcArray) && kcArray.GetArrayLength() > 0)
                        {
                            // The array's raw text is handed to the grader, which deserializes it
                            // again into DocumentContentQuestion items.
                            knowledgeCheckJson = kcArray.GetRawText();
                            usesDocumentContentFormat = true;
                        }
                    }
                    catch
                    {
                        // JSON parsing failed, continue with null check
                    }
                }

                // Reached only on the fallback path, so a module with bank questions never hits
                // this check.
                if (string.IsNullOrWhiteSpace(knowledgeCheckJson))
                {
                    return new SubmitKnowledgeCheckResult
                    {
                        Success = false,
                        ErrorMessage = "This module does not have a knowledge check"
                    };
                }
            }

            // Get module progress
            var moduleProgress = await _context.ModuleProgresses
                .FirstOrDefaultAsync(mp =>
                    mp.CertificateId == command.CertificateId &&
                    mp.ModuleId == command.ModuleId &&
                    mp.UserId == userId &&
                    mp.DeletedAt == null,
                    cancellationToken);

            // The progress row must already exist; this handler never creates one.
            if (moduleProgress == null)
            {
                return new SubmitKnowledgeCheckResult
                {
                    Success = false,
                    ErrorMessage = "Module progress not found. Please start the module first."
                };
            }

            // Check attempt limit
            if (moduleProgress.KnowledgeCheckAttempts >= MaxAttempts)
            {
                // The limit is enforced before grading, so a rejected submission is not graded and
                // not recorded.
                return new SubmitKnowledgeCheckResult
                {
                    Success = false,
                    ErrorMessage = $"You have reached the maximum number of attempts ({MaxAttempts}). Please contact support if you need additional attempts.",
                    AttemptNumber = moduleProgress.KnowledgeCheckAttempts,
                    CanRetry = false,
                    BestScore = moduleProgress.KnowledgeCheckScore
                };
            }

            // Grade the knowledge check using the appropriate method
            decimal score;
            int correctCount;
            int totalQuestions;
            string feedbackJson;

            // When bank entries exist, knowledgeCheckJson stays null. The other branch runs only
            // after the blank check above has returned for a null value, which is why the
            // null-forgiving operator holds.
            if (questionBankEntries.Count > 0)
            {
                // Grade using DB question bank (new approach — reliable UUID-based matching)
                (score, correctCount, totalQuestions, feedbackJson) =
                    GradeFromQuestionBank(questionBankEntries, command.AnswersJson);
            }
            else
            {
                // Grade using legacy JSON format
                (score, correctCount, totalQuestions, feedbackJson) =
                    GradeKnowledgeCheck(knowledgeCheckJson!, command.AnswersJson, usesDocumentContentFormat, command.ModuleId);
            }

            // The bank path always has at least one question, so zero can only come from legacy
            // JSON that deserializes to an empty list or to null.
            if (totalQuestions == 0)
            {
                _logger.LogWarning(
                    "Knowledge check for module {ModuleId} has 0 questions. UseQuestionBank: {UseQB}, DbCount: {DbCount}",
                    command.ModuleId, questionBankEntries.Count > 0, questionBankEntries.Count);

                return new SubmitKnowledgeCheckResult
                {
                    Success = false,
                    ErrorMessage = "Knowledge check questions could not be loaded. Please contact support."
                };
            }

            // Calculate pass/fail
            decimal percentageScore = totalQuestions > 0
                ? (decimal)correctCount / totalQuestions * 100m
                : 0m;
            // The percentage is recomputed from the counts and rounded to one decimal. For
            // example, 2 of 3 gives 66.666…, which rounds to 66.7 and fails. 7 of 10 gives exactly
            // 70.0, which passes because the comparison below is inclusive.
            percentageScore = Math.Round(percentageScore, 1);
            bool passed = percentageScore >= PassingScorePercent;

            // Record the knowledge check attempt
            moduleProgress.RecordKnowledgeCheck(percentageScore, command.AnswersJson);
            // The attempt is saved before the side services run, so a failure in any of them does
            // not undo the recorded attempt.
            await _context.SaveChangesAsync(cancellationToken);

            // --- Adaptive Difficulty Tracking ---
            try
            {
                // Reads back the feedback the grader just produced, so the adaptive records match
                // the graded results question by question.
                var feedbackEntries = JsonSerializer.Deserialize<List<AnswerFeedback>>(feedbackJson,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new();
                foreach (var item in feedbackEntries)
                {
                    // A category is only available for bank questions. Legacy questions always
                    // report a null category.
                    var category = questionBankEntries.Count > 0
                        ? questionBankEntries.FirstOrDefault(q => q.Id.ToString().Equals(item.QuestionId, StringComparison.OrdinalIgnoreCase))?.Category
                        : null;

                    // A question id that does not parse as a GUID is sent as Guid.Empty. This
                    // includes legacy string ids.
                    await _adaptiveDifficultyService.RecordAnswerAsync(userId, new RecordAnswerRequest
                    {
                        CertificationDefinitionId = certificate.CertificationDefinitionId,
                        QuestionId = Guid.TryParse(item.QuestionId, out var qId) ? qId : Guid.Empty,
                        IsCorrect = item.Correct,
                        ResponseTimeSeconds = 0, // Response time not tracked per-question in this flow
                        Category = category,
                    }, cancellationToken);
                }
            }
            catch (Exception adaptEx)
            {
                // Adaptive tracking failures are logged and ignored, so grading still succeeds.
                _logger.LogWarning(adaptEx, "Failed to record adaptive metrics for knowledge check on module {ModuleId}",
                    command.ModuleId);
            }

            // --- Struggle Detection ---
            StruggleDetectionResult? struggleResult = null;
            try
            {
                // If this call throws, struggleResult stays null, and the struggle fields on the
                // result fall back to false or null.
                struggleResult = await _struggleDetectionService.DetectAsync(userId, certificate.CertificationDefinitionId, cancellationToken);
                // The intervention is acknowledged only when struggling is detected.
                if (struggleResult.IsStruggling)
                {
                    // Acknowledge the intervention so it doesn't re-fire immediately
                    await _struggleDetectionService.AcknowledgeInterventionAsync(userId, struggleResult.InterventionType, cancellationToken);
                    _logger.LogInformation(
                        "Struggle detected for user {UserId} on module {ModuleId}: {Intervention} (severity {Severity:F2})",
                        userId, command.ModuleId, struggleResult.InterventionType, struggleResult.Severity);
                }
            }
            catch (Exception struggleEx)
            {
                // Struggle detection failures are logged and ignored, like adaptive tracking.
                _logger.LogWarning(struggleEx, "Failed to run struggle detection for user {UserId} on module {ModuleId}",
                    userId, command.ModuleId);
            }

            // --- Training Gamification ---
            // Award XP for the knowledge check attempt
            var trainingXpResult = await _gamificationService.AwardKnowledgeCheckXpAsync(
                userId, command.ModuleId, correctCount, totalQuestions, 1.0m, cancellationToken);

            // Check for training achievements based on this knowledge check result
            var achievements = await _gamificationService.CheckTrainingAchievementsAsync(userId, cancellationToken);

            // The XP and achievement calls above have no inner try. An exception from either one
            // reaches the outer catch and returns a failure, even though the attempt has already
            // been saved.
            _logger.LogInformation(
                "User {UserId} submitted knowledge check for module {ModuleId}: " +
                "Score {Score}% ({Correct}/{Total}), Attempt #{Attempt}, Passed: {Passed}, " +
                "XP: {Xp}, Achievements: {AchievementCount}",
                userId, command.ModuleId, percentageScore, correctCount, totalQuestions,
                moduleProgress.KnowledgeCheckAttempts, passed, trainingXpResult.TotalXp, achievements.Count);

            // CanRetry is true only for a failed attempt while the stored attempt count is still
            // below MaxAttempts. AttemptNumber and BestScore are read from the progress row after
            // RecordKnowledgeCheck has run.
            return new SubmitKnowledgeCheckResult
            {
                Success = true,
                ModuleProgressId = moduleProgress.Id,
                Score = percentageScore,
                CorrectAnswers = correctCount,
                TotalQuestions = totalQuestions,
                Passed = passed,
                PassingScore = PassingScorePercent,
                AttemptNumber = moduleProgress.KnowledgeCheckAttempts,
                CanRetry = !passed && moduleProgress.KnowledgeCheckAttempts < MaxAttempts,
                BestScore = moduleProgress.KnowledgeCheckScore,
                FeedbackJson = feedbackJson,
                // Gamification results
                XpAwarded = trainingXpResult.TotalXp,
                XpDescription = trainingXpResult.Reason,
                AchievementsUnlocked = achievements.Select(a => new UnlockedAchievementDto
                {
                    Name = a.Name,
                    Description = a.Description,
                    Rarity = a.Rarity,
                    XpAwarded = a.XpAwarded,
                    IconUrl = a.IconUrl,
                }).ToList(),
                // Struggle detection
                IsStruggling = struggleResult?.IsStruggling ?? false,
                StruggleInterventionType = struggleResult?.InterventionType.ToString(),
                StruggleMessage = struggleResult?.Message,
                ShouldTriggerConductorCarl = struggleResult?.ShouldTriggerConductorCarl ?? false,
                SuggestedReviewConcepts = struggleResult?.SuggestedReviewConcepts,
            };
        }
        catch (JsonException jsonEx)
        {
            // This path is reached for malformed answers and also for malformed legacy question
            // JSON. Both cases get the same answer-format message.
            _logger.LogWarning(jsonEx,
                "Invalid JSON in knowledge check submission for module {ModuleId}",
                command.ModuleId);

            return new SubmitKnowledgeCheckResult
            {
                Success = false,
                ErrorMessage = "Invalid answer format. Please try again."
            };
        }
        catch (Exception ex)
        {
            // This path catches everything else, including gamification and save failures.
            _logger.LogError(ex,
                "Error submitting knowledge check for module {ModuleId} in certificate {CertificateId}",
                command.ModuleId, command.CertificateId);

            return new SubmitKnowledgeCheckResult
            {
                Success = false,
                ErrorMessage = "An error occurred while submitting the knowledge check"
            };
        }
    }

    /// <summary>
    /// Grades knowledge check answers against the questions schema.
    /// Returns score percentage, correct count, total questions, and per-question feedback JSON.
    /// Handles two formats:
    /// 1. KnowledgeCheckJson format: {id, question, correctAnswer: "string"}
    /// 2. DocumentContentJson format: {id, question, correctAnswer: int (0-based index)}
    /// </summary>
    private (decimal score, int correctCount, int totalQuestions, string feedbackJson) GradeKnowledgeCheck(
        string knowledgeCheckJson,
        string answersJson,
        bool useDocumentContentFormat,
        Guid moduleId)
    {
        // If the answers JSON is the literal null, it becomes an empty list, so every question is
        // graded wrong rather than throwing.
        var submittedAnswers = JsonSerializer.Deserialize<List<SubmittedAnswer>>(answersJson,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? new List<SubmittedAnswer>();

        var feedbackList = new List<AnswerFeedback>();
        int totalQuestions;
        // Questions with no matching answer simply count as wrong; they are not skipped.
        int correctCount = 0;

        if (useDocumentContentFormat)
        {
            // Grade using document_content_json format (correctAnswer is integer index)
            var documentQuestions = JsonSerializer.Deserialize<List<DocumentContentQuestion>>(knowledgeCheckJson,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                ?? new List<DocumentContentQuestion>();
            totalQuestions = documentQuestions.Count;

            // The position counter is one-based and advances for every question, including those
            // with their own id. The fallback id therefore always reflects the question's order in
            // the array.
            int questionIndex = 1;
            foreach (var question in documentQuestions)
            {
                // Generate stable ID from the module and the question's id (or its position)
                var questionId = !string.IsNullOrEmpty(question.Id) ? question.Id : $"q{questionIndex}";
                // The client must submit this derived GUID rather than the raw id. For example, an
                // id-less question in position 2 of module M hashes the key "M:q2".
                var stableId = GenerateStableGuid(moduleId, questionId);
                questionIndex++;

                // If several answers carry the same id, FirstOrDefault uses the first one.
                var submitted = submittedAnswers.FirstOrDefault(a =>
                    a.QuestionId.Equals(stableId.ToString(), StringComparison.OrdinalIgnoreCase));

                // Get the correct answer string from the integer index
                var correctAnswerIndex = question.CorrectAnswer;
                // Converts the index into option text, so grading compares strings just as in the
                // other formats.
                var correctAnswerString = correctAnswerIndex >= 0 && correctAnswerIndex < question.Options.Count
                    ? question.Options[correctAnswerIndex]
                    : "";

                // Compare the selected answer string with the correct answer string
                var isCorrect = submitted != null &&
                    submitted.SelectedAnswer.Equals(correctAnswerString, StringComparison.OrdinalIgnoreCase);

                if (isCorrect)
                    correctCount++;

                // The feedback carries the question's own Id, not the derived GUID. That Id is
                // empty when the question had none.
                feedbackList.Add(new AnswerFeedback
                {
                    QuestionId = question.Id,
                    Correct = isCorrect,
                    Explanation = isCorrect ? null : question.Explanation
                });
            }
        }
        else
        {
            // Grade using knowledge_check_json format (correctAnswer is string)
            var checkQuestions = JsonSerializer.Deserialize<List<KnowledgeCheckQuestion>>(knowledgeCheckJson,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                ?? new List<KnowledgeCheckQuestion>();
            // totalQuestions counts every deserialized question, including ones that have no
            // answer.
            totalQuestions = checkQuestions.Count;

            foreach (var question in checkQuestions)
            {
                // Matching uses the raw question Id, compared case-insensitively. The first
                // duplicate answer wins.
                var submitted = submittedAnswers.FirstOrDefault(a =>
                    a.QuestionId.Equals(question.Id, StringComparison.OrdinalIgnoreCase));

                // The comparison is on text, ignoring case. For example, "Paris" matches "paris".
                var isCorrect = submitted != null &&
                    submitted.SelectedAnswer.Equals(question.CorrectAnswer, StringComparison.OrdinalIgnoreCase);

                if (isCorrect)
                    correctCount++;

                feedbackList.Add(new AnswerFeedback
                {
                    QuestionId = question.Id,
                    Correct = isCorrect,
                    Explanation = isCorrect ? null : question.Explanation
                });
            }
        }

        // Same formula as the caller. The zero guard returns 0 instead of dividing by zero.
        decimal score = totalQuestions > 0
            ? (decimal)correctCount / totalQuestions * 100m
            : 0m;

        // The default serializer options write PascalCase property names. HandleAsync reads them
        // back case-insensitively.
        var feedbackJson = JsonSerializer.Serialize(feedbackList);

        // Rounded to one decimal, matching the percentage that HandleAsync computes.
        return (Math.Round(score, 1), correctCount, totalQuestions, feedbackJson);
    }

    /// <summary>
    /// Generates a stable UUID from moduleId and questionId.
    /// </summary>
    private static Guid GenerateStableGuid(Guid moduleId, string questionId)
    {
        // MD5 produces exactly 16 bytes, which fits the Guid byte-array constructor. The same
        // module and question id always give the same Guid, so values computed elsewhere from the
        // same key match. That constructor reads the first three fields little-endian, so the GUID
        // text is not the hash bytes in order.
        using var md5 = System.Security.Cryptography.MD5.Create();
        // For example, a module GUID and question id "q3" form "<module-guid>:q3", using the
        // GUID's default hyphenated lowercase text.
        var combinedKey = $"{moduleId}:{questionId}";
        var hashBytes = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(combinedKey));
        return new Guid(hashBytes);
    }

    /// <summary>
    /// Grades answers against CertificationQuestionBank entries.
    /// This is the new preferred grading method — uses entity UUIDs for matching.
    /// Returns same tuple as GradeKnowledgeCheck for compatibility.
    /// </summary>
    private (decimal score, int correctCount, int totalQuestions, string feedbackJson) GradeFromQuestionBank(
        List<CertificationQuestionBank> questions,
        string answersJson)
    {
        // The answer format is the same as in the legacy grader; here QuestionId must be a bank
        // row's GUID text.
        var submittedAnswers = JsonSerializer.Deserialize<List<SubmittedAnswer>>(answersJson,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? new List<SubmittedAnswer>();

        var feedbackList = new List<AnswerFeedback>();
        // Never zero when called from HandleAsync, which only takes this path when rows exist.
        int totalQuestions = questions.Count;
        int correctCount = 0;

        foreach (var question in questions)
        {
            // Match by entity UUID (clean, reliable)
            var submitted = submittedAnswers.FirstOrDefault(a =>
                a.QuestionId.Equals(question.Id.ToString(), StringComparison.OrdinalIgnoreCase));

            // A question with no submitted answer stays false and is not checked.
            bool isCorrect = false;

            if (submitted != null)
            {
                isCorrect = CheckAnswerFromJson(question, submitted.SelectedAnswer);
            }

            if (isCorrect)
                correctCount++;

            // Feedback uses the row's GUID text, which HandleAsync parses back for adaptive
            // tracking.
            feedbackList.Add(new AnswerFeedback
            {
                QuestionId = question.Id.ToString(),
                Correct = isCorrect,
                Explanation = isCorrect ? null : question.ExplanationText
            });
        }

        // The same zero guard and formula as the legacy grader.
        decimal score = totalQuestions > 0
            ? (decimal)correctCount / totalQuestions * 100m
            : 0m;

        var feedbackJson = JsonSerializer.Serialize(feedbackList);
        return (Math.Round(score, 1), correctCount, totalQuestions, feedbackJson);
    }

    /// <summary>
    /// Checks if the user's selected answer matches the correct answer from JSONB.
    /// Handles MCQ (index-based), TRUE_FALSE and FILL_IN_BLANK answers.
    /// </summary>
    private static bool CheckAnswerFromJson(CertificationQuestionBank question, string selectedAnswer)
    {
        // A question without a stored correct answer can never be graded correct.
        if (string.IsNullOrWhiteSpace(question.CorrectAnswerJson))
            return false;

        // Any exception below falls to the catch, which compares against the raw stored text with
        // surrounding quotes trimmed. For example, a stored value of "Paris" in quotes parses as a
        // JSON string rather than an object. TryGetProperty then throws on the non-object root,
        // and the catch accepts "paris". A non-integer index or malformed OptionsJson takes the
        // same route.
        try
        {
            var correctDoc = JsonDocument.Parse(question.CorrectAnswerJson);

            // MCQ format: { "index": 2 }
            if (correctDoc.RootElement.TryGetProperty("index", out var indexEl))
            {
                // GetInt32 throws for non-integer values, which sends grading to the catch
                // fallback.
                var correctIndex = indexEl.GetInt32();

                // Get the options and compare by index
                if (!string.IsNullOrWhiteSpace(question.OptionsJson))
                {
                    // Options must be a JSON array of strings. Blank OptionsJson skips the
                    // comparison and returns false.
                    var options = JsonSerializer.Deserialize<List<string>>(question.OptionsJson) ?? new();
                    if (correctIndex >= 0 && correctIndex < options.Count)
                    {
                        var correctOption = options[correctIndex];
                        // For example, options ["A","B","C"] with {"index": 2} expect "C", and "c"
                        // is accepted.
                        return selectedAnswer.Equals(correctOption, StringComparison.OrdinalIgnoreCase);
                    }
                }
                // An index out of range or missing options means no answer can match.
                return false;
            }

            // TRUE_FALSE / FILL_IN_BLANK format: { "answer": "true" } or { "answer": "keyword" }
            if (correctDoc.RootElement.TryGetProperty("answer", out var answerEl))
            {
                // Check value kind to handle different JSON types
                switch (answerEl.ValueKind)
                {
                    // A text answer such as {"answer": "keyword"} is compared with the selected
                    // text, ignoring case.
                    case JsonValueKind.String:
                        var correctAnswer = answerEl.GetString() ?? "";
                        return selectedAnswer.Equals(correctAnswer, StringComparison.OrdinalIgnoreCase);

                    // A JSON boolean true is matched by the text "true" in any case, for example
                    // "True".
                    case JsonValueKind.True:
                        return selectedAnswer.Equals("true", StringComparison.OrdinalIgnoreCase);

                    case JsonValueKind.False:
                        return selectedAnswer.Equals("false", StringComparison.OrdinalIgnoreCase);

                    // A numeric answer is treated like the MCQ index, looking up option text in
                    // OptionsJson.
                    case JsonValueKind.Number:
                        var index = answerEl.GetInt32();
                        if (!string.IsNullOrWhiteSpace(question.OptionsJson))
                        {
                            var options = JsonSerializer.Deserialize<List<string>>(question.OptionsJson) ?? new();
                            if (index >= 0 && index < options.Count)
                            {
                                return selectedAnswer.Equals(options[index], StringComparison.OrdinalIgnoreCase);
                            }
                        }
                        return false;
                }
            }

            // Returns false when the root object has neither "index" nor "answer", or when
            // "answer" is null, an array or an object.
            return false;
        }
        catch
        {
            // If JSON parsing fails, do a simple string comparison as fallback
            return selectedAnswer.Equals(question.CorrectAnswerJson.Trim('"'), StringComparison.OrdinalIgnoreCase);
        }
    }
}
