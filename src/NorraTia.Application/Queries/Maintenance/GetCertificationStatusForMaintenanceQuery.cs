/*
 * Builds a per-volunteer certification report for one maintenance record in the current tenant.
 * The handler resolves the tenant, loads the record and its non-deleted volunteer assignments with
 * membership and user, then either marks everyone as needing nothing or matches each volunteer's
 * user against operator certifications of the record's required code. Certifications for all
 * distinct user ids come back in one query and are reduced to one preferred entry per user before
 * each assignment is mapped to a status DTO. A missing tenant or record yields an empty list
 * rather than an error.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Maintenance;
using NorraTia.Domain.Entities.Maintenance;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Maintenance;

public class GetCertificationStatusForMaintenanceQuery : IQuery<List<CertificationStatusDto>>
{
    public Guid MaintenanceRecordId { get; set; }
}

public class GetCertificationStatusForMaintenanceQueryHandler : IQueryHandler<GetCertificationStatusForMaintenanceQuery, List<CertificationStatusDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetCertificationStatusForMaintenanceQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<List<CertificationStatusDto>> HandleAsync(GetCertificationStatusForMaintenanceQuery query, CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();
        // With no current tenant the handler returns an empty list before touching the database.
        if (organizationId == Guid.Empty)
            return new List<CertificationStatusDto>();

        // Get the maintenance record
        var record = await _context.MaintenanceRecords
            .AsNoTracking()
            .FirstOrDefaultAsync(m => m.Id == query.MaintenanceRecordId && m.OrganizationId == organizationId && m.DeletedAt == null, cancellationToken);

        // A record that is absent, soft-deleted or owned by another organization all lead to the
        // same empty result.
        if (record == null)
            return new List<CertificationStatusDto>();

        // Get assigned volunteers
        var volunteers = await _context.VolunteerMaintenanceAssignments
            .Include(a => a.Membership!)
                .ThenInclude(m => m.User)
            .AsNoTracking()
            .Where(a => a.MaintenanceRecordId == query.MaintenanceRecordId && a.OrganizationId == organizationId && a.DeletedAt == null)
            .ToListAsync(cancellationToken);

        // Either a false flag or a blank code short-circuits here, so every assigned volunteer is
        // reported as holding the certification, and a null code is echoed as an empty string.
        if (!record.CertificationRequired || string.IsNullOrEmpty(record.RequiredCertificationCode))
        {
            return volunteers.Select(a => new CertificationStatusDto
            {
                UserId = a.Membership?.UserId ?? Guid.Empty,
                UserName = a.Membership?.User?.UserName ?? "Unknown",
                RequiredCertificationCode = record.RequiredCertificationCode ?? string.Empty,
                HasCertification = true,
                IsExpired = false,
                Status = "No certification required"
            }).ToList();
        }

        // Load certifications for all assigned users
        var userIds = volunteers.Where(a => a.Membership != null).Select(a => a.Membership!.UserId).Distinct().ToList();
        // EF Core translates userIds.Contains into an IN filter, so every volunteer is checked in
        // one round trip, and an empty userIds list matches nothing.
        var certifications = await _context.OperatorCertifications
            .AsNoTracking()
            .Where(c => userIds.Contains(c.UserId) && c.CertificationType == record.RequiredCertificationCode)
            .ToListAsync(cancellationToken);

        // A user may hold several certifications of this type; an active, unexpired one is
        // preferred, then the one expiring latest.
        var certLookup = certifications
            .GroupBy(c => c.UserId)
            .ToDictionary(g => g.Key, g => g
                .OrderByDescending(c => c.IsActive && !(c.ExpiresAt.HasValue && c.ExpiresAt.Value < DateTime.UtcNow))
                .ThenByDescending(c => c.ExpiresAt ?? DateTime.MaxValue)
                .First());

        // In the preference order above, a null ExpiresAt sorts as DateTime.MaxValue, so a
        // non-expiring certificate beats any dated one within the same validity group; for an
        // expired active cert and an inactive unexpired cert, both sort as not valid and the later
        // expiry is chosen.
        return volunteers.Select(a =>
        {
            // Assignments without a membership fall back to Guid.Empty; since userIds skipped
            // them, they normally find no lookup entry and are reported as lacking the
            // certification.
            var userId = a.Membership?.UserId ?? Guid.Empty;
            var userName = a.Membership?.User?.UserName ?? "Unknown";

            if (!certLookup.TryGetValue(userId, out var cert))
            {
                return new CertificationStatusDto
                {
                    UserId = userId,
                    UserName = userName,
                    RequiredCertificationCode = record.RequiredCertificationCode,
                    HasCertification = false,
                    IsExpired = false,
                    Status = $"Does not hold required certification: {record.RequiredCertificationCode}"
                };
            }

            // Expiry is re-evaluated for the chosen cert; because the lookup prefers valid certs,
            // this reports expired or inactive only when the user holds no valid one of this type.
            var isExpired = cert.ExpiresAt.HasValue && cert.ExpiresAt.Value < DateTime.UtcNow;
            var isValid = cert.IsActive && !isExpired;

            // Status precedence is valid, then expired with its date, then inactive, so a cert
            // that is both inactive and expired is reported as expired.
            return new CertificationStatusDto
            {
                UserId = userId,
                UserName = userName,
                RequiredCertificationCode = record.RequiredCertificationCode,
                HasCertification = true,
                IsExpired = isExpired,
                ExpiresAt = cert.ExpiresAt,
                CertificationLevel = cert.CertificationLevel,
                Status = isValid ? "Certified" : (isExpired ? $"Certification expired on {cert.ExpiresAt:yyyy-MM-dd}" : "Certification is inactive")
            };
        }).ToList();
    }
}
