/*
 * Lists active, non-deleted certification definitions, narrowed by optional category, department,
 * school and search filters, and projects them into list DTOs ordered by category, department and
 * display order. The filters compose onto one IQueryable, so everything up to ToListAsync runs as
 * a single database query. When user status is requested and a current user id exists, a second
 * query loads that user's non-deleted certificates. Those certificates then mark the matching rows
 * as enrolled, completed and at a tier.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Training;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Queries.Training;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Training
{
    public class GetAvailableCertificationsQueryHandler : IQueryHandler<GetAvailableCertificationsQuery, List<CertificationListDto>>
    {
        private readonly IApplicationDbContext _context;
        private readonly ICurrentUserService _currentUserService;

        public GetAvailableCertificationsQueryHandler(
            IApplicationDbContext context,
            ICurrentUserService currentUserService)
        {
            _context = context;
            _currentUserService = currentUserService;
        }

        public async Task<List<CertificationListDto>> HandleAsync(
            GetAvailableCertificationsQuery query,
            CancellationToken cancellationToken = default)
        {
            var userId = _currentUserService.UserId;

            var certificationsQuery = _context.CertificationDefinitions
                .Where(c => c.IsActive && c.DeletedAt == null);

            // Filter by category if specified
            if (!string.IsNullOrWhiteSpace(query.Category))
            {
                // A category string that does not parse is ignored rather than rejected, so the
                // result then covers every category. Parsing ignores case.
                if (Enum.TryParse<Domain.Enums.CertificationCategory>(query.Category, true, out var category))
                {
                    certificationsQuery = certificationsQuery.Where(c => c.Category == category);
                }
            }

            // Filter by department if specified
            if (!string.IsNullOrWhiteSpace(query.Department))
            {
                // Department and school comparisons are exact equality on the stored value, unlike
                // the search term below.
                certificationsQuery = certificationsQuery.Where(c => c.Department == query.Department);
            }

            // Filter by school if specified
            if (!string.IsNullOrWhiteSpace(query.School))
            {
                certificationsQuery = certificationsQuery.Where(c => c.School == query.School);
            }

            // Search term filter
            if (!string.IsNullOrWhiteSpace(query.SearchTerm))
            {
                // Lowercasing both the term and the columns makes the substring match
                // case-insensitive. For example, the term "ABC" matches a code "xabcy" through
                // Contains.
                var searchLower = query.SearchTerm.ToLower();
                certificationsQuery = certificationsQuery.Where(c =>
                    c.Name.ToLower().Contains(searchLower) ||
                    c.Description.ToLower().Contains(searchLower) ||
                    c.Code.ToLower().Contains(searchLower));
            }

            // ModuleCount is computed inside the projection and counts only modules that are
            // active and not soft-deleted.
            var certifications = await certificationsQuery
                .OrderBy(c => c.Category)
                .ThenBy(c => c.Department)
                .ThenBy(c => c.DisplayOrder)
                .Select(c => new CertificationListDto
                {
                    Id = c.Id,
                    Code = c.Code,
                    Name = c.Name,
                    Description = c.Description,
                    Category = c.Category.ToString(),
                    Department = c.Department,
                    School = c.School,
                    EstimatedHours = c.EstimatedHours,
                    ModuleCount = c.Modules.Count(m => m.IsActive && m.DeletedAt == null),
                    ExamQuestionCount = c.ExamQuestionCount,
                    IconUrl = c.IconUrl,
                    BadgeColor = c.BadgeColor,
                    DisplayOrder = c.DisplayOrder,
                    PrerequisitesJson = c.PrerequisitesJson
                })
                .ToListAsync(cancellationToken);

            // If user is logged in, check enrollment status
            if (query.IncludeUserStatus && userId != Guid.Empty)
            {
                // When user status is not requested or the user id is Guid.Empty, this lookup is
                // skipped. IsEnrolled, IsCompleted and CurrentTier then keep whatever defaults the
                // DTO gives them.
                var userCertificates = await _context.Certificates
                    .Where(c => c.UserId == userId && c.DeletedAt == null)
                    .Select(c => new
                    {
                        c.CertificationDefinitionId,
                        c.Status,
                        c.Tier
                    })
                    .ToListAsync(cancellationToken);

                // This assumes at most one non-deleted certificate per definition for the user. A
                // second one with the same CertificationDefinitionId makes ToDictionary throw.
                var certificateLookup = userCertificates.ToDictionary(c => c.CertificationDefinitionId);

                foreach (var cert in certifications)
                {
                    if (certificateLookup.TryGetValue(cert.Id, out var userCert))
                    {
                        cert.IsEnrolled = true;
                        // Only the Active status counts as completed. A certificate in any other
                        // status leaves the row enrolled but not completed.
                        cert.IsCompleted = userCert.Status == Domain.Enums.CertificateStatus.Active;
                        cert.CurrentTier = userCert.Tier.ToString();
                    }
                }
            }

            return certifications;
        }
    }
}
