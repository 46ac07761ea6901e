using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Centralized builder for all app-hosted URLs (emails, invites, portal, billing, support,
/// account recovery, subscription, etc.).
/// Priority: Database SystemSettings > Configuration (App:BaseUrl) > Dev Fallback
/// </summary>
public class AppLinkBuilder : IAppLinkBuilder
{
    private readonly IServiceProvider _serviceProvider;
    private readonly IConfiguration _configuration;
    private readonly IHostEnvironment _environment;
    private readonly ILogger<AppLinkBuilder> _logger;

    /// <summary>
    /// Cache fields are unsynchronized; concurrent callers may each query the database, with the
    /// last write winning.
    /// </summary>
    private string? _cachedBaseUrl;
    private DateTime _lastCacheTime = DateTime.MinValue;

    private static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(5);

    public AppLinkBuilder(
        IServiceProvider serviceProvider,
        IConfiguration configuration,
        IHostEnvironment environment,
        ILogger<AppLinkBuilder> logger)
    {
        _serviceProvider = serviceProvider;
        _configuration = configuration;
        _environment = environment;
        _logger = logger;
    }

    /// <summary>
    /// Gets BaseUrl with smart caching and multiple fallbacks.
    /// Cache expires after 5 minutes to allow updates without restart.
    /// Priority: Database > Configuration > Dev Fallback
    /// If none configured → Throws critical error outside Development
    /// </summary>
    public string GetBaseUrl()
    {
        // ✅ Check cache first
        if (_cachedBaseUrl != null && (DateTime.UtcNow - _lastCacheTime) < CacheDuration)
        {
            return _cachedBaseUrl;
        }

        // ✅ 1. Database (dynamic override from admin, CurrentSetting)
        var dbBaseUrl = GetBaseUrlFromDatabase();
        // A blank stored value is treated as absent and falls through to configuration.
        if (!string.IsNullOrWhiteSpace(dbBaseUrl))
        {
            _cachedBaseUrl = Normalize(dbBaseUrl);
            _lastCacheTime = DateTime.UtcNow;
            _logger.LogInformation("✅ BaseUrl from DATABASE: {BaseUrl} (cache expires in {Minutes} min)", _cachedBaseUrl, CacheDuration.TotalMinutes);
            return _cachedBaseUrl;
        }

        // ✅ 2. appsettings / env var (App:BaseUrl via IConfiguration)
        var configUrl = _configuration["App:BaseUrl"];
        if (!string.IsNullOrWhiteSpace(configUrl))
        {
            _cachedBaseUrl = Normalize(configUrl);
            _lastCacheTime = DateTime.UtcNow;
            _logger.LogInformation("✅ BaseUrl from CONFIGURATION: {BaseUrl}", _cachedBaseUrl);
            return _cachedBaseUrl;
        }

        // ✅ 3. Development only fallback
        if (_environment.IsDevelopment())
        {
            _cachedBaseUrl = "https://localhost:7228"; // Default HTTPS development URL
            _logger.LogWarning("⚠️ BaseUrl using DEVELOPMENT FALLBACK: {BaseUrl}", _cachedBaseUrl);
            return _cachedBaseUrl;
        }

        // 🚨 4. CRITICAL: Production without configuration
        throw new InvalidOperationException(
            "CRITICAL: App:BaseUrl not configured in database, environment variables, or appsettings.json! " +
            "Set via Admin UI (System Settings) or App__BaseUrl environment variable. " +
            "Examples: https://www.sample-host.example, https://test.sample-host.example"
        );
    }

    private string? GetBaseUrlFromDatabase()
    {
        try
        {
            // A scope is created per lookup so a scoped DbContext can be used from this
            // longer-lived service.
            using var scope = _serviceProvider.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<TenantDbContext>();
            var setting = db.SystemSettings.AsNoTracking().FirstOrDefault(s => s.Key == "App:BaseUrl");
            return setting?.Value;
        }
        catch (Exception ex)
        {
            // Any database error, including a missing table, is logged and falls back to
            // configuration instead of failing link building.
            _logger.LogWarning(ex, "Could not read BaseUrl from database, using configuration fallback");
            return null;
        }
    }

    public string BuildLoginUrl()
    {
        return $"{GetBaseUrl()}/auth/login";
    }

    public string BuildVerifyEmailUrl(string email, string token)
    {
        // Email and token are escaped so characters like + or & in them survive the query string.
        return $"{GetBaseUrl()}/auth/verify-email?email={Uri.EscapeDataString(email)}&token={Uri.EscapeDataString(token)}";
    }

    public string BuildResetPasswordUrl(string email, string token)
    {
        return $"{GetBaseUrl()}/auth/reset-password?email={Uri.EscapeDataString(email)}&token={Uri.EscapeDataString(token)}";
    }

    public string BuildSecuritySettingsUrl()
    {
        return $"{GetBaseUrl()}/app/settings/organization-security";
    }

    public string BuildSubscriptionSettingsUrl()
    {
        return $"{GetBaseUrl()}/app/subscription";
    }

    public string BuildPricingUrl()
    {
        return $"{GetBaseUrl()}/pricing";
    }

    public string BuildPrivacyUrl()
    {
        return $"{GetBaseUrl()}/privacy";
    }

    public string BuildUnsubscribeUrl()
    {
        return $"{GetBaseUrl()}/unsubscribe";
    }

    public string BuildRedemptionUrl(string giftCode)
    {
        // Create redemption URL - links to gift redemption page
        return $"{GetBaseUrl()}/redeem/{Uri.EscapeDataString(giftCode)}";
    }

    public string BuildGiftSuccessUrl(string sessionId)
    {
        // Create gift success URL - links to gift purchase success page
        return $"{GetBaseUrl()}/gift/success?session_id={Uri.EscapeDataString(sessionId)}";
    }

    public string BuildGiftCancelUrl()
    {
        // Create gift cancel URL - links to cancellation handling page
        return $"{GetBaseUrl()}/gift/cancel";
    }

    public string BuildMarketplaceSuccessUrl(string sessionId)
    {
        // Marketplace payment completion URL
        return $"{GetBaseUrl()}/marketplace/success?session_id={Uri.EscapeDataString(sessionId)}";
    }

    public string BuildMarketplaceCancelUrl()
    {
        // Marketplace payment cancellation URL
        return $"{GetBaseUrl()}/marketplace/cancel";
    }

    public string BuildPublicRailroadUrl(string slug)
    {
        // Create public railroad URL - useful for QR codes and sharing public pages
        return $"{GetBaseUrl()}/railroad/{Uri.EscapeDataString(slug)}";
    }

    public string BuildPublicVanityUrl(string vanityUrl)
    {
        // Create public vanity URL - useful for QR codes and sharing custom URLs
        return $"{GetBaseUrl()}/r/{Uri.EscapeDataString(vanityUrl)}";
    }

    public string BuildPublicSubdomainUrl(string subdomain)
    {
        // Create subdomain URL - extracts base domain from BaseUrl and prepends subdomain
        var baseDomain = GetBaseDomain();
        return $"https://{subdomain}.{baseDomain}";
    }

    public string GetPublicPageUrlPrefix()
    {
        // Get URL prefix for public pages (e.g., "railroad.com/railroad/")
        var baseUrl = GetBaseUrl();
        var uri = new Uri(baseUrl);
        // Port 80 is omitted even for https and 443 even for http, so a mismatched scheme and port
        // loses its port.
        return $"{uri.Host}{(uri.Port != 443 && uri.Port != 80 ? $":{uri.Port}" : "")}/railroad/";
    }

    /// <summary>
    /// Gets the base domain from the current BaseUrl (without protocol, leading "www." or trailing slash)
    /// </summary>
    public string GetBaseDomain()
    {
        // Throws UriFormatException if the stored or configured value is not an absolute URI after
        // normalization.
        var uri = new Uri(GetBaseUrl());
        var host = uri.Host;
        // Strip a leading "www."
        if (host.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
        {
            host = host[4..];
        }
        // Append port if non-standard
        return uri.Port != 443 && uri.Port != 80 ? $"{host}:{uri.Port}" : host;
    }

    private static string Normalize(string value)
    {
        var result = value.Trim();

        // Any value starting with "http" counts as having a scheme, so a host like
        // "httpbin.example" is left without one.
        if (!result.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            result = $"https://{result}";

        return result.TrimEnd('/');
    }
}
