/*
 * Handles a request to set an organization's security policy: the command carries every setting,
 * the validator bounds three of them, and the handler writes them to the current tenant's
 * SecuritySettings record. The handler resolves the tenant from the context, confirms the
 * organization exists, then loads its settings or creates and adds a new record. The whole policy
 * is then applied through Update and saved in one SaveChangesAsync call. Failures come back as an
 * UpdateSecuritySettingsResult with IsSuccess false rather than as exceptions.
 */
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;
using FluentValidation;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Commands.Security;

/// <summary>
/// Mutable settings carrier; the handler reads each property when it creates or updates the stored
/// settings, and only the address list has a non-default initial value.
/// </summary>
public class UpdateSecuritySettingsCommand : ICommand<UpdateSecuritySettingsResult>
{
    // Core security settings
    public bool RequireTwoFactor { get; set; }
    public bool AllowApiAccess { get; set; }

    // Password policy
    public int PasswordMinLength { get; set; }
    public bool PasswordRequireUppercase { get; set; }
    public bool PasswordRequireLowercase { get; set; }
    public bool PasswordRequireNumbers { get; set; }
    public bool PasswordRequireSpecialChars { get; set; }

    // Session & access control
    public int SessionTimeoutMinutes { get; set; }
    public int MaxLoginAttempts { get; set; }
    public bool EnableAuditLogging { get; set; }

    // Advanced security
    public int SessionTimeout { get; set; } // Legacy property for backward compatibility
    public bool SingleSessionPerUser { get; set; }
    public bool EnableIpRestrictions { get; set; }
    /// <summary>
    /// Applied by Update, on the first save as on later ones.
    /// </summary>
    public List<string> AllowedIpAddresses { get; set; } = new();
    public bool AllowDataExport { get; set; }
    public bool RequireApprovalForExport { get; set; }

    // Audit & compliance
    public bool LogAllActivity { get; set; }
    public bool AlertOnSuspiciousActivity { get; set; }
    public int AuditRetentionDays { get; set; }
}

/// <summary>
/// On success ErrorMessage stays null; the handler sets a message on every failure path.
/// </summary>
public class UpdateSecuritySettingsResult
{
    public bool IsSuccess { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Only these three fields are bounded, inclusively: PasswordMinLength 6 and 128 pass while 5
/// fails. SessionTimeout, AuditRetentionDays and the address list are not checked here.
/// </summary>
public class UpdateSecuritySettingsCommandValidator : AbstractValidator<UpdateSecuritySettingsCommand>
{
    public UpdateSecuritySettingsCommandValidator()
    {
        RuleFor(x => x.PasswordMinLength)
            .InclusiveBetween(6, 128)
            .WithMessage("Password minimum length must be between 6 and 128 characters");

        RuleFor(x => x.SessionTimeoutMinutes)
            .InclusiveBetween(5, 1440) // 5 minutes to 24 hours
            .WithMessage("Session timeout must be between 5 minutes and 24 hours");

        RuleFor(x => x.MaxLoginAttempts)
            .InclusiveBetween(3, 10)
            .WithMessage("Maximum login attempts must be between 3 and 10");
    }
}

public class UpdateSecuritySettingsCommandHandler : ICommandHandler<UpdateSecuritySettingsCommand, UpdateSecuritySettingsResult>
{
    private readonly IApplicationDbContext _context;

    public UpdateSecuritySettingsCommandHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<UpdateSecuritySettingsResult> HandleAsync(UpdateSecuritySettingsCommand command, CancellationToken cancellationToken)
    {
        try
        {
            // A missing tenant throws, and the catch below turns it into the message "Failed to
            // update security settings: No organization context".
            var organizationId = _context.CurrentTenantId;
            if (organizationId == null)
            {
                throw new InvalidOperationException("No organization context");
            }
            var organization = await _context.Organizations
                .FirstOrDefaultAsync(o => o.Id == organizationId, cancellationToken);

            // The organization row is only an existence check; a tenant id with no matching
            // organization returns a failure without touching any settings.
            if (organization == null)
            {
                return new UpdateSecuritySettingsResult
                {
                    IsSuccess = false,
                    ErrorMessage = "Organization not found"
                };
            }

            // Find or create security settings
            var securitySettings = await _context.SecuritySettings
                .FirstOrDefaultAsync(s => s.OrganizationId == organizationId, cancellationToken);

            // organizationId is non-null here because of the earlier check, so taking Value does
            // not fail.
            if (securitySettings == null)
            {
                // Create takes only the core and password fields; the Update below applies the
                // advanced, export and audit fields to new settings too.
                securitySettings = SecuritySettings.Create(
                    organizationId!.Value,
                    requireTwoFactor: command.RequireTwoFactor,
                    allowApiAccess: command.AllowApiAccess,
                    passwordMinLength: command.PasswordMinLength,
                    passwordRequireUppercase: command.PasswordRequireUppercase,
                    passwordRequireLowercase: command.PasswordRequireLowercase,
                    passwordRequireNumbers: command.PasswordRequireNumbers,
                    passwordRequireSpecialChars: command.PasswordRequireSpecialChars,
                    sessionTimeoutMinutes: command.SessionTimeoutMinutes > 0 ? command.SessionTimeoutMinutes : command.SessionTimeout,
                    maxLoginAttempts: command.MaxLoginAttempts,
                    enableAuditLogging: command.EnableAuditLogging
                );
                // Adding registers the new record with the context, so the single SaveChangesAsync
                // below inserts it with the values Update sets afterwards.
                await _context.SecuritySettings.AddAsync(securitySettings, cancellationToken);
            }
            // Update applies the whole policy, to new and existing settings alike.
            {
                securitySettings.Update(
                    requireTwoFactor: command.RequireTwoFactor,
                    allowApiAccess: command.AllowApiAccess,
                    passwordMinLength: command.PasswordMinLength,
                    passwordRequireUppercase: command.PasswordRequireUppercase,
                    passwordRequireLowercase: command.PasswordRequireLowercase,
                    passwordRequireNumbers: command.PasswordRequireNumbers,
                    passwordRequireSpecialChars: command.PasswordRequireSpecialChars,
                    sessionTimeoutMinutes: command.SessionTimeoutMinutes > 0 ? command.SessionTimeoutMinutes : command.SessionTimeout,
                    maxLoginAttempts: command.MaxLoginAttempts,
                    enableAuditLogging: command.EnableAuditLogging,
                    singleSessionPerUser: command.SingleSessionPerUser,
                    enableIpRestrictions: command.EnableIpRestrictions,
                    allowedIpAddresses: command.AllowedIpAddresses,
                    allowDataExport: command.AllowDataExport,
                    requireApprovalForExport: command.RequireApprovalForExport,
                    logAllActivity: command.LogAllActivity,
                    alertOnSuspiciousActivity: command.AlertOnSuspiciousActivity,
                    auditRetentionDays: command.AuditRetentionDays
                );
            }

            // One save persists both the insert of a new record and the Update changes; nothing is
            // written before this point.
            await _context.SaveChangesAsync(cancellationToken);

            return new UpdateSecuritySettingsResult { IsSuccess = true };
        }
        catch (Exception ex)
        {
            // Every exception, including the missing-tenant throw, database errors and
            // cancellation, becomes a failed result with the exception message appended.
            return new UpdateSecuritySettingsResult 
            { 
                IsSuccess = false, 
                ErrorMessage = "Failed to update security settings: " + ex.Message 
            };
        }
    }
}
