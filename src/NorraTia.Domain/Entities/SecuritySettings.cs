/*
 * Holds one organization's security policy: password rules, session limits, a login attempt cap,
 * an IP allow-list, export controls and audit options. Create validates the organization id and
 * the numeric ranges it accepts, fills the remaining settings with fixed defaults and queues a
 * SecuritySettingsCreatedEvent. Update replaces every setting at once after its range checks and
 * queues a SecuritySettingsUpdatedEvent. The allow-list is kept as a single comma-separated
 * string: Update builds it, and IsIpAddressAllowed and GetAllowedIpAddresses split it again.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

public class SecuritySettings : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public bool RequireTwoFactor { get; private set; }
    public bool AllowApiAccess { get; private set; }
    
    // Password requirements
    public int PasswordMinLength { get; private set; } = 8;
    public bool PasswordRequireUppercase { get; private set; } = true;
    public bool PasswordRequireLowercase { get; private set; } = true;
    public bool PasswordRequireNumbers { get; private set; } = true;
    public bool PasswordRequireSpecialChars { get; private set; } = true;
    
    // Session management
    public int SessionTimeoutMinutes { get; private set; } = 60;
    public bool SingleSessionPerUser { get; private set; }
    /// <summary>
    /// Carries the same value as SessionTimeoutMinutes; Create and Update both assign the two
    /// together.
    /// </summary>
    public int SessionTimeout { get; private set; } = 60;
    
    // Login security
    public int MaxLoginAttempts { get; private set; } = 5;
    public bool EnableIpRestrictions { get; private set; }
    /// <summary>
    /// Comma-separated list that only Update writes; Create leaves it null.
    /// </summary>
    public string? AllowedIpAddresses { get; private set; }
    
    // Data protection
    public bool AllowDataExport { get; private set; } = true;
    public bool RequireApprovalForExport { get; private set; }
    
    // Audit settings
    public bool EnableAuditLogging { get; private set; } = true;
    public bool LogAllActivity { get; private set; }
    public bool AlertOnSuspiciousActivity { get; private set; } = true;
    /// <summary>
    /// Create always sets 365 and takes no value for this field, so the 30 to 2555 range is
    /// enforced only when Update sets it.
    /// </summary>
    public int AuditRetentionDays { get; private set; } = 365;
    
    public virtual Organization Organization { get; private set; } = null!;

    private SecuritySettings() { } // EF Constructor

    public static SecuritySettings Create(
        Guid organizationId,
        bool requireTwoFactor = false,
        bool allowApiAccess = true,
        int passwordMinLength = 8,
        bool passwordRequireUppercase = true,
        bool passwordRequireLowercase = true,
        bool passwordRequireNumbers = true,
        bool passwordRequireSpecialChars = true,
        int sessionTimeoutMinutes = 60,
        int maxLoginAttempts = 5,
        bool enableAuditLogging = true)
    {
        // The organization id is checked only here; Update has no id parameter, so it cannot move
        // the settings to another organization.
        if (organizationId == Guid.Empty)
            throw new ArgumentException("Organization ID is required", nameof(organizationId));
        
        // The bounds are inclusive: 5 and 129 throw, while 6 and 128 pass. Update repeats the same
        // checks.
        if (passwordMinLength < 6 || passwordMinLength > 128)
            throw new ArgumentException("Password minimum length must be between 6 and 128 characters", nameof(passwordMinLength));
        
        if (sessionTimeoutMinutes < 5 || sessionTimeoutMinutes > 1440)
            throw new ArgumentException("Session timeout must be between 5 minutes and 24 hours", nameof(sessionTimeoutMinutes));
        
        if (maxLoginAttempts < 3 || maxLoginAttempts > 10)
            throw new ArgumentException("Maximum login attempts must be between 3 and 10", nameof(maxLoginAttempts));

        // Options that are not parameters here, such as single-session and IP restrictions, always
        // start at the values below and change only through Update.
        var settings = new SecuritySettings
        {
            OrganizationId = organizationId,
            RequireTwoFactor = requireTwoFactor,
            AllowApiAccess = allowApiAccess,
            PasswordMinLength = passwordMinLength,
            PasswordRequireUppercase = passwordRequireUppercase,
            PasswordRequireLowercase = passwordRequireLowercase,
            PasswordRequireNumbers = passwordRequireNumbers,
            PasswordRequireSpecialChars = passwordRequireSpecialChars,
            SessionTimeoutMinutes = sessionTimeoutMinutes,
            SessionTimeout = sessionTimeoutMinutes, // Keep in sync
            MaxLoginAttempts = maxLoginAttempts,
            EnableAuditLogging = enableAuditLogging,
            SingleSessionPerUser = false, // Default
            EnableIpRestrictions = false, // Default
            AllowDataExport = true, // Default
            RequireApprovalForExport = false, // Default
            LogAllActivity = false, // Default
            AlertOnSuspiciousActivity = true, // Default
            AuditRetentionDays = 365, // Default (1 year)
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };

        settings.AddDomainEvent(new SecuritySettingsCreatedEvent(settings));
        return settings;
    }

    /// <summary>
    /// Every setting is a required parameter, so callers must pass the current values of anything
    /// they mean to keep.
    /// </summary>
    public void Update(
        bool requireTwoFactor,
        bool allowApiAccess,
        int passwordMinLength,
        bool passwordRequireUppercase,
        bool passwordRequireLowercase,
        bool passwordRequireNumbers,
        bool passwordRequireSpecialChars,
        int sessionTimeoutMinutes,
        int maxLoginAttempts,
        bool enableAuditLogging,
        bool singleSessionPerUser,
        bool enableIpRestrictions,
        List<string>? allowedIpAddresses,
        bool allowDataExport,
        bool requireApprovalForExport,
        bool logAllActivity,
        bool alertOnSuspiciousActivity,
        int auditRetentionDays)
    {
        if (passwordMinLength < 6 || passwordMinLength > 128)
            throw new ArgumentException("Password minimum length must be between 6 and 128 characters", nameof(passwordMinLength));
        
        if (sessionTimeoutMinutes < 5 || sessionTimeoutMinutes > 1440)
            throw new ArgumentException("Session timeout must be between 5 minutes and 24 hours", nameof(sessionTimeoutMinutes));
        
        if (maxLoginAttempts < 3 || maxLoginAttempts > 10)
            throw new ArgumentException("Maximum login attempts must be between 3 and 10", nameof(maxLoginAttempts));
        
        if (auditRetentionDays < 30 || auditRetentionDays > 2555) // 7 years max
            throw new ArgumentException("Audit retention days must be between 30 and 2555 (7 years)", nameof(auditRetentionDays));

        RequireTwoFactor = requireTwoFactor;
        AllowApiAccess = allowApiAccess;
        PasswordMinLength = passwordMinLength;
        PasswordRequireUppercase = passwordRequireUppercase;
        PasswordRequireLowercase = passwordRequireLowercase;
        PasswordRequireNumbers = passwordRequireNumbers;
        PasswordRequireSpecialChars = passwordRequireSpecialChars;
        SessionTimeoutMinutes = sessionTimeoutMinutes;
        SessionTimeout = sessionTimeoutMinutes; // Keep in sync
        MaxLoginAttempts = maxLoginAttempts;
        EnableAuditLogging = enableAuditLogging;
        SingleSessionPerUser = singleSessionPerUser;
        EnableIpRestrictions = enableIpRestrictions;
        // Each entry is trimmed before joining, so ["a ", " b"] is stored as "a,b"; a null or
        // empty list stores null.
        AllowedIpAddresses = allowedIpAddresses != null && allowedIpAddresses.Any() 
            ? string.Join(",", allowedIpAddresses.Select(ip => ip.Trim()))
            : null;
        AllowDataExport = allowDataExport;
        RequireApprovalForExport = requireApprovalForExport;
        LogAllActivity = logAllActivity;
        AlertOnSuspiciousActivity = alertOnSuspiciousActivity;
        AuditRetentionDays = auditRetentionDays;
        UpdatedAt = DateTime.UtcNow;

        // Raised on every successful call, even when no value changed.
        AddDomainEvent(new SecuritySettingsUpdatedEvent(this));
    }

    public bool IsIpAddressAllowed(string ipAddress)
    {
        // A null allow-list means no restriction even when EnableIpRestrictions is true, so
        // enabling restrictions with an empty list admits every address.
        if (!EnableIpRestrictions || string.IsNullOrWhiteSpace(AllowedIpAddresses))
            return true; // No restrictions

        // Uses the same split-and-trim as GetAllowedIpAddresses, and rebuilds the list on every
        // check.
        var allowedIps = AllowedIpAddresses
            .Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(ip => ip.Trim())
            .ToList();

        // Matches are whole-string, case-insensitive comparisons, and a single "*" entry admits
        // any address. Blank entries left by the join are dropped by RemoveEmptyEntries.
        return allowedIps.Contains(ipAddress, StringComparer.OrdinalIgnoreCase) ||
               allowedIps.Contains("*"); // Wildcard support
    }

    public List<string> GetAllowedIpAddresses()
    {
        if (string.IsNullOrWhiteSpace(AllowedIpAddresses))
            return new List<string>();

        // Returns a new list on each call, so changing the list does not alter the stored string.
        return AllowedIpAddresses
            .Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(ip => ip.Trim())
            .ToList();
    }
}

/// <summary>
/// Carries the settings instance and the UTC time at which the event object was built.
/// </summary>
public class SecuritySettingsCreatedEvent : IDomainEvent
{
    public SecuritySettingsCreatedEvent(SecuritySettings settings)
    {
        Settings = settings;
        OccurredAt = DateTime.UtcNow;
    }

    public SecuritySettings Settings { get; }
    public DateTime OccurredAt { get; }
}

/// <summary>
/// Update queues this event with a reference to the live settings, so handlers read the values as
/// they are when they run.
/// </summary>
public class SecuritySettingsUpdatedEvent : IDomainEvent
{
    public SecuritySettingsUpdatedEvent(SecuritySettings settings)
    {
        Settings = settings;
        OccurredAt = DateTime.UtcNow;
    }

    public SecuritySettings Settings { get; }
    public DateTime OccurredAt { get; }
}
