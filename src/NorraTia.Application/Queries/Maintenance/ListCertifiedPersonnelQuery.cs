/*
 * Lists the current tenant's members who hold a given certification type. It first collects the
 * user IDs of the organisation's non-deleted memberships, then filters certifications to those
 * users and the requested type. Unless the caller turns it off, only active, unexpired
 * certifications are kept, and results are sorted by user name.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Maintenance;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Maintenance;

public class ListCertifiedPersonnelQuery : IQuery<List<CertifiedPersonDto>>
{
    /// <summary>
    /// Compared with exact equality against each certification's type.
    /// </summary>
    public string CertificationType { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to true, so callers get only current certifications unless they set this to false.
    /// </summary>
    public bool ActiveOnly { get; set; } = true;
}

public class ListCertifiedPersonnelQueryHandler : IQueryHandler<ListCertifiedPersonnelQuery, List<CertifiedPersonDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public ListCertifiedPersonnelQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<List<CertifiedPersonDto>> HandleAsync(ListCertifiedPersonnelQuery query, CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();
        if (organizationId == Guid.Empty)
            return new List<CertifiedPersonDto>();

        // Scope to org members only: gather member user IDs first, then filter
        var orgMemberUserIds = await _context.OrganizationMemberships
            .AsNoTracking()
            .Where(m => m.OrganizationId == organizationId && m.DeletedAt == null)
            .Select(m => m.UserId)
            .ToListAsync(cancellationToken);

        // The member ID list is sent into this second query as a list-membership filter.
        var q = _context.OperatorCertifications
            .AsNoTracking()
            .Include(c => c.User)
            .Where(c => orgMemberUserIds.Contains(c.UserId) && c.CertificationType == query.CertificationType);

        if (query.ActiveOnly)
        {
            // The time is read once so every row is compared against the same instant.
            var now = DateTime.UtcNow;
            // A certification with no expiry never lapses; one expiring exactly at now is
            // excluded.
            q = q.Where(c => c.IsActive && (!c.ExpiresAt.HasValue || c.ExpiresAt.Value > now));
        }

        // Rows without a user sort as an empty name and are labelled "Unknown" in the result.
        return await q.OrderBy(c => c.User != null ? c.User.UserName : "")
            .Select(c => new CertifiedPersonDto
            {
                UserId = c.UserId,
                UserName = c.User != null ? c.User.UserName ?? "Unknown" : "Unknown",
                CertificationType = c.CertificationType,
                CertificationLevel = c.CertificationLevel,
                EarnedDate = c.EarnedDate,
                ExpiresAt = c.ExpiresAt,
                IsActive = c.IsActive
            })
            .ToListAsync(cancellationToken);
    }
}
