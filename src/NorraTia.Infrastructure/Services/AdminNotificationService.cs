/*
 * Works out which email addresses receive admin alerts: global recipients, recipients for one
 * organization, and recipients for one alert type. Global recipients come from the first non-empty
 * of three configuration sources. If all three are empty, they may come from users in the
 * SuperAdmin role instead. Organization and alert-type lookups read their own configuration lists
 * and otherwise fall back to the global list. Every returned list is trimmed, lowercased and
 * deduplicated. Global and alert-type results stay in the memory cache for five minutes, so
 * configuration or role changes show up only after an entry expires.
 */
using NorraTia.Application.Interfaces;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using NorraTia.Domain.Identity;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Implementation of admin notification service
/// Retrieves admin emails from configuration and database
/// </summary>
public class AdminNotificationService : IAdminNotificationService
{
    private readonly IConfiguration _configuration;
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly IMemoryCache _cache;
    private readonly ILogger<AdminNotificationService> _logger;
    
    private const string GlobalAdminsCacheKey = "AdminNotification:GlobalAdmins";
    private const string AlertTypeCacheKeyPrefix = "AdminNotification:AlertType:";
    /// <summary>
    /// Fixed expiration applied to both the global entry and each alert-type entry.
    /// </summary>
    private static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(5);

    public AdminNotificationService(
        IConfiguration configuration,
        UserManager<ApplicationUser> userManager,
        IMemoryCache cache,
        ILogger<AdminNotificationService> logger)
    {
        _configuration = configuration;
        _userManager = userManager;
        _cache = cache;
        _logger = logger;
    }

    /// <summary>
    /// Sources are tried in order and the first non-empty one wins; for example, once
    /// AdminAlerts:GlobalAdminEmails has entries, the legacy keys are never read. An empty result
    /// is cached too, so when no recipients exist the sources are rechecked at most every five
    /// minutes.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetGlobalAdminEmailsAsync(CancellationToken cancellationToken = default)
    {
        // Check cache first
        if (_cache.TryGetValue(GlobalAdminsCacheKey, out IReadOnlyList<string>? cached) && cached != null)
        {
            return cached;
        }

        var emails = new List<string>();

        // 1. Check configuration
        var configEmails = _configuration.GetSection("AdminAlerts:GlobalAdminEmails").Get<string[]>();
        if (configEmails != null && configEmails.Length > 0)
        {
            emails.AddRange(configEmails.Where(e => !string.IsNullOrWhiteSpace(e)));
            _logger.LogDebug("Found {Count} admin emails from AdminAlerts:GlobalAdminEmails config", emails.Count);
        }

        // 2. Check legacy Feedback:AdminAlertEmails
        if (emails.Count == 0)
        {
            var feedbackEmails = _configuration.GetSection("Feedback:AdminAlertEmails").Get<string[]>();
            if (feedbackEmails != null && feedbackEmails.Length > 0)
            {
                emails.AddRange(feedbackEmails.Where(e => !string.IsNullOrWhiteSpace(e)));
                _logger.LogDebug("Found {Count} admin emails from Feedback:AdminAlertEmails config", emails.Count);
            }
        }

        // 3. Check legacy Feedback:AdminEmail (single email)
        if (emails.Count == 0)
        {
            var adminEmail = _configuration["Feedback:AdminEmail"];
            if (!string.IsNullOrWhiteSpace(adminEmail))
            {
                emails.Add(adminEmail);
                _logger.LogDebug("Found admin email from Feedback:AdminEmail config");
            }
        }

        // 4. Fallback: Query database for SuperAdmin role users
        var fallbackToDatabase = _configuration.GetValue<bool>("AdminAlerts:FallbackToSuperAdminRole", defaultValue: true);
        if (emails.Count == 0 && fallbackToDatabase)
        {
            var superAdminEmails = await GetSuperAdminEmailsFromDatabaseAsync();
            emails.AddRange(superAdminEmails);
            _logger.LogDebug("Found {Count} admin emails from SuperAdmin role in database", emails.Count);
        }

        // Deduplicate and normalize
        var uniqueEmails = emails
            .Where(e => !string.IsNullOrWhiteSpace(e))
            .Select(e => e.Trim().ToLowerInvariant())
            .Distinct()
            .ToList();

        // Cache the result
        _cache.Set(GlobalAdminsCacheKey, uniqueEmails.AsReadOnly(), CacheDuration);

        if (uniqueEmails.Count == 0)
        {
            _logger.LogWarning("No global admin emails found in config or database");
        }

        return uniqueEmails.AsReadOnly();
    }

    public async Task<IReadOnlyList<string>> GetOrganizationAdminEmailsAsync(Guid organizationId, CancellationToken cancellationToken = default)
    {
        // Check per-organization config first
        var orgConfigKey = $"AdminAlerts:Organizations:{organizationId}:AdminEmails";
        var orgEmails = _configuration.GetSection(orgConfigKey).Get<string[]>();
        
        // This result is not cached and configuration is read on every call; only the fallback
        // path goes through the global cache.
        if (orgEmails != null && orgEmails.Length > 0)
        {
            return orgEmails
                .Where(e => !string.IsNullOrWhiteSpace(e))
                .Select(e => e.Trim().ToLowerInvariant())
                .Distinct()
                .ToList()
                .AsReadOnly();
        }

        // Fallback to global admins
        return await GetGlobalAdminEmailsAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<string>> GetAdminEmailsForAlertTypeAsync(string alertType, CancellationToken cancellationToken = default)
    {
        // A null or blank alert type skips the per-type cache and configuration entirely.
        if (string.IsNullOrWhiteSpace(alertType))
        {
            return await GetGlobalAdminEmailsAsync(cancellationToken);
        }

        // Check cache
        var cacheKey = AlertTypeCacheKeyPrefix + alertType;
        if (_cache.TryGetValue(cacheKey, out IReadOnlyList<string>? cached) && cached != null)
        {
            return cached;
        }

        // Check alert-type specific config
        var configEmails = _configuration.GetSection($"AdminAlerts:AlertTypes:{alertType}:Emails").Get<string[]>();
        
        IReadOnlyList<string> result;
        if (configEmails != null && configEmails.Length > 0)
        {
            result = configEmails
                .Where(e => !string.IsNullOrWhiteSpace(e))
                .Select(e => e.Trim().ToLowerInvariant())
                .Distinct()
                .ToList()
                .AsReadOnly();
            _logger.LogDebug("Found {Count} admin emails for alert type '{AlertType}' from config", result.Count, alertType);
        }
        else
        {
            // The global list is stored again under this alert type's key. That copy can outlive a
            // refresh of the global entry by up to five minutes.
            result = await GetGlobalAdminEmailsAsync(cancellationToken);
        }

        // Cache the result
        _cache.Set(cacheKey, result, CacheDuration);

        return result;
    }

    /// <summary>
    /// Any exception from the role lookup is logged and turned into an empty list. The caller then
    /// caches that empty list as the global result.
    /// </summary>
    private async Task<List<string>> GetSuperAdminEmailsFromDatabaseAsync()
    {
        try
        {
            var superAdmins = await _userManager.GetUsersInRoleAsync("SuperAdmin");
            
            // Users with no email are dropped here; trimming and lowercasing are left to
            // GetGlobalAdminEmailsAsync.
            return superAdmins
                .Where(u => !string.IsNullOrWhiteSpace(u.Email))
                .Select(u => u.Email!)
                .ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to retrieve SuperAdmin users from database");
            return new List<string>();
        }
    }
}
