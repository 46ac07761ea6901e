/*
 * Builds the capstone status for one certificate owned by the signed-in user, loading the
 * certificate with its definition and exams. Two prerequisite rows, for the written and practical
 * exams, are computed in memory from the loaded exams. Those results are combined with the
 * certificate's capstone submission and grade fields into a single DTO. It returns null when there
 * is no current user or no matching non-deleted certificate.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Training;

public class GetCapstoneStatusQueryHandler : IQueryHandler<GetCapstoneStatusQuery, CapstoneStatusDto?>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<GetCapstoneStatusQueryHandler> _logger;

    public GetCapstoneStatusQueryHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<GetCapstoneStatusQueryHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<CapstoneStatusDto?> HandleAsync(GetCapstoneStatusQuery query, CancellationToken cancellationToken = default)
    {
        var userId = _currentUserService.UserId;
        // An empty user id is treated the same as a missing certificate, so the caller gets null
        // in both cases and cannot tell them apart.
        if (userId == Guid.Empty)
            return null;

        // Matching on UserId as well as Id means another user's certificate id yields null. Exams
        // are eager-loaded because the prerequisite checks below run over this in-memory
        // collection, and soft-deleted exams are filtered there rather than in the query.
        var certificate = await _context.Certificates
            .Include(c => c.CertificationDefinition)
            .Include(c => c.Exams)
            .FirstOrDefaultAsync(c => c.Id == query.CertificateId && c.UserId == userId && c.DeletedAt == null, cancellationToken);

        if (certificate == null)
            return null;

        var def = certificate.CertificationDefinition;
        // Only the University category requires a capstone; for any other category eligibility
        // below is always false.
        var requiresCapstone = def.Category == CertificationCategory.University;

        var prerequisites = new List<CapstonePrerequisiteDto>();

        // Check written exam passed
        var hasWrittenPass = certificate.Exams.Any(e =>
            e.ExamType == CertificationExamType.Written &&
            e.Status == CertificationExamStatus.Passed &&
            e.Passed == true &&
            e.DeletedAt == null);
        // When several passed written attempts exist, the score shown is whichever one the loaded
        // collection yields first. The default value is never displayed, because Details only uses
        // the score when hasWrittenPass is true.
        var writtenScore = certificate.Exams
            .Where(e => e.ExamType == CertificationExamType.Written && e.Status == CertificationExamStatus.Passed && e.Passed == true && e.DeletedAt == null)
            .Select(e => e.Score)
            .FirstOrDefault();
        prerequisites.Add(new CapstonePrerequisiteDto
        {
            Name = "Written Exam Passed",
            IsMet = hasWrittenPass,
            Details = hasWrittenPass ? $"Score: {writtenScore}%" : "Not yet passed"
        });

        // Check practical exam passed
        var hasPracticalPass = certificate.Exams.Any(e =>
            e.ExamType == CertificationExamType.Practical &&
            e.Status == CertificationExamStatus.Passed &&
            e.Passed == true &&
            e.DeletedAt == null);
        // Same rule as the written score, applied to practical exams.
        var practicalScore = certificate.Exams
            .Where(e => e.ExamType == CertificationExamType.Practical && e.Status == CertificationExamStatus.Passed && e.Passed == true && e.DeletedAt == null)
            .Select(e => e.Score)
            .FirstOrDefault();
        prerequisites.Add(new CapstonePrerequisiteDto
        {
            Name = "Practical Exam Passed",
            IsMet = hasPracticalPass,
            Details = hasPracticalPass ? $"Score: {practicalScore}%" : "Not yet passed"
        });

        // Example: a University certificate with both exams passed and a capstone submitted but
        // not yet graded is still eligible. Once a grade is set, it becomes ineligible even though
        // the prerequisites stay met.
        var isEligible = requiresCapstone && hasWrittenPass && hasPracticalPass && certificate.CapstoneGrade == null;

        return new CapstoneStatusDto
        {
            IsEligible = isEligible,
            IsSubmitted = certificate.CapstoneSubmittedAt.HasValue,
            SubmittedAt = certificate.CapstoneSubmittedAt,
            IsGraded = certificate.CapstoneGrade != null,
            Grade = certificate.CapstoneGrade,
            Feedback = certificate.CapstoneFeedback,
            Prerequisites = prerequisites,
            RequiresCapstone = requiresCapstone,
            CertificationCode = def.Code,
            CertificationName = def.Name
        };
    }
}
