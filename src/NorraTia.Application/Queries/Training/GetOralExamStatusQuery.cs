/*
 * Reports the signed-in user's oral exam standing for one of their certificates: whether an oral
 * exam applies, which prerequisites are met, and any recorded outcome. The handler loads the
 * certificate with its definition, modules, exams and module progress in one query scoped to the
 * current user and excluding soft-deleted rows. It then checks three prerequisites in memory and
 * builds the result. It returns null when there is no user or no matching certificate.
 */
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Queries.Training;

public class GetOralExamStatusQuery : IQuery<OralExamStatusDto>
{
    /// <summary>
    /// Matched together with the current user's id, so another user's certificate id yields null
    /// rather than its data.
    /// </summary>
    public Guid CertificateId { get; set; }
}

public class OralExamStatusDto
{
    public bool IsEligible { get; set; }
    public bool IsCompleted { get; set; }
    /// <summary>
    /// Null until an oral exam outcome has been recorded on the certificate.
    /// </summary>
    public bool? Passed { get; set; }
    public DateTime? ExamDate { get; set; }
    public string? ExaminerNotes { get; set; }
    /// <summary>
    /// Counts every non-deleted oral exam record whatever its status.
    /// </summary>
    public int AttemptCount { get; set; }
    public bool RequiresOralExam { get; set; }
    /// <summary>
    /// The handler fills this with exactly three entries in a fixed order: written exam, practical
    /// exam, modules.
    /// </summary>
    public List<OralExamPrerequisiteDto> Prerequisites { get; set; } = new();
    public string CertificationCode { get; set; } = string.Empty;
    public string CertificationName { get; set; } = string.Empty;
}

public class OralExamPrerequisiteDto
{
    public string Name { get; set; } = string.Empty;
    public bool IsMet { get; set; }
    public string? Details { get; set; }
}

public class GetOralExamStatusQueryHandler : IQueryHandler<GetOralExamStatusQuery, OralExamStatusDto?>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<GetOralExamStatusQueryHandler> _logger;

    public GetOralExamStatusQueryHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<GetOralExamStatusQueryHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<OralExamStatusDto?> HandleAsync(GetOralExamStatusQuery query, CancellationToken cancellationToken = default)
    {
        // An empty id is treated as no signed-in user, giving null instead of an error.
        var userId = _currentUserService.UserId;
        if (userId == Guid.Empty)
            return null;

        // The includes are needed because every check below runs in memory over these navigation
        // collections.
        var certificate = await _context.Certificates
            .Include(c => c.CertificationDefinition)
                .ThenInclude(d => d.Modules)
            .Include(c => c.Exams)
            .Include(c => c.ModuleProgress)
            .FirstOrDefaultAsync(c => c.Id == query.CertificateId && c.UserId == userId && c.DeletedAt == null, cancellationToken);

        if (certificate == null)
            return null;

        var definition = certificate.CertificationDefinition;
        // Only the Experienced category requires the oral exam; other categories are never
        // eligible, though their prerequisites are still listed.
        bool requiresOralExam = definition.Category == Domain.Enums.CertificationCategory.Experienced;

        var prerequisites = new List<OralExamPrerequisiteDto>();

        // Check written exam
        var writtenPassed = certificate.Exams.Any(e =>
            e.ExamType == Domain.Enums.CertificationExamType.Written &&
            e.Status == Domain.Enums.CertificationExamStatus.Completed &&
            e.Passed == true && e.DeletedAt == null);
        // Same filter as the Any above, so the score shown belongs to a passed attempt; with
        // several passed attempts the first in collection order is used.
        var writtenScore = certificate.Exams
            .Where(e => e.ExamType == Domain.Enums.CertificationExamType.Written &&
                        e.Status == Domain.Enums.CertificationExamStatus.Completed &&
                        e.Passed == true && e.DeletedAt == null)
            .Select(e => e.Score)
            .FirstOrDefault();
        prerequisites.Add(new OralExamPrerequisiteDto
        {
            Name = "Written Exam Passed",
            IsMet = writtenPassed,
            Details = writtenPassed ? $"Score: {writtenScore}%" : "Not yet passed"
        });

        // Check practical exam
        var practicalPassed = certificate.Exams.Any(e =>
            e.ExamType == Domain.Enums.CertificationExamType.Practical &&
            e.Status == Domain.Enums.CertificationExamStatus.Completed &&
            e.Passed == true && e.DeletedAt == null);
        var practicalScore = certificate.Exams
            .Where(e => e.ExamType == Domain.Enums.CertificationExamType.Practical &&
                        e.Status == Domain.Enums.CertificationExamStatus.Completed &&
                        e.Passed == true && e.DeletedAt == null)
            .Select(e => e.Score)
            .FirstOrDefault();
        prerequisites.Add(new OralExamPrerequisiteDto
        {
            Name = "Practical Exam Passed",
            IsMet = practicalPassed,
            Details = practicalPassed ? $"Score: {practicalScore}%" : "Not yet passed"
        });

        // Check module completion
        var totalModules = definition.Modules.Count;
        // Counts completed, non-deleted progress rows; the total comes from the definition's
        // module list.
        var completedModules = certificate.ModuleProgress
            .Count(mp => mp.Status == Domain.Enums.ModuleProgressStatus.Completed && mp.DeletedAt == null);
        // No modules counts as met ("0/0 completed"); 5 of 6 is not met.
        var allModulesComplete = totalModules == 0 || completedModules >= totalModules;
        prerequisites.Add(new OralExamPrerequisiteDto
        {
            Name = "All Modules Completed",
            IsMet = allModulesComplete,
            Details = $"{completedModules}/{totalModules} completed"
        });

        // Count oral exam attempts
        var attemptCount = certificate.Exams.Count(e =>
            e.ExamType == Domain.Enums.CertificationExamType.Oral &&
            e.DeletedAt == null);

        // All four conditions must hold.
        var isEligible = requiresOralExam && writtenPassed && practicalPassed && allModulesComplete;
        // Completed means an outcome was recorded, whether pass or fail.
        var isCompleted = certificate.OralExamPassed.HasValue;

        return new OralExamStatusDto
        {
            IsEligible = isEligible && !certificate.OralExamPassed.GetValueOrDefault(),
            IsCompleted = isCompleted,
            Passed = certificate.OralExamPassed,
            ExamDate = certificate.OralExamDate,
            ExaminerNotes = certificate.OralExaminerNotes,
            AttemptCount = attemptCount,
            Prerequisites = prerequisites,
            RequiresOralExam = requiresOralExam,
            CertificationCode = definition.Code,
            CertificationName = definition.Name
        };
    }
}
