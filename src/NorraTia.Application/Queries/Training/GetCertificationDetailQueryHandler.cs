/*
 * Looks up one active, non-deleted certification definition, by id or else by code, and maps it to
 * a detail DTO. Only its active, non-deleted modules are loaded, and they are listed in sequence
 * order. When progress is requested and a current user id is set, the handler loads that user's
 * certificate and module progress rows. It attaches a progress summary to each matching module and
 * works out completion counts and exam pass flags. Null comes back when no lookup criteria are
 * given or no definition matches.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Training;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Training;

/// <summary>
/// Handles retrieval of full certification detail including modules,
/// exam configuration, prerequisites, and optional per-user progress.
/// </summary>
public class GetCertificationDetailQueryHandler : IQueryHandler<GetCertificationDetailQuery, CertificationDetailDto?>
{
    /// <summary>
    /// Both dependencies are injected once and read only inside HandleAsync.
    /// </summary>
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;

    public GetCertificationDetailQueryHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService)
    {
        _context = context;
        _currentUserService = currentUserService;
    }

    public async Task<CertificationDetailDto?> HandleAsync(
        GetCertificationDetailQuery query,
        CancellationToken cancellationToken = default)
    {
        // Guid.Empty here means there is no current user, and the progress section further down is
        // skipped.
        var userId = _currentUserService.UserId;

        // ---------------------------------------------------------------
        // 1. Load the certification definition with modules
        // ---------------------------------------------------------------
        var certificationQuery = _context.CertificationDefinitions
            .Where(c => c.IsActive && c.DeletedAt == null);

        // A non-empty id takes priority, so a code supplied alongside it is ignored.
        if (query.CertificationId != Guid.Empty)
        {
            certificationQuery = certificationQuery.Where(c => c.Id == query.CertificationId);
        }
        else if (!string.IsNullOrWhiteSpace(query.Code))
        {
            // The comparison is exact against the upper-cased input, so "abc1" and "ABC1" both
            // look for a stored code of "ABC1".
            var codeUpper = query.Code.ToUpperInvariant();
            certificationQuery = certificationQuery.Where(c => c.Code == codeUpper);
        }
        else
        {
            return null; // no lookup criteria provided
        }

        // The filtered Include loads only active, non-deleted modules, so inactive ones never
        // reach the DTO or the progress counts below.
        var certification = await certificationQuery
            .Include(c => c.Modules.Where(m => m.IsActive && m.DeletedAt == null))
            .FirstOrDefaultAsync(cancellationToken);

        // An unknown, inactive or deleted definition gives the same null as missing criteria, so
        // callers cannot tell these cases apart.
        if (certification == null)
            return null;

        // ---------------------------------------------------------------
        // 2. Map to detail DTO
        // ---------------------------------------------------------------
        var result = new CertificationDetailDto
        {
            Id = certification.Id,
            Code = certification.Code,
            Name = certification.Name,
            Description = certification.Description,
            Category = certification.Category.ToString(),
            Department = certification.Department,
            School = certification.School,
            EstimatedHours = certification.EstimatedHours,

            ExamQuestionCount = certification.ExamQuestionCount,
            PassingScoreWritten = certification.PassingScoreWritten,
            PassingScorePractical = certification.PassingScorePractical,

            MinimumHoursRequired = certification.MinimumHoursRequired,
            MinimumSuccessRate = certification.MinimumSuccessRate,
            CertifiedMultiplier = certification.CertifiedMultiplier,
            SeniorMultiplier = certification.SeniorMultiplier,
            MasterMultiplier = certification.MasterMultiplier,

            IconUrl = certification.IconUrl,
            BadgeColor = certification.BadgeColor,

            PrerequisitesJson = certification.PrerequisitesJson,
            IsUniversity = certification.Category == Domain.Enums.CertificationCategory.University,
            RequiresOralExam = certification.Category == Domain.Enums.CertificationCategory.University,
            RequiresCapstone = certification.Category == Domain.Enums.CertificationCategory.University,
        };

        // Deserialize prerequisites JSON to a list
        if (!string.IsNullOrWhiteSpace(certification.PrerequisitesJson))
        {
            // Malformed JSON gives an empty list instead of failing the whole query, and a JSON
            // null literal also becomes an empty list. When PrerequisitesJson is blank,
            // Prerequisites is not assigned here at all.
            try
            {
                result.Prerequisites = System.Text.Json.JsonSerializer
                    .Deserialize<List<string>>(certification.PrerequisitesJson) ?? [];
            }
            catch
            {
                result.Prerequisites = [];
            }
        }

        // Map modules, ordered by sequence
        result.Modules = certification.Modules
            .OrderBy(m => m.SequenceOrder)
            .Select(m => new CertificationModuleDto
            {
                Id = m.Id,
                ModuleCode = m.ModuleCode,
                Title = m.Title,
                Description = m.Description,
                ContentType = m.ContentType.ToString(),
                DurationMinutes = m.DurationMinutes,
                SequenceOrder = m.SequenceOrder,
                PrerequisiteModuleId = m.PrerequisiteModuleId,
                Era = m.Era,
                ThumbnailUrl = m.ThumbnailUrl,
                IsRequired = m.IsRequired,
                KnowledgeCheckCount = m.KnowledgeCheckCount,
            })
            .ToList();

        // ---------------------------------------------------------------
        // 3. Optionally include user-specific status
        // ---------------------------------------------------------------
        if (query.IncludeUserProgress && userId != Guid.Empty)
        {
            // One non-deleted certificate of this user for this definition is taken; if there is
            // none, UserStatus and every module's UserProgress stay unset.
            var userCert = await _context.Certificates
                .Where(c => c.UserId == userId
                         && c.CertificationDefinitionId == certification.Id
                         && c.DeletedAt == null)
                .FirstOrDefaultAsync(cancellationToken);

            if (userCert != null)
            {
                // Get module progress for this user and this cert
                var moduleProgresses = await _context.ModuleProgresses
                    .Where(mp => mp.CertificateId == userCert.Id && mp.DeletedAt == null)
                    .ToListAsync(cancellationToken);

                // ToDictionary throws if two progress rows share the same ModuleId, so each module
                // is expected to have at most one non-deleted row per certificate.
                var progressByModule = moduleProgresses.ToDictionary(mp => mp.ModuleId);

                // Attach per-module progress to module DTOs
                foreach (var moduleDto in result.Modules)
                {
                    // Modules without a progress row keep no UserProgress. Progress rows for
                    // modules that were not loaded, such as inactive ones, are skipped here.
                    if (progressByModule.TryGetValue(moduleDto.Id, out var mp))
                    {
                        moduleDto.UserProgress = new ModuleProgressSummaryDto
                        {
                            Status = mp.Status.ToString(),
                            VideoCompletionPercent = mp.VideoCompletionPercent,
                            KnowledgeCheckScore = mp.KnowledgeCheckScore,
                            CompletedAt = mp.CompletedAt,
                        };
                    }
                }

                // Compute overall status
                var totalRequired = result.Modules.Count(m => m.IsRequired);
                // Only completed rows whose module is both loaded and required are counted. For
                // example, with 4 required modules, completing 3 of them plus 1 optional module
                // gives 3, not 4.
                var completedRequired = moduleProgresses.Count(mp =>
                    mp.Status == Domain.Enums.ModuleProgressStatus.Completed
                    && result.Modules.Any(m => m.Id == mp.ModuleId && m.IsRequired));

                // An exam passes when its score is at least the definition's threshold. A missing
                // score always counts as not passed.
                var writtenPassed = userCert.WrittenExamScore.HasValue
                    && userCert.WrittenExamScore.Value >= certification.PassingScoreWritten;
                var practicalPassed = userCert.PracticalExamScore.HasValue
                    && userCert.PracticalExamScore.Value >= certification.PassingScorePractical;

                // The decimal cast avoids integer division: 3 of 4 gives 75.0 and 2 of 3 gives
                // 66.666…, which rounds to 66.7. With no required modules the percentage is 0
                // rather than a division by zero. Math.Round uses banker's rounding at exact
                // midpoints.
                result.UserStatus = new UserCertificationStatusDto
                {
                    CertificateId = userCert.Id,
                    Status = userCert.Status.ToString(),
                    Tier = userCert.Tier.ToString(),
                    EnrolledAt = userCert.EnrolledAt,
                    CompletedAt = userCert.CompletedAt,
                    OverallScore = userCert.OverallScore,

                    ModulesCompleted = completedRequired,
                    TotalModules = totalRequired,
                    ProgressPercent = totalRequired > 0
                        ? Math.Round((decimal)completedRequired / totalRequired * 100, 1)
                        : 0,

                    WrittenExamPassed = writtenPassed,
                    WrittenExamScore = userCert.WrittenExamScore,
                    PracticalExamPassed = practicalPassed,
                    PracticalExamScore = userCert.PracticalExamScore,
                    OralExamPassed = userCert.OralExamPassed,
                    CapstoneSubmitted = userCert.CapstoneSubmittedAt != null,
                    CapstoneGraded = !string.IsNullOrWhiteSpace(userCert.CapstoneGrade),
                    CapstoneGrade = userCert.CapstoneGrade,
                };
            }
        }

        // UserStatus is still null here when progress was not requested, there is no current user,
        // or the user has no certificate for this definition.
        return result;
    }
}
