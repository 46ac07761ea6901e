/*
 * Per-organization security policy with built-in defaults: 30-minute session and lockout windows,
 * 8-character passwords needing upper, lower, digit and special characters, 90-day password expiry
 * and audit retention, five failed logins before lockout, and audit logging on. API access and IP
 * restriction are off by default. Clone produces an independent copy for editing.
 */
namespace NorraTia.Application.DTOs;

public class SecuritySettingsDto
{
    public Guid OrganizationId { get; set; }
    public bool RequireTwoFactor { get; set; }
    public bool AllowApiAccess { get; set; } = false;
    public bool RestrictIpAddresses { get; set; } = false;
    /// <summary>
    /// SessionTimeoutMinutes and the UI-side SessionTimeout are separate properties with the same
    /// default; nothing in this class copies one into the other.
    /// </summary>
    public int SessionTimeoutMinutes { get; set; } = 30;
    public int PasswordMinLength { get; set; } = 8;
    public bool RequireUppercase { get; set; } = true;
    public bool RequireLowercase { get; set; } = true;
    public bool RequireNumbers { get; set; } = true;
    public bool RequireSpecialChars { get; set; } = true;
    public int PasswordExpirationDays { get; set; } = 90;
    public int MaxFailedLoginAttempts { get; set; } = 5;
    public int LockoutDurationMinutes { get; set; } = 30;
    public List<string> AllowedIpAddresses { get; set; } = new();
    public bool EnableAuditLogging { get; set; } = true;
    public int AuditRetentionDays { get; set; } = 90;

    // UI-Specific Properties
    public int SessionTimeout { get; set; } = 30;
    public bool SingleSessionPerUser { get; set; } = false;
    /// <summary>
    /// EnableIpRestrictions is likewise independent of RestrictIpAddresses; Clone copies both, but
    /// neither drives the other.
    /// </summary>
    public bool EnableIpRestrictions { get; set; } = false;
    public bool AllowDataExport { get; set; } = true;
    public bool RequireApprovalForExport { get; set; } = false;
    public bool LogAllActivity { get; set; } = true;
    public bool AlertOnSuspiciousActivity { get; set; } = true;

    // Complex Types
    public List<string> PasswordHistory { get; set; } = new();
    public List<string> ApiScopes { get; set; } = new();

    /// <summary>
    /// Copies every property. Value fields are copied directly, and each of the three lists is
    /// rebuilt as a new List, so adding or removing entries on the clone leaves the original
    /// untouched. The strings themselves are shared, which is harmless because strings are
    /// immutable. A list set to null makes the List constructor throw ArgumentNullException.
    /// </summary>
    public SecuritySettingsDto Clone()
    {
        return new SecuritySettingsDto
        {
            OrganizationId = this.OrganizationId,
            RequireTwoFactor = this.RequireTwoFactor,
            AllowApiAccess = this.AllowApiAccess,
            SessionTimeoutMinutes = this.SessionTimeoutMinutes,
            PasswordMinLength = this.PasswordMinLength,
            RequireUppercase = this.RequireUppercase,
            RequireLowercase = this.RequireLowercase,
            RequireNumbers = this.RequireNumbers,
            RequireSpecialChars = this.RequireSpecialChars,
            PasswordExpirationDays = this.PasswordExpirationDays,
            MaxFailedLoginAttempts = this.MaxFailedLoginAttempts,
            LockoutDurationMinutes = this.LockoutDurationMinutes,
            RestrictIpAddresses = this.RestrictIpAddresses,
            EnableAuditLogging = this.EnableAuditLogging,
            AuditRetentionDays = this.AuditRetentionDays,
            SessionTimeout = this.SessionTimeout,
            SingleSessionPerUser = this.SingleSessionPerUser,
            EnableIpRestrictions = this.EnableIpRestrictions,
            AllowDataExport = this.AllowDataExport,
            RequireApprovalForExport = this.RequireApprovalForExport,
            LogAllActivity = this.LogAllActivity,
            AlertOnSuspiciousActivity = this.AlertOnSuspiciousActivity,
            PasswordHistory = new List<string>(this.PasswordHistory),
            ApiScopes = new List<string>(this.ApiScopes),
            AllowedIpAddresses = new List<string>(this.AllowedIpAddresses)
        };
    }
}
