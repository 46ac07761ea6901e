/*
 * Returns the current organisation's security policy as a DTO. The tenant id comes from the
 * database context itself. At most one settings row is read for that tenant and copied field by
 * field into the DTO, with several entity properties mapped to differently named DTO properties. A
 * missing tenant throws; a missing row returns the DTO's defaults with only OrganizationId filled
 * in.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Security;

public class GetSecuritySettingsQueryHandler : IQueryHandler<GetSecuritySettingsQuery, SecuritySettingsDto>
{
    private readonly IApplicationDbContext _context;

    public GetSecuritySettingsQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// The current organization's stored policy; an organization that saved none gets the DTO's
    /// defaults. Password expiry and lockout duration are not stored, so they keep the DTO's values.
    /// </summary>
    public async Task<SecuritySettingsDto> HandleAsync(GetSecuritySettingsQuery query, CancellationToken cancellationToken)
    {
        // Throws rather than returning defaults, because without a tenant there is no row to look
        // up and no OrganizationId to report.
        var organizationId = _context.CurrentTenantId
            ?? throw new InvalidOperationException("No organization context");

        // FirstOrDefaultAsync with no ordering returns an arbitrary row if an organisation ever
        // has more than one.
        var settings = await _context.SecuritySettings
            .FirstOrDefaultAsync(s => s.OrganizationId == organizationId, cancellationToken);

        if (settings == null)
        {
            return new SecuritySettingsDto { OrganizationId = organizationId };
        }

        // EnableIpRestrictions feeds both RestrictIpAddresses and EnableIpRestrictions, and
        // MaxLoginAttempts feeds MaxFailedLoginAttempts. SessionTimeoutMinutes and SessionTimeout
        // are copied as separate values. AllowedIpAddresses comes from the entity's
        // GetAllowedIpAddresses method, not from a stored property.
        return new SecuritySettingsDto
        {
            OrganizationId = settings.OrganizationId,
            RequireTwoFactor = settings.RequireTwoFactor,
            AllowApiAccess = settings.AllowApiAccess,
            RestrictIpAddresses = settings.EnableIpRestrictions,
            SessionTimeoutMinutes = settings.SessionTimeoutMinutes,
            PasswordMinLength = settings.PasswordMinLength,
            RequireUppercase = settings.PasswordRequireUppercase,
            RequireLowercase = settings.PasswordRequireLowercase,
            RequireNumbers = settings.PasswordRequireNumbers,
            RequireSpecialChars = settings.PasswordRequireSpecialChars,
            MaxFailedLoginAttempts = settings.MaxLoginAttempts,
            AllowedIpAddresses = settings.GetAllowedIpAddresses(),
            EnableAuditLogging = settings.EnableAuditLogging,
            AuditRetentionDays = settings.AuditRetentionDays,
            SessionTimeout = settings.SessionTimeout,
            SingleSessionPerUser = settings.SingleSessionPerUser,
            EnableIpRestrictions = settings.EnableIpRestrictions,
            AllowDataExport = settings.AllowDataExport,
            RequireApprovalForExport = settings.RequireApprovalForExport,
            LogAllActivity = settings.LogAllActivity,
            AlertOnSuspiciousActivity = settings.AlertOnSuspiciousActivity
        };
    }
}
