/*
 * Starts a written exam attempt on a certificate that the current user owns and that is still in
 * progress. HandleAsync loads the certificate with its definition and exams. It refuses while an
 * unfinished written exam is still within its time, and abandons and saves one that has timed out
 * before going on. It then draws the definition's question count at random from the active written
 * question bank and stores the selection as JSON on a new CertificationExam. After saving, it
 * returns question DTOs built from the same selection, without correct answers.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Training;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Training;

/// <summary>
/// Handler for starting a written/theoretical exam.
/// </summary>
public class StartWrittenExamCommandHandler : ICommandHandler<StartWrittenExamCommand, StartWrittenExamResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<StartWrittenExamCommandHandler> _logger;

    /// <summary>
    /// Minutes given to a timed exam; untimed commands pass null to the exam entity and report 0 in
    /// the result.
    /// </summary>
    private const int DefaultTimeLimitMinutes = 60;

    public StartWrittenExamCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<StartWrittenExamCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    /// <summary>
    /// Checks run in order: sign-in, certificate exists and is not soft-deleted, ownership,
    /// in-progress status, active exam, definition present, bank size. The first failing check
    /// decides the returned message.
    /// </summary>
    public async Task<StartWrittenExamResult> HandleAsync(StartWrittenExamCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            var userId = _currentUserService.UserId;
            // An empty Guid from the user service is treated as no signed-in user.
            if (userId == Guid.Empty)
            {
                return new StartWrittenExamResult { Success = false, ErrorMessage = "User not authenticated" };
            }

            // Get certificate with definition and exams
            var certificate = await _context.Certificates
                .Include(c => c.CertificationDefinition)
                .Include(c => c.Exams)
                .FirstOrDefaultAsync(c => c.Id == command.CertificateId && c.DeletedAt == null, cancellationToken);

            if (certificate == null)
            {
                return new StartWrittenExamResult { Success = false, ErrorMessage = "Certificate not found" };
            }

            if (certificate.UserId != userId)
            {
                return new StartWrittenExamResult { Success = false, ErrorMessage = "You do not have access to this certificate" };
            }

            // Validate certificate status
            if (certificate.Status != CertificateStatus.InProgress)
            {
                return new StartWrittenExamResult { Success = false, ErrorMessage = "This certification is no longer in progress" };
            }

            // Check for active unfinished written exam
            var activeExam = certificate.Exams
                .Where(e => e.ExamType == CertificationExamType.Written && e.Status == CertificationExamStatus.InProgress && !e.DeletedAt.HasValue)
                .OrderByDescending(e => e.StartedAt)
                .FirstOrDefault();

            if (activeExam != null)
            {
                // A timed-out exam is abandoned and saved on its own, so it stays abandoned even
                // if a later check fails; the handler then falls through and creates a fresh
                // attempt.
                if (activeExam.HasTimedOut())
                {
                    // Auto-abandon timed-out exam
                    activeExam.Abandon();
                    await _context.SaveChangesAsync(cancellationToken);
                    _logger.LogInformation("Abandoned timed-out written exam {ExamId} for certificate {CertificateId}", activeExam.Id, command.CertificateId);
                }
                else
                {
                    // The still-running exam's id is returned with HasActiveExam so the caller can
                    // point the user at it instead of starting another.
                    return new StartWrittenExamResult
                    {
                        Success = false,
                        ErrorMessage = "You have an active exam in progress. Please complete or abandon it first.",
                        HasActiveExam = true,
                        ExamId = activeExam.Id
                    };
                }
            }

            var definition = certificate.CertificationDefinition;
            if (definition == null)
            {
                return new StartWrittenExamResult { Success = false, ErrorMessage = "Certification definition not found" };
            }

            // Get question bank questions
            var allQuestions = await _context.CertificationQuestionBanks
                .Where(q => q.CertificationDefinitionId == definition.Id
                         && q.IsActive
                         && q.ExamType == QuestionExamType.Written
                         && q.DeletedAt == null)
                .ToListAsync(cancellationToken);

            // With 40 usable questions and a count of 50 the message reads "Required: 50,
            // Available: 40"; a larger bank is fine, since only a subset is drawn.
            if (allQuestions.Count < definition.ExamQuestionCount)
            {
                return new StartWrittenExamResult
                {
                    Success = false,
                    ErrorMessage = $"Insufficient questions in question bank. Required: {definition.ExamQuestionCount}, Available: {allQuestions.Count}"
                };
            }

            // Randomly select questions
            var random = new Random();
            // Ordering by a fresh random key per question shuffles the list, and Take keeps the
            // first ExamQuestionCount, so each question appears at most once in an attempt.
            var selectedQuestions = allQuestions
                .OrderBy(_ => random.Next())
                .Take(definition.ExamQuestionCount)
                .ToList();

            // Determine attempt number (count existing written exams + 1)
            var attemptNumber = certificate.Exams
                .Count(e => e.ExamType == CertificationExamType.Written && !e.DeletedAt.HasValue) + 1;

            // Serialize question IDs for the exam
            var questionIdsJson = JsonSerializer.Serialize(selectedQuestions.Select((q, index) => new
            {
                QuestionId = q.Id,
                DisplayOrder = index + 1,
                QuestionText = q.QuestionText,
                QuestionType = q.QuestionType.ToString(),
                Options = q.OptionsJson,
                CorrectAnswer = q.CorrectAnswerJson,
                Points = q.Points
            }).ToList());

            // Determine timer settings
            int? timeLimitMinutes = command.IsTimed ? DefaultTimeLimitMinutes : null;

            // Create exam entity
            var exam = CertificationExam.StartWrittenExam(
                certificate.Id,
                userId,
                questionIdsJson,
                definition.ExamQuestionCount,
                definition.PassingScoreWritten,
                attemptNumber,
                timeLimitMinutes,
                command.IpAddress,
                command.UserAgent);

            // The exam holds the selection as JSON with DisplayOrder 1..n, text, options, correct
            // answer and points. Its attempt number is every non-deleted written exam already on
            // the certificate, including one just abandoned, plus one; two earlier attempts make
            // this attempt 3.
            _context.CertificationExams.Add(exam);
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Started written exam {ExamId} for certificate {CertificateId}, attempt #{AttemptNumber}, timed: {IsTimed}",
                exam.Id, command.CertificateId, attemptNumber, command.IsTimed);

            // Build question DTOs (only return question text and options, not correct answers)
            var questionDtos = selectedQuestions.Select((q, index) =>
            {
                // A JSON null in OptionsJson yields an empty option list. Each option id is taken
                // from Id, else OptionId, else an empty string.
                var rawOptions = JsonSerializer.Deserialize<List<RawAnswerOption>>(q.OptionsJson) ?? new();
                // QuestionNumber follows the shuffled order, so question 1 here matches
                // DisplayOrder 1 in the stored JSON.
                return new ExamQuestionDto
                {
                    Id = q.Id,
                    QuestionNumber = index + 1,
                    TotalQuestions = selectedQuestions.Count,
                    QuestionText = q.QuestionText,
                    QuestionType = q.QuestionType.ToString(),
                    Options = rawOptions.Select(o => new ExamAnswerOptionDto
                    {
                        OptionId = o.Id ?? o.OptionId ?? "",
                        Text = o.Text ?? "",
                        ImageUrl = o.ImageUrl
                    }).ToList(),
                    ImageUrl = q.ImageUrl,
                    AudioUrl = q.AudioUrl,
                    Points = q.Points
                };
            }).ToList();

            // TotalQuestions equals the number of questions returned, because the bank check
            // guaranteed enough to take.
            return new StartWrittenExamResult
            {
                Success = true,
                ExamId = exam.Id,
                Questions = questionDtos,
                TimeLimitMinutes = timeLimitMinutes ?? 0,
                TotalQuestions = definition.ExamQuestionCount,
                PassingScore = definition.PassingScoreWritten,
                AttemptNumber = attemptNumber,
                StartedAt = exam.StartedAt
            };
        }
        catch (Exception ex)
        {
            // Any exception, including a failed save, is logged and turned into a generic failure
            // rather than rethrown; an abandon already saved above stays saved.
            _logger.LogError(ex, "Error starting written exam for certificate {CertificateId}", command.CertificateId);
            return new StartWrittenExamResult
            {
                Success = false,
                ErrorMessage = "An error occurred while starting the exam"
            };
        }
    }

    /// <summary>
    /// Temporary model for deserializing the options JSON stored in question bank.
    /// </summary>
    private class RawAnswerOption
    {
        /// <summary>
        /// Reading both Id and OptionId lets options whose JSON names the identifier either way
        /// deserialize; Id wins when both are present.
        /// </summary>
        public string? Id { get; set; }
        public string? OptionId { get; set; }
        public string? Text { get; set; }
        public string? ImageUrl { get; set; }
    }
}
