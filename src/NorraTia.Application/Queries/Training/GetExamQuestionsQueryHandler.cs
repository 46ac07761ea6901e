/*
 * Builds a new exam session for one of the current user's certificates. It loads the certificate
 * with its certification definition and reads the active question bank entries for that
 * definition. It asks the adaptive difficulty service which questions to use, and picks at random
 * if that service throws. Each chosen question becomes a DTO with shuffled, lettered options and
 * an empty answer state. One Random instance drives every shuffle, so a given seed replays the
 * same order for the same inputs. Null is returned for an anonymous user, an unknown certificate
 * or an empty question pool.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Application.DTOs.Training;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;
using NorraTia.Application.Interfaces;

namespace NorraTia.Application.Queries.Training;

/// <summary>
/// Handler for GetExamQuestionsQuery
/// Retrieves exam questions from the certification question bank for a user's certification
/// </summary>
public class GetExamQuestionsQueryHandler : IQueryHandler<GetExamQuestionsQuery, ExamSessionDto?>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly IAdaptiveDifficultyService _adaptiveDifficultyService;
    private readonly ILogger<GetExamQuestionsQueryHandler> _logger;

    public GetExamQuestionsQueryHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        IAdaptiveDifficultyService adaptiveDifficultyService,
        ILogger<GetExamQuestionsQueryHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _adaptiveDifficultyService = adaptiveDifficultyService;
        _logger = logger;
    }

    public async Task<ExamSessionDto?> HandleAsync(
        GetExamQuestionsQuery query,
        CancellationToken cancellationToken = default)
    {
        var userId = _currentUserService.UserId;
        // An empty user id counts as no signed-in user and ends the call with null before any
        // database work.
        if (userId == Guid.Empty)
        {
            return null;
        }

        // Get the user's certificate with certification definition
        var certificate = await _context.Certificates
            .Include(c => c.CertificationDefinition)
            .Where(c => c.Id == query.CertificateId && c.UserId == userId && c.DeletedAt == null)
            .FirstOrDefaultAsync(cancellationToken);

        // The lookup matched both the requested id and the current user and excluded soft-deleted
        // rows, so another user's certificate id also ends here with null rather than an error.
        if (certificate == null)
        {
            return null;
        }

        // The exam type text is parsed case-insensitively, so "practical" maps to Practical, and
        // any unparseable value becomes Written; only Practical selects the practical passing
        // score.
        var certDef = certificate.CertificationDefinition;

        // Determine exam type
        var examType = Enum.TryParse<CertificationExamType>(query.ExamType, true, out var parsedType)
            ? parsedType
            : CertificationExamType.Written;

        // Get passing score
        var passingScore = examType == CertificationExamType.Practical 
            ? certDef.PassingScorePractical 
            : certDef.PassingScoreWritten;

        // Query active exam questions from question bank
        var questionsQuery = _context.CertificationQuestionBanks
            .Where(q => q.CertificationDefinitionId == certDef.Id &&
                        q.IsActive &&
                        q.DeletedAt == null &&
                        q.ExamType == Domain.Enums.QuestionExamType.WrittenExam);

        // Apply era filter
        if (!string.IsNullOrWhiteSpace(query.Era))
        {
            // Questions with no era are kept under any era filter, so filtering by one era still
            // includes the era-neutral questions.
            questionsQuery = questionsQuery.Where(q => q.Era == null || q.Era == query.Era);
        }

        // Get all questions matching criteria
        var allQuestions = await questionsQuery.ToListAsync(cancellationToken);

        // No matching questions gives null rather than a session with zero questions.
        if (!allQuestions.Any())
        {
            return null;
        }

        // Deterministic seeding for reproducible results if requested
        var random = query.RandomSeed.HasValue ? new Random(query.RandomSeed.Value) : new Random();

        // Adaptive question selection based on user's weak categories
        List<CertificationQuestionBank> selectedQuestions;
        try
        {
            var candidates = allQuestions.Select(q => new AdaptiveQuestionCandidate
            {
                QuestionId = q.Id,
                Difficulty = q.Difficulty,
                Category = q.Category,
                TimesUsed = q.TimesUsed,
                TimesCorrect = q.TimesCorrect
            }).ToList();

            // The service receives the whole pool and the definition's ExamQuestionCount. The
            // exam's size is the number of returned ids that match pool entries, because ids
            // outside the pool are dropped by the filter below.
            var rankedIds = await _adaptiveDifficultyService.SelectAdaptiveQuestionsAsync(
                userId, certDef.Id, candidates, certDef.ExamQuestionCount, cancellationToken);

            // The service's ranking order is not kept: the ids only mark which questions are in,
            // and those questions are then shuffled.
            var idSet = new HashSet<Guid>(rankedIds);
            selectedQuestions = allQuestions
                .Where(q => idSet.Contains(q.Id))
                .OrderBy(_ => random.Next()) // Slight randomization within adaptive loadout
                .ToList();

            // Runs only after selection has succeeded; if this call throws, the catch block
            // replaces the adaptive selection with the random one.
            await _adaptiveDifficultyService.StartSessionAsync(userId, certDef.Id, cancellationToken);

            _logger.LogInformation(
                "Adaptive question selection for user {UserId}, cert {CertCode}: {Count} questions selected",
                userId, certDef.Code, selectedQuestions.Count);
        }
        catch (Exception adaptiveEx)
        {
            _logger.LogWarning(adaptiveEx, "Adaptive selection failed, falling back to random for user {UserId}", userId);
            // Shuffles the whole pool and takes ExamQuestionCount questions, or every question if
            // the pool is smaller; for example, a pool of 40 with a count of 25 yields 25
            // questions.
            selectedQuestions = allQuestions
                .OrderBy(_ => random.Next())
                .Take(certDef.ExamQuestionCount)
                .ToList();
        }

        // Build exam session
        var session = new ExamSessionDto
        {
            ExamId = Guid.NewGuid(),
            CertificateId = certificate.Id,
            CertificationCode = certDef.Code,
            CertificationName = certDef.Name,
            ExamType = examType.ToString(),
            StartedAt = DateTime.UtcNow,
            TimeLimitMinutes = null, // No time limit for now
            TotalQuestions = selectedQuestions.Count,
            QuestionsAnswered = 0,
            QuestionsFlagged = 0,
            PassingScore = passingScore,
            CurrentQuestionIndex = 0
        };

        // Transform and add questions
        var questionNumber = 1;
        // Question numbers are 1-based and follow the shuffled order, and every question DTO also
        // carries the total count.
        foreach (var dbQuestion in selectedQuestions)
        {
            // Build options with randomized order
            var options = new List<ExamAnswerOptionDto>();
            if (!string.IsNullOrWhiteSpace(dbQuestion.OptionsJson))
            {
                // Any failure while parsing leaves this question with an empty option list instead
                // of failing the whole exam.
                try
                {
                    // OptionsJson must hold a JSON array of strings; a JSON null gives no options.
                    var optionsList = System.Text.Json.JsonSerializer.Deserialize<List<string>>(dbQuestion.OptionsJson) ?? new List<string>();
                    // Options are shuffled with the same Random and then lettered by their new
                    // position, so the first shuffled option is always "A" and the next "B". The
                    // letter does not show the option's place in the stored JSON.
                    var shuffledOptions = optionsList.OrderBy(_ => random.Next()).ToList();
                    
                    for (int i = 0; i < shuffledOptions.Count; i++)
                    {
                        options.Add(new ExamAnswerOptionDto
                        {
                            OptionId = ((char)('A' + i)).ToString(),
                            Text = shuffledOptions[i]
                        });
                    }
                }
                catch
                {
                    // If options parsing fails, create empty options list
                    options = new List<ExamAnswerOptionDto>();
                }
            }

            session.Questions.Add(new ExamQuestionDto
            {
                Id = dbQuestion.Id,
                QuestionNumber = questionNumber,
                TotalQuestions = selectedQuestions.Count,
                QuestionText = dbQuestion.QuestionText,
                QuestionType = dbQuestion.QuestionType.ToString(),
                Category = dbQuestion.Category,
                Difficulty = dbQuestion.Difficulty.ToString(),
                Era = dbQuestion.Era,
                Options = options,
                ImageUrl = dbQuestion.ImageUrl,
                AudioUrl = dbQuestion.AudioUrl,
                Points = dbQuestion.Points,
                AverageTimeSeconds = dbQuestion.AverageTimeSeconds,
                IsAnswered = false,
                IsFlagged = false
            });

            // Initialize answer state
            session.AnswerStates[questionNumber - 1] = new ExamAnswerStateDto
            {
                QuestionId = dbQuestion.Id,
                SelectedAnswerJson = null,
                IsFlagged = false,
                TimeSpentSeconds = 0
            };

            // The answer state was stored under questionNumber - 1, the question's zero-based
            // position in Questions, so the counter must advance only after both have been added.
            questionNumber++;
        }

        return session;
    }
}
