/*
 * Builds a list of configuration problems for each enabled advertising and social platform by
 * reading platform settings and connected-account rows from the tenant database.
 * ValidateAllPlatformsAsync reads the enabled platforms and sends each one to its own check. Each
 * check re-reads its own enabled settings row and returns an empty list when there is none.
 * Settings-level problems come from text matches in AdditionalConfig or from the developer token
 * field and carry no organization or connection ids. Connection-level problems come from the
 * comma-separated Scopes or the RefreshToken of connections whose status is Connected, and they
 * carry both ids. The shown checks only query and return new problem objects; nothing is saved
 * back.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces.Dpp;
using NorraTia.Application.Jobs.Dpp;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services.Dpp.Core;

public class DppPlatformValidationService : IDppPlatformValidationService
{
    /// <summary>
    /// Source of both DppSystemSettings rows, which hold one platform's app-wide config, and
    /// DppPlatformConnection rows, which hold the per-organization connected accounts that the
    /// checks scan.
    /// </summary>
    private readonly TenantDbContext _dbContext;
    private readonly IDppOAuthService _oauthService;
    private readonly ILogger<DppPlatformValidationService> _logger;

    public DppPlatformValidationService(
        TenantDbContext dbContext,
        IDppOAuthService oauthService,
        ILogger<DppPlatformValidationService> logger)
    {
        _dbContext = dbContext;
        _oauthService = oauthService;
        _logger = logger;
    }

    /// <summary>
    /// Problems are appended in the order the platforms come back from the query. If two enabled
    /// settings rows share a platform, that platform's check runs twice and its problems appear
    /// twice.
    /// </summary>
    public async Task<List<DppConfigurationProblem>> ValidateAllPlatformsAsync(CancellationToken cancellationToken = default)
    {
        var problems = new List<DppConfigurationProblem>();

        // Get all enabled platforms
        var platforms = await _dbContext.Set<DppSystemSettings>()
            .Where(s => s.IsEnabled)
            .Select(s => s.Platform)
            .ToListAsync(cancellationToken);

        // The platform query above is outside the try, so a failure there propagates to the
        // caller. Failures inside the loop do not.
        foreach (var platform in platforms)
        {
            // A throw from one platform's check is logged and that platform contributes nothing,
            // but the other platforms still run. This includes a cancellation raised by a query
            // inside a check, so a cancelled token yields the problems gathered so far rather than
            // an exception.
            try
            {
                // Platforms without a case here, for example a new enum value, are silently
                // treated as having no problems.
                var platformProblems = platform switch
                {
                    DppPlatform.Meta => await ValidateMetaAsync(cancellationToken),
                    DppPlatform.LinkedIn => await ValidateLinkedInAsync(cancellationToken),
                    DppPlatform.TikTok => await ValidateTikTokAsync(cancellationToken),
                    DppPlatform.X => await ValidateXAsync(cancellationToken),
                    DppPlatform.Google => await ValidateGoogleAsync(cancellationToken),
                    _ => new List<DppConfigurationProblem>()
                };
                problems.AddRange(platformProblems);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to validate platform {Platform}", platform);
            }
        }

        return problems;
    }

    /// <summary>
    /// Runs a settings-level check first, then one scope check per connected Meta account. Returns
    /// an empty list when Meta has no enabled settings row.
    /// </summary>
    public async Task<List<DppConfigurationProblem>> ValidateMetaAsync(CancellationToken cancellationToken = default)
    {
        var problems = new List<DppConfigurationProblem>();
        var settings = await _dbContext.Set<DppSystemSettings>()
            .FirstOrDefaultAsync(s => s.Platform == DppPlatform.Meta && s.IsEnabled, cancellationToken);
        if (settings == null) return problems;

        // 1. Groups deprecation check
        problems.Add(new DppConfigurationProblem
        {
            Platform = DppPlatform.Meta,
            ProblemType = ConfigProblemType.MetaGroupsApiDeprecated,
            Message = "Facebook Groups API was deprecated April 2024. Group posting is not available via API. Use Pages for automated posting - Groups require manual posting through Facebook."
        });

        // 2. Check app mode from AdditionalConfig (search for "app_mode":"development")
        if (settings.AdditionalConfig != null && settings.AdditionalConfig.Contains("\"app_mode\":\"development\"", StringComparison.OrdinalIgnoreCase))
        {
            // The match is a case-insensitive substring test on the raw text, so it fires only
            // when the key and value appear exactly as written, with no whitespace around the
            // colon.
            problems.Add(new DppConfigurationProblem
            {
                Platform = DppPlatform.Meta,
                ProblemType = ConfigProblemType.MetaAppNotReviewed,
                Message = "Meta app is in development mode. Submit for app review to enable production access."
            });
        }

        // 3. Check scopes on active connections
        var connections = await _dbContext.Set<DppPlatformConnection>()
            .Where(c => c.Platform == DppPlatform.Meta && c.Status == ConnectionStatus.Connected)
            .ToListAsync(cancellationToken);

        // Each connection yields at most one problem, listing every missing scope. For example,
        // Scopes "ads_management,pages_manage_posts" gives one problem naming business_management.
        // A null Scopes gives one problem naming all three.
        foreach (var conn in connections)
        {
            var requiredScopes = new[] { "ads_management", "business_management", "pages_manage_posts" };
            // Entries are split on commas only and are not trimmed. Matching below uses Contains,
            // so a leading space still matches, and so does any longer scope name that includes
            // the required one.
            var grantedScopes = conn.Scopes?.Split(',', StringSplitOptions.RemoveEmptyEntries) ?? Array.Empty<string>();
            var missing = requiredScopes.Where(p => !grantedScopes.Any(s => s.Contains(p, StringComparison.OrdinalIgnoreCase))).ToList();
            if (missing.Any())
            {
                problems.Add(new DppConfigurationProblem
                {
                    Platform = DppPlatform.Meta,
                    ProblemType = ConfigProblemType.MetaPermissionsMissing,
                    Message = $"Meta connection missing permissions: {string.Join(", ", missing)}. Re-authorize to grant these permissions.",
                    OrganizationId = conn.OrganizationId,
                    ConnectionId = conn.Id
                });
            }
        }

        return problems;
    }

    /// <summary>
    /// Adds no settings-level problems. The enabled settings row only gates whether the connections
    /// are checked at all. Each connected account can add up to two problems.
    /// </summary>
    public async Task<List<DppConfigurationProblem>> ValidateLinkedInAsync(CancellationToken cancellationToken = default)
    {
        var problems = new List<DppConfigurationProblem>();
        var settings = await _dbContext.Set<DppSystemSettings>()
            .FirstOrDefaultAsync(s => s.Platform == DppPlatform.LinkedIn && s.IsEnabled, cancellationToken);
        if (settings == null) return problems;

        var connections = await _dbContext.Set<DppPlatformConnection>()
            .Where(c => c.Platform == DppPlatform.LinkedIn && c.Status == ConnectionStatus.Connected)
            .ToListAsync(cancellationToken);

        foreach (var conn in connections)
        {
            // 1. Check organization admin access scope
            var requiredOrgScopes = new[] { "w_organization_social", "r_organization_social", "rw_organization_admin" };
            var grantedScopes = conn.Scopes?.Split(',', StringSplitOptions.RemoveEmptyEntries) ?? Array.Empty<string>();
            // Unlike the Meta and TikTok checks, this passes when any one of the three scopes is
            // present, not all of them. For example, "r_organization_social,r_liteprofile" passes
            // this check.
            var hasOrgAccess = requiredOrgScopes.Any(r => grantedScopes.Any(g => g.Contains(r, StringComparison.OrdinalIgnoreCase)));
            if (!hasOrgAccess)
            {
                problems.Add(new DppConfigurationProblem
                {
                    Platform = DppPlatform.LinkedIn,
                    ProblemType = ConfigProblemType.MissingOrganizationAdminAccess,
                    Message = "LinkedIn connection lacks organization admin access. User must be admin of a LinkedIn Company Page.",
                    OrganizationId = conn.OrganizationId,
                    ConnectionId = conn.Id
                });
            }

            // 2. Check if Marketing API access is granted (optional)
            var hasMarketingAccess = grantedScopes.Any(s => s.Contains("ads_", StringComparison.OrdinalIgnoreCase) || s.Contains("rw_ads", StringComparison.OrdinalIgnoreCase));
            // "rw_ads" is listed separately because it does not contain the "ads_" substring. The
            // problem added here is informational, since marketing access is optional.
            if (!hasMarketingAccess)
            {
                problems.Add(new DppConfigurationProblem
                {
                    Platform = DppPlatform.LinkedIn,
                    ProblemType = ConfigProblemType.LinkedInApiAccessLimited,
                    Message = "LinkedIn Marketing API access not granted. Paid advertising features unavailable.",
                    OrganizationId = conn.OrganizationId,
                    ConnectionId = conn.Id
                });
            }
        }

        return problems;
    }

    /// <summary>
    /// The sandbox check and the review-pending check are independent, so an enabled TikTok
    /// settings row can produce both, followed by one problem per connection that lacks a video
    /// scope.
    /// </summary>
    public async Task<List<DppConfigurationProblem>> ValidateTikTokAsync(CancellationToken cancellationToken = default)
    {
        var problems = new List<DppConfigurationProblem>();
        var settings = await _dbContext.Set<DppSystemSettings>()
            .FirstOrDefaultAsync(s => s.Platform == DppPlatform.TikTok && s.IsEnabled, cancellationToken);
        if (settings == null) return problems;

        // 1. Check sandbox mode from AdditionalConfig
        if (settings.AdditionalConfig != null && settings.AdditionalConfig.Contains("\"sandbox\":true", StringComparison.OrdinalIgnoreCase))
        {
            problems.Add(new DppConfigurationProblem
            {
                Platform = DppPlatform.TikTok,
                ProblemType = ConfigProblemType.TikTokSandboxMode,
                Message = "TikTok app is in sandbox mode. Submit for review to enable production posting."
            });
        }

        // 2. Check review status
        if (settings.AdditionalConfig != null && settings.AdditionalConfig.Contains("\"review_status\":\"pending\"", StringComparison.OrdinalIgnoreCase))
        {
            problems.Add(new DppConfigurationProblem
            {
                Platform = DppPlatform.TikTok,
                ProblemType = ConfigProblemType.TikTokReviewPending,
                Message = "TikTok app review is pending. Content posting limited until approval."
            });
        }

        // 3. Check video scopes on connections (required for posting)
        var connections = await _dbContext.Set<DppPlatformConnection>()
            .Where(c => c.Platform == DppPlatform.TikTok && c.Status == ConnectionStatus.Connected)
            .ToListAsync(cancellationToken);

        // Each connection yields at most one problem, whichever of the two scopes is missing. It
        // shares its ProblemType with the settings-level review check and differs from it by
        // carrying OrganizationId and ConnectionId.
        foreach (var conn in connections)
        {
            var requiredScopes = new[] { "video.publish", "video.list" };
            var grantedScopes = conn.Scopes?.Split(',', StringSplitOptions.RemoveEmptyEntries) ?? Array.Empty<string>();
            var missing = requiredScopes.Where(r => !grantedScopes.Any(g => g.Contains(r, StringComparison.OrdinalIgnoreCase))).ToList();
            if (missing.Any())
            {
                problems.Add(new DppConfigurationProblem
                {
                    Platform = DppPlatform.TikTok,
                    ProblemType = ConfigProblemType.TikTokReviewPending,
                    Message = $"TikTok video publishing scope not granted. Re-authorize with video.publish permission.",
                    OrganizationId = conn.OrganizationId,
                    ConnectionId = conn.Id
                });
            }
        }

        return problems;
    }

    /// <summary>
    /// Exactly one tier is settled from AdditionalConfig, then each connected account is checked
    /// for a refresh token.
    /// </summary>
    public async Task<List<DppConfigurationProblem>> ValidateXAsync(CancellationToken cancellationToken = default)
    {
        var problems = new List<DppConfigurationProblem>();
        var settings = await _dbContext.Set<DppSystemSettings>()
            .FirstOrDefaultAsync(s => s.Platform == DppPlatform.X && s.IsEnabled, cancellationToken);
        if (settings == null) return problems;

        // 1. Check tier from AdditionalConfig
        var tier = "free";
        // The tier checks run in the order pro, basic, enterprise, and the first match wins. A
        // null config, a config with no tier key, or an unlisted value leaves the tier at "free".
        if (settings.AdditionalConfig != null)
        {
            if (settings.AdditionalConfig.Contains("\"tier\":\"pro\"", StringComparison.OrdinalIgnoreCase)) tier = "pro";
            else if (settings.AdditionalConfig.Contains("\"tier\":\"basic\"", StringComparison.OrdinalIgnoreCase)) tier = "basic";
            else if (settings.AdditionalConfig.Contains("\"tier\":\"enterprise\"", StringComparison.OrdinalIgnoreCase)) tier = "enterprise";
        }

        // Only the free and basic tiers produce a problem. Pro and enterprise fall through the
        // switch with nothing added.
        switch (tier)
        {
            case "free":
                problems.Add(new DppConfigurationProblem
                {
                    Platform = DppPlatform.X,
                    ProblemType = ConfigProblemType.XFreeTier,
                    Message = "X API is on Free tier. Limited to 1,500 tweets/month read and 50 tweets/month write. Upgrade for full functionality."
                });
                break;
            case "basic":
                problems.Add(new DppConfigurationProblem
                {
                    Platform = DppPlatform.X,
                    ProblemType = ConfigProblemType.XBasicTier,
                    Message = "X API is on Basic tier ($100/mo). Limited to 50,000 tweets/month read and 100 tweets/day write. Consider Pro tier for high-volume posting."
                });
                break;
        }

        // 2. Check OAuth 2.0 setup on connections (if accounts exist)
        var connections = await _dbContext.Set<DppPlatformConnection>()
            .Where(c => c.Platform == DppPlatform.X && c.Status == ConnectionStatus.Connected)
            .ToListAsync(cancellationToken);

        // A connection counts as OAuth 1.0a whenever its RefreshToken is null or empty, so any
        // OAuth 2.0 connection stored without a refresh token is reported the same way.
        foreach (var conn in connections)
        {
            // If using OAuth 1.0a, recommend OAuth 2.0
            if (string.IsNullOrEmpty(conn.RefreshToken)) // OAuth 2.0 uses refresh tokens; 1.0a uses key/secret
            {
                problems.Add(new DppConfigurationProblem
                {
                    Platform = DppPlatform.X,
                    ProblemType = ConfigProblemType.XApiAccessLimited,
                    Message = "X connection using OAuth 1.0a. Re-authorize with OAuth 2.0 for full API v2 access.",
                    OrganizationId = conn.OrganizationId,
                    ConnectionId = conn.Id
                });
            }
        }

        return problems;
    }

    /// <summary>
    /// Returns at most one problem. A test-mode token is only looked for when a developer token is
    /// present and AdditionalConfig is non-null, so a missing token hides any test-mode flags.
    /// </summary>
    public async Task<List<DppConfigurationProblem>> ValidateGoogleAsync(CancellationToken cancellationToken = default)
    {
        var problems = new List<DppConfigurationProblem>();
        var settings = await _dbContext.Set<DppSystemSettings>()
            .FirstOrDefaultAsync(s => s.Platform == DppPlatform.Google && s.IsEnabled, cancellationToken);
        if (settings == null) return problems;

        // 1. Check developer token from DeveloperTokenEncrypted
        if (string.IsNullOrEmpty(settings.DeveloperTokenEncrypted))
        {
            problems.Add(new DppConfigurationProblem
            {
                Platform = DppPlatform.Google,
                ProblemType = ConfigProblemType.GoogleDeveloperTokenMissing,
                Message = "Google Ads Developer Token not configured. Required for all Google Ads API calls. Get token from Google Ads Manager -> Tools & Settings -> API Center."
            });
        }
        else if (settings.AdditionalConfig != null)
        {
            // Either marker is enough. Both use the same exact-text, case-insensitive substring
            // match as the other platform checks.
            if (settings.AdditionalConfig.Contains("\"access_level\":\"test\"", StringComparison.OrdinalIgnoreCase) ||
                settings.AdditionalConfig.Contains("\"test_account\":true", StringComparison.OrdinalIgnoreCase))
            {
                problems.Add(new DppConfigurationProblem
                {
                    Platform = DppPlatform.Google,
                    ProblemType = ConfigProblemType.GoogleDeveloperTokenTestMode,
                    Message = "Google Ads Developer Token is in Test mode. Apply for Basic or Standard access for production campaigns."
                });
            }
        }

        return problems;
    }
}
