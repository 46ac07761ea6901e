/*
 * Looks up one active, non-deleted certification module by id or upper-cased code and builds a
 * ModuleContentDto for the training player. It copies the module's fields and parses the
 * objectives JSON. On request it adds knowledge check questions, taken from the question bank or,
 * if the bank yields none, from the knowledgeChecks array in the document content JSON. For a
 * signed-in user it finds a certificate they own and attaches their progress on this module. On
 * request it also adds the previous and next modules by sequence within the same certification
 * definition.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Training;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;
using System.Security.Cryptography;

namespace NorraTia.Application.Queries.Training;

/// <summary>
/// Gets full module content for the training player.
/// Includes transcript, objectives, knowledge checks, and user progress.
/// </summary>
public class GetModuleContentQueryHandler : IQueryHandler<GetModuleContentQuery, ModuleContentDto>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;

    public GetModuleContentQueryHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService)
    {
        _context = context;
        _currentUserService = currentUserService;
    }

    /// <summary>
    /// Returns null when the query has neither an id nor a usable code, or when no active module
    /// matches. Otherwise it returns a DTO whose optional sections stay unset when they were not
    /// requested or could not be resolved.
    /// </summary>
    public async Task<ModuleContentDto?> HandleAsync(
        GetModuleContentQuery query,
        CancellationToken cancellationToken = default)
    {
        // An empty Guid here means no signed-in user, and the progress section is then skipped
        // entirely.
        var userId = _currentUserService.UserId;

        // Find module by ID or code
        var modulesQuery = _context.CertificationModules
            .Where(m => m.IsActive && m.DeletedAt == null);

        // The id takes precedence: when both an id and a code are supplied, the code is ignored.
        if (query.ModuleId != Guid.Empty)
        {
            modulesQuery = modulesQuery.Where(m => m.Id == query.ModuleId);
        }
        else if (!string.IsNullOrWhiteSpace(query.ModuleCode))
        {
            // Only the input is upper-cased, so "ab-101" matches a stored "AB-101" but not a
            // stored lower-case code.
            var codeUpper = query.ModuleCode.ToUpperInvariant();
            modulesQuery = modulesQuery.Where(m => m.ModuleCode == codeUpper);
        }
        else
        {
            return null;
        }

        var module = await modulesQuery.FirstOrDefaultAsync(cancellationToken);
        if (module == null) return null;

        // Build response
        var result = new ModuleContentDto
        {
            Id = module.Id,
            CertificationDefinitionId = module.CertificationDefinitionId,
            ModuleCode = module.ModuleCode,
            Title = module.Title,
            Description = module.Description,
            ContentType = module.ContentType.ToString(),
            ContentUrl = module.ContentUrl,
            DurationMinutes = module.DurationMinutes,
            SequenceOrder = module.SequenceOrder,
            Era = module.Era,
            ThumbnailUrl = module.ThumbnailUrl,
            IsRequired = module.IsRequired,
            TranscriptJson = module.TranscriptJson,
            ObjectivesJson = module.ObjectivesJson,
            DocumentContentJson = module.DocumentContentJson,
            ContentSchemaVersion = module.ContentSchemaVersion,
            VideoScriptJson = module.VideoScriptJson,
            IsMicrolearning = module.IsMicrolearning
        };

        // Parse objectives
        if (!string.IsNullOrWhiteSpace(module.ObjectivesJson))
        {
            try
            {
                // Objectives must be a JSON array of strings, and a JSON null literal yields an
                // empty list.
                result.Objectives = JsonSerializer.Deserialize<List<string>>(module.ObjectivesJson) ?? new();
            }
            catch
            {
                // Malformed objectives give an empty list instead of failing the request. Blank
                // ObjectivesJson skips this block and leaves Objectives at its DTO default.
                result.Objectives = new List<string>();
            }
        }

        // Load knowledge check questions
        if (query.IncludeKnowledgeCheck)
        {
            // First try the DB
            var dbQuestions = await _context.CertificationQuestionBanks
                .Where(q => q.ModuleId == module.Id && q.IsActive
                         && q.DeletedAt == null && q.ExamType == QuestionExamType.KnowledgeCheck)
                .OrderBy(q => q.CreatedAt)
                .ToListAsync(cancellationToken);

            // DisplayOrder is renumbered 1, 2, 3… following CreatedAt order rather than using any
            // stored order.
            var kcOrder = 1;
            foreach (var q in dbQuestions)
            {
                var kcDto = new KnowledgeCheckQuestionDto
                {
                    Id = q.Id,
                    QuestionText = q.QuestionText,
                    QuestionType = q.QuestionType.ToString(),
                    OptionsJson = q.OptionsJson,
                    ImageUrl = q.ImageUrl,
                    Points = q.Points,
                    DisplayOrder = kcOrder++
                };

                // Parse options list
                if (!string.IsNullOrWhiteSpace(q.OptionsJson))
                {
                    try
                    {
                        // Options are parsed before the correct answer because matching an answer
                        // by text needs this list.
                        kcDto.Options = JsonSerializer.Deserialize<List<string>>(q.OptionsJson) ?? new();
                    }
                    catch
                    {
                        kcDto.Options = new List<string>();
                    }
                }

                // Parse correct answer
                if (!string.IsNullOrWhiteSpace(q.CorrectAnswerJson))
                {
                    try
                    {
                        // Two answer shapes are accepted. {"index": 2} is used as-is, and
                        // {"answer": "Paris"} is looked up in the options. Any parse or type error
                        // is swallowed and leaves CorrectAnswerIndex unset.
                        var answer = JsonDocument.Parse(q.CorrectAnswerJson).RootElement;
                        if (answer.TryGetProperty("index", out var idx))
                        {
                            kcDto.CorrectAnswerIndex = idx.GetInt32();
                        }
                        else if (answer.TryGetProperty("answer", out var ans))
                        {
                            // A non-string answer is matched by its raw JSON text, so a numeric
                            // answer 3 is compared as "3".
                            var answerText = ans.ValueKind == JsonValueKind.String
                                ? ans.GetString()
                                : ans.ToString();
                            if (answerText != null && kcDto.Options.Any())
                            {
                                // The text match ignores case: with options ["London", "paris"],
                                // the answer "Paris" gives index 1.
                                var idx2 = kcDto.Options.FindIndex(o =>
                                    o.Equals(answerText, StringComparison.OrdinalIgnoreCase));
                                // If no option matches, CorrectAnswerIndex stays unset and the
                                // question is still added.
                                if (idx2 >= 0) kcDto.CorrectAnswerIndex = idx2;
                            }
                        }
                    }
                    catch { }
                }

                result.KnowledgeCheckQuestions.Add(kcDto);
            }

            // If no DB questions, extract from DocumentContentJson knowledgeChecks
            if (!result.KnowledgeCheckQuestions.Any()
                && !string.IsNullOrWhiteSpace(module.DocumentContentJson))
            {
                // This fallback runs only when the bank returned zero questions. One try block
                // covers the whole loop, so an error at the third entry keeps the first two and
                // drops the rest.
                try
                {
                    var contentDoc = JsonDocument.Parse(module.DocumentContentJson);
                    if (contentDoc.RootElement.TryGetProperty("knowledgeChecks", out var kcJson))
                    {
                        var jsonOrder = 1;
                        foreach (var kc in kcJson.EnumerateArray())
                        {
                            // The "id" property must be a JSON string. Any other kind throws,
                            // which ends the extraction through the surrounding catch.
                            var kcId = kc.TryGetProperty("id", out var idProp) ? idProp.GetString() : null;
                            // "question" is required: GetProperty throws when it is missing, which
                            // also ends the extraction.
                            var question = kc.GetProperty("question").GetString() ?? "";
                            // Ids are derived deterministically, so the same module and entry give
                            // the same Guid on every request. An entry without an id uses its
                            // position, so the third entry hashes "q3".
                            var stableId = kcId != null
                                ? GenerateStableGuid(module.Id, kcId)
                                : GenerateStableGuid(module.Id, $"q{jsonOrder}");

                            // Defaults are the "multiple-choice" type (mapped to SingleChoice) and
                            // 10 points. DisplayOrder counts every entry reached, including those
                            // without an id.
                            var kcDto = new KnowledgeCheckQuestionDto
                            {
                                Id = stableId,
                                QuestionText = question,
                                QuestionType = MapQuestionType(kc.TryGetProperty("questionType", out var qt)
                                    ? qt.GetString() : "multiple-choice"),
                                Points = kc.TryGetProperty("points", out var pts) ? pts.GetInt32() : 10,
                                DisplayOrder = jsonOrder++
                            };

                            // Parse options
                            if (kc.TryGetProperty("options", out var opts))
                            {
                                // Null option values become empty strings so that option positions
                                // still line up with answer indexes.
                                kcDto.Options = opts.EnumerateArray()
                                    .Select(o => o.GetString() ?? "")
                                    .ToList();
                                // OptionsJson is rebuilt from the parsed list so these questions
                                // carry both forms, as bank questions do.
                                kcDto.OptionsJson = JsonSerializer.Serialize(kcDto.Options);
                            }

                            // Parse correct answer
                            if (kc.TryGetProperty("correctAnswer", out var ca))
                            {
                                // Unlike bank answers, correctAnswer here must be a JSON number
                                // holding the option index. Anything else throws and ends the
                                // extraction.
                                kcDto.CorrectAnswerIndex = ca.GetInt32();
                            }

                            result.KnowledgeCheckQuestions.Add(kcDto);
                        }
                    }
                }
                catch { }
            }
        }

        // Load user progress if authenticated
        if (userId != Guid.Empty)
        {
            var certificateId = query.CertificateId;

            // If no cert ID passed, find the user's cert for this module's defn
            if (certificateId == null || certificateId == Guid.Empty)
            {
                // Without a certificate id, the user's first non-deleted certificate for the
                // module's definition is used. No ordering is applied, so with several such
                // certificates the choice is left to the database.
                certificateId = await _context.Certificates
                    .Where(c => c.UserId == userId
                             && c.CertificationDefinitionId == module.CertificationDefinitionId
                             && c.DeletedAt == null)
                    .Select(c => (Guid?)c.Id)
                    .FirstOrDefaultAsync(cancellationToken);
            }
            else
            {
                // The requested id counts only if that certificate belongs to the current user.
                // Otherwise certificateId becomes null and no progress is attached.
                var requestedCertificateId = certificateId.Value;
                certificateId = await _context.Certificates
                    .Where(c => c.Id == requestedCertificateId
                             && c.UserId == userId)
                    .Select(c => (Guid?)c.Id)
                    .FirstOrDefaultAsync(cancellationToken);
            }

            if (certificateId.HasValue)
            {
                // Progress is keyed by certificate and module together, so the same module studied
                // under another certificate is not picked up.
                var progress = await _context.ModuleProgresses
                    .Where(mp => mp.CertificateId == certificateId.Value
                              && mp.ModuleId == module.Id
                              && mp.DeletedAt == null)
                    .FirstOrDefaultAsync(cancellationToken);

                // A user who has never opened the module has no progress row, so UserProgress
                // stays unset.
                if (progress != null)
                {
                    result.UserProgress = new ModuleUserProgressDto
                    {
                        Id = progress.Id,
                        Status = progress.Status.ToString(),
                        StartedAt = progress.StartedAt,
                        CompletedAt = progress.CompletedAt,
                        LastAccessedAt = progress.LastAccessedAt,
                        TimeSpentSeconds = progress.TimeSpentSeconds,
                        VideoPositionSeconds = progress.VideoPositionSeconds,
                        VideoCompletionPercent = progress.VideoCompletionPercent,
                        KnowledgeCheckAttempts = progress.KnowledgeCheckAttempts,
                        KnowledgeCheckScore = progress.KnowledgeCheckScore,
                        UserNotesJson = progress.UserNotesJson,
                        BookmarksJson = progress.BookmarksJson
                    };
                }
            }
        }

        // Load navigation (prev/next in same path)
        if (query.IncludeNavigation)
        {
            // Siblings use the same active and non-deleted filters as the module lookup, so the
            // current module is normally among them.
            var siblings = await _context.CertificationModules
                .Where(m => m.CertificationDefinitionId == module.CertificationDefinitionId
                         && m.IsActive && m.DeletedAt == null)
                .OrderBy(m => m.SequenceOrder)
                .Select(m => new { m.Id, m.ModuleCode, m.Title, m.SequenceOrder })
                .ToListAsync(cancellationToken);

            // If the current module were absent, the index would be -1: no previous module would
            // be set, and the first sibling would become next.
            var currentIdx = siblings.FindIndex(m => m.Id == module.Id);
            // The first module in sequence has no previous module.
            if (currentIdx > 0)
            {
                var prev = siblings[currentIdx - 1];
                result.PreviousModule = new ModuleNavigationDto
                {
                    Id = prev.Id,
                    ModuleCode = prev.ModuleCode,
                    Title = prev.Title,
                    SequenceOrder = prev.SequenceOrder
                };
            }
            // With three siblings and the current module at index 2, this check fails and no next
            // module is set.
            if (currentIdx < siblings.Count - 1)
            {
                var next = siblings[currentIdx + 1];
                result.NextModule = new ModuleNavigationDto
                {
                    Id = next.Id,
                    ModuleCode = next.ModuleCode,
                    Title = next.Title,
                    SequenceOrder = next.SequenceOrder
                };
            }
        }

        return result;
    }

    /// <summary>
    /// Matching ignores case, so "True-False" works. Note that "multi-select" maps to
    /// MultipleChoice while "multiple-choice" maps to SingleChoice, and null or unknown types fall
    /// back to SingleChoice.
    /// </summary>
    private static string MapQuestionType(string? jsonType) => jsonType?.ToLowerInvariant() switch
    {
        "multiple-choice" => "SingleChoice",
        "true-false" => "TrueFalse",
        "multi-select" => "MultipleChoice",
        _ => "SingleChoice"
    };

    /// <summary>
    /// Hashes the module id and the question key into a repeatable Guid. MD5 output is 16 bytes,
    /// exactly what the Guid constructor needs, and no version bits are set on the result.
    /// </summary>
    private static Guid GenerateStableGuid(Guid moduleId, string questionId)
    {
        using var md5 = MD5.Create();
        // The module Guid is formatted in its default hyphenated form, so the input looks like
        // "<module-guid>:q1".
        var input = $"{moduleId}:{questionId}";
        var hash = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(input));
        return new Guid(hash);
    }
}
