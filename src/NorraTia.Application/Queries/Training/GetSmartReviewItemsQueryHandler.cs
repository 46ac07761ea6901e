/*
 * Builds a review quiz for the signed-in user from training modules they have passed or completed.
 * HandleAsync loads up to 30 such progress records, oldest completion first, turns the days since
 * completion into a stepped memory-strength score, and keeps only modules scoring below 80. For
 * each kept module it takes one random question from the module's knowledge-check JSON. When none
 * parse, it builds a fixed recall question from the module code and title instead. Each item gets
 * a new Id, a category, the strength and the source ids, and collection stops once MaxItems items
 * exist. Any failure is logged, and the items gathered so far are returned.
 */
using System.Text.Json;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Training;

public class GetSmartReviewItemsQueryHandler : IQueryHandler<GetSmartReviewItemsQuery, SmartReviewDto>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<GetSmartReviewItemsQueryHandler> _logger;

    public GetSmartReviewItemsQueryHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<GetSmartReviewItemsQueryHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<SmartReviewDto> HandleAsync(GetSmartReviewItemsQuery query, CancellationToken cancellationToken = default)
    {
        var userId = _currentUserService.UserId;
        
        // When the current user id is Guid.Empty the handler logs a warning and returns an empty
        // list without touching the database.
        if (userId == Guid.Empty)
        {
            _logger.LogWarning("GetSmartReviewItems: User not authenticated");
            return new SmartReviewDto { Items = new List<ReviewItemDto>() };
        }

        // Created before the try block so that items added before an exception are still returned.
        var result = new SmartReviewDto { Items = new List<ReviewItemDto>() };

        try
        {
            // Get user's completed/passed module progress records
            var completedModules = await _context.ModuleProgresses
                .Include(mp => mp.Module)
                    .ThenInclude(m => m.CertificationDefinition)
                .Include(mp => mp.Certificate)
                .Where(mp => mp.UserId == userId && 
                            ((int)mp.Status == (int)ModuleProgressStatus.Passed || (int)mp.Status == (int)ModuleProgressStatus.Completed) &&
                            mp.DeletedAt == null &&
                            mp.CompletedAt != null)
                .OrderBy(mp => mp.CompletedAt) // Prioritize older modules (spaced repetition)
                .Take(30) // Get more than we need so we can select best items
                .ToListAsync(cancellationToken);

            foreach (var moduleProgress in completedModules)
            {
                var module = moduleProgress.Module;
                // A progress row whose Module did not load is skipped.
                if (module == null) continue;

                // Calculate days since completion for spaced repetition prioritization
                var daysSinceComplete = (DateTime.UtcNow - (moduleProgress.CompletedAt ?? DateTime.UtcNow)).TotalDays;
                
                // Calculate memory strength (0-100%)
                var memoryStrength = CalculateMemoryStrength(daysSinceComplete);
                
                // Only include items that need review (strength < 80%)
                if (memoryStrength >= 80)
                    continue;

                // Parse knowledge check questions from module
                var questions = ParseKnowledgeCheckQuestions(module.KnowledgeCheckJson);
                
                // Example: a module finished 10 days ago scores 65, passes the below-80 test and
                // reaches this point, while anything finished within 7 days scores 80 or more and
                // was skipped above. The CompletedAt fallback would give 0 days, but loaded rows
                // always have CompletedAt because the query requires it.
                if (questions.Count > 0)
                {
                    // Pick a random question from this module
                    var question = questions[Random.Shared.Next(questions.Count)];
                    // The question list is parsed fresh for each module, so overwriting the chosen
                    // item's fields affects no other module, and the new Id tells items in this
                    // response apart.
                    question.Id = Guid.NewGuid();
                    question.Category = module.CertificationDefinition?.Name ?? "Training";
                    question.Strength = memoryStrength;
                    question.ModuleId = moduleProgress.ModuleId;
                    question.CertificateId = moduleProgress.CertificateId;
                    
                    result.Items.Add(question);
                }
                else
                {
                    // No structured questions available - generate a simple recall item
                    result.Items.Add(new ReviewItemDto
                    {
                        Id = Guid.NewGuid(),
                        Category = module.CertificationDefinition?.Name ?? "Training",
                        Question = $"What is a key concept from '{module.Title}'?",
                        CorrectAnswer = GetModuleKeyConcept(module.ModuleCode, module.Title),
                        WrongAnswers = GenerateDistractors(module.ModuleCode),
                        Explanation = $"This concept is covered in the {module.Title} module.",
                        Strength = memoryStrength,
                        ModuleId = moduleProgress.ModuleId,
                        CertificateId = moduleProgress.CertificateId
                    });
                }

                // The check runs after adding, so one item is still added when MaxItems is zero or
                // negative. The loop can also end with fewer items simply because the 30
                // candidates run out.
                if (result.Items.Count >= query.MaxItems)
                    break;
            }
        }
        catch (Exception ex)
        {
            // Errors are logged and not rethrown, so the caller receives whatever was collected
            // before the failure, possibly nothing.
            _logger.LogError(ex, "Error loading smart review items for user {UserId}", userId);
        }

        return result;
    }

    /// <summary>
    /// Deserializes knowledge-check JSON into review items that still lack Id, category, strength
    /// and module ids, which HandleAsync fills in. System.Text.Json matches property names
    /// case-sensitively by default, so the keys must read QuestionText, Options, Text, IsCorrect
    /// and Explanation. Blank input, a JSON null or malformed JSON yields an empty list, which
    /// makes the caller fall back to its generic recall item.
    /// </summary>
    private List<ReviewItemDto> ParseKnowledgeCheckQuestions(string? knowledgeCheckJson)
    {
        var questions = new List<ReviewItemDto>();
        
        if (string.IsNullOrWhiteSpace(knowledgeCheckJson))
            return questions;

        try
        {
            var parsed = JsonSerializer.Deserialize<List<KnowledgeCheckQuestion>>(knowledgeCheckJson);
            if (parsed == null) return questions;

            foreach (var q in parsed)
            {
                // Find the correct answer
                var correctOption = q.Options?.FirstOrDefault(o => o.IsCorrect);
                // Questions with no option marked correct are dropped. If several options are
                // marked correct, only the first is used as the answer, and the others are also
                // left out of the wrong answers.
                if (correctOption == null) continue;

                // Get wrong answers
                var wrongAnswers = q.Options?
                    .Where(o => !o.IsCorrect)
                    .Select(o => o.Text ?? "")
                    .ToList() ?? new List<string>();

                questions.Add(new ReviewItemDto
                {
                    Question = q.QuestionText ?? "",
                    CorrectAnswer = correctOption.Text ?? "",
                    WrongAnswers = wrongAnswers,
                    Explanation = q.Explanation ?? "This was covered in the module content."
                });
            }
        }
        catch (JsonException ex)
        {
            // Deserialization fails before any item is added, so a parse error leaves the list
            // empty. Exception types other than JsonException reach the catch in HandleAsync.
            _logger.LogWarning(ex, "Failed to parse knowledge check JSON");
        }

        return questions;
    }

    /// <summary>
    /// Maps days since completion to a stepped score, where each band's upper bound is inclusive:
    /// 7.0 days gives 80, 7.1 days gives 65, and anything past 60 days bottoms out at 20.
    /// </summary>
    private static int CalculateMemoryStrength(double daysSinceComplete)
    {
        // Simple decay model based on spaced repetition principles
        return daysSinceComplete switch
        {
            <= 1 => 100,
            <= 3 => 90,
            <= 7 => 80,
            <= 14 => 65,
            <= 30 => 50,
            <= 60 => 35,
            _ => 20
        };
    }

    /// <summary>
    /// Tests the upper-cased code for each listed fragment in order and returns the phrase of the
    /// first match, so a code containing both HO and DCC gets the HO phrase. With no match it
    /// returns a phrase built from the title.
    /// </summary>
    private static string GetModuleKeyConcept(string moduleCode, string moduleTitle)
    {
        // Generate a memorable key concept based on module code
        // This is a fallback when no structured questions exist
        var code = moduleCode.ToUpperInvariant();
        
        if (code.Contains("HO")) return "Understanding HO scale proportions (1:87)";
        if (code.Contains("N-")) return "Mastering N scale detail work (1:160)";
        if (code.Contains("O-")) return "Working with O scale components (1:48)";
        if (code.Contains("DCC")) return "Digital Command Control fundamentals";
        if (code.Contains("SCN")) return "Realistic scenery techniques";
        if (code.Contains("TRK")) return "Track laying and geometry principles";
        if (code.Contains("SIG")) return "Signal aspects and indications";
        if (code.Contains("OPS")) return "Prototype operations procedures";
        
        return $"Key concepts from {moduleTitle}";
    }

    /// <summary>
    /// Returns the same three fixed wrong answers on every call.
    /// </summary>
    private static List<string> GenerateDistractors(string? moduleCode)
    {
        // Generate generic distractors
        return new List<string>
        {
            "Basic material selection",
            "Standard assembly techniques",
            "General maintenance procedures"
        };
    }

    // Internal class for parsing knowledge check JSON
    private class KnowledgeCheckQuestion
    {
        /// <summary>
        /// Shape of one stored knowledge-check question. Every member is optional, and
        /// ParseKnowledgeCheckQuestions substitutes defaults for missing text.
        /// </summary>
        public string? QuestionText { get; set; }
        public List<KnowledgeCheckOption>? Options { get; set; }
        public string? Explanation { get; set; }
    }

    /// <summary>
    /// One answer choice, where IsCorrect is false when the JSON omits it.
    /// </summary>
    private class KnowledgeCheckOption
    {
        public string? Text { get; set; }
        public bool IsCorrect { get; set; }
    }
}
