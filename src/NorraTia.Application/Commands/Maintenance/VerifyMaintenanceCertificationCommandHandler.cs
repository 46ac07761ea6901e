/*
 * Reports whether a user holds the certification that a maintenance record requires. It resolves
 * the tenant and loads the record only if it belongs to that tenant and has no DeletedAt value. It
 * then looks up the user's name, picks the user's best matching certification, and turns that
 * certification's active flag and expiry into a status DTO. Only a missing tenant or record gives
 * a failed Result; having no certification, or an expired or inactive one, still returns Success,
 * with fields that describe the case. There is no exception handling here, so database errors
 * reach the caller.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Maintenance;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Maintenance;

public class VerifyMaintenanceCertificationCommandHandler : ICommandHandler<VerifyMaintenanceCertificationCommand, Result<CertificationStatusDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<VerifyMaintenanceCertificationCommandHandler> _logger;

    public VerifyMaintenanceCertificationCommandHandler(IApplicationDbContext context, ITenantService tenantService, ILogger<VerifyMaintenanceCertificationCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<Result<CertificationStatusDto>> HandleAsync(VerifyMaintenanceCertificationCommand command, CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();
        if (organizationId == Guid.Empty) return Result<CertificationStatusDto>.Failure("No organization context available");

        var record = await _context.MaintenanceRecords
            .AsNoTracking()
            .FirstOrDefaultAsync(m => m.Id == command.MaintenanceRecordId && m.OrganizationId == organizationId && m.DeletedAt == null, cancellationToken);
            
        if (record == null) return Result<CertificationStatusDto>.Failure($"Maintenance record {command.MaintenanceRecordId} not found");

        // The user lookup is not filtered by organization, and a missing user only makes the name
        // "Unknown" rather than causing a failure.
        var user = await _context.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == command.UserId, cancellationToken);
        var userName = user?.UserName ?? "Unknown";

        // A record that needs no certification, or names no code, counts as satisfied:
        // HasCertification is true even though no certification row is read.
        if (!record.CertificationRequired || string.IsNullOrEmpty(record.RequiredCertificationCode))
        {
            return Result<CertificationStatusDto>.Success(new CertificationStatusDto
            {
                UserId = command.UserId,
                UserName = userName,
                RequiredCertificationCode = record.RequiredCertificationCode ?? string.Empty,
                HasCertification = true,
                IsExpired = false,
                Status = "No certification required"
            });
        }

        // Matching is exact on certification type; when a user has several with the same type,
        // an active unexpired row is preferred, then the one with the latest expiry.
        var now = DateTime.UtcNow;
        var cert = await _context.OperatorCertifications
            .AsNoTracking()
            .Where(c => c.UserId == command.UserId 
                && c.CertificationType == record.RequiredCertificationCode)
            .OrderByDescending(c => c.IsActive && (c.ExpiresAt == null || c.ExpiresAt >= now))
            .ThenByDescending(c => c.ExpiresAt == null)
            .ThenByDescending(c => c.ExpiresAt)
            .FirstOrDefaultAsync(cancellationToken);

        if (cert == null)
        {
            return Result<CertificationStatusDto>.Success(new CertificationStatusDto
            {
                UserId = command.UserId,
                UserName = userName,
                RequiredCertificationCode = record.RequiredCertificationCode,
                HasCertification = false,
                IsExpired = false,
                Status = $"Does not hold required certification: {record.RequiredCertificationCode}"
            });
        }

        // A null ExpiresAt never counts as expired, so an inactive certification without an expiry
        // reports "Certification is inactive", while an expired one reports its expiry date
        // formatted as yyyy-MM-dd.
        var isExpired = cert.ExpiresAt.HasValue && cert.ExpiresAt.Value < DateTime.UtcNow;
        var isValid = cert.IsActive && !isExpired;

        return Result<CertificationStatusDto>.Success(new CertificationStatusDto
        {
            UserId = command.UserId,
            UserName = userName,
            RequiredCertificationCode = record.RequiredCertificationCode,
            HasCertification = true,
            IsExpired = isExpired,
            ExpiresAt = cert.ExpiresAt,
            CertificationLevel = cert.CertificationLevel,
            Status = isValid ? "Certified" : (isExpired ? $"Certification expired on {cert.ExpiresAt:yyyy-MM-dd}" : "Certification is inactive")
        });
    }
}
