/*
 * Decides whether an organization may use a feature or add items, photos, team members or AI
 * analyses under its subscription plan. Every Can* method first resolves the plan through
 * GetPlanFeaturesAsync, which falls back to Starter features when there is no active subscription
 * or it has no plan. Quota checks then count rows in the tenant database that have no DeletedAt,
 * compare them to the plan limit, and return a QuotaValidationResult that is Allowed, Denied (with
 * a suggested tier) or FeatureNotAvailable. GetQuotaUsageAsync runs the same counts and returns
 * them as a usage snapshot. The service keeps no state between calls beyond its injected
 * dependencies.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common.Models;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.ValueObjects;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Service for enforcing subscription limits and quotas
/// </summary>
public class SubscriptionEnforcementService : ISubscriptionEnforcementService
{
    /// <summary>
    /// Source of every count and sum in this service; each query filters on DeletedAt == null, so
    /// soft-deleted rows never use up quota.
    /// </summary>
    private readonly TenantDbContext _context;
    /// <summary>
    /// Supplies the active subscription, whose Plan.Features sets the limits and whose period dates
    /// bound the AI usage window.
    /// </summary>
    private readonly ISubscriptionService _subscriptionService;
    private readonly ILogger<SubscriptionEnforcementService> _logger;

    public SubscriptionEnforcementService(
        TenantDbContext context,
        ISubscriptionService subscriptionService,
        ILogger<SubscriptionEnforcementService> logger)
    {
        _context = context;
        _subscriptionService = subscriptionService;
        _logger = logger;
    }

    /// <summary>
    /// Counts the organization's rolling stock that is not deleted and checks it against
    /// MaxInventoryItems, the limit that Denied results report.
    /// </summary>
    public async Task<QuotaValidationResult> CanAddInventoryItemAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default)
    {
        var features = await GetPlanFeaturesAsync(organizationId, cancellationToken);
        var currentCount = await _context.RollingStocks
            .Where(r => r.OrganizationId == organizationId && r.DeletedAt == null)
            .CountAsync(cancellationToken);

        // Unlimited check
        if (features.MaxInventoryItems == int.MaxValue)
        {
            // int.MaxValue is the sentinel for an unlimited plan, so the comparison below is
            // skipped.
            return QuotaValidationResult.Allowed("Inventory Items", currentCount, features.MaxInventoryItems);
        }

        // Uses >= because the check runs before the new item is added: with a limit of 100, a
        // count of 99 is allowed (it becomes 100) and a count of 100 is denied.
        if (currentCount >= features.MaxInventoryItems)
        {
            _logger.LogWarning(
                "Organization {OrganizationId} has reached inventory limit: {Current}/{Max}",
                organizationId, currentCount, features.MaxInventoryItems);

            return QuotaValidationResult.Denied(
                "Inventory Items",
                $"You have reached your plan's limit of {features.MaxInventoryItems} items. Upgrade your plan to add more items.",
                currentCount,
                features.MaxInventoryItems,
                GetSuggestedUpgradeTier(features.MaxInventoryItems));
        }

        return QuotaValidationResult.Allowed("Inventory Items", currentCount, features.MaxInventoryItems);
    }

    /// <summary>
    /// Runs two checks in order and stops at the first failure: the per-item photo count, then the
    /// organization's total stored bytes, each including the incoming photoCount and
    /// totalSizeBytes.
    /// </summary>
    public async Task<QuotaValidationResult> CanUploadPhotosAsync(
        Guid organizationId,
        Guid itemId,
        int photoCount,
        long totalSizeBytes,
        CancellationToken cancellationToken = default)
    {
        var features = await GetPlanFeaturesAsync(organizationId, cancellationToken);

        // Check photos per item
        var currentPhotoCount = await _context.Photos
            .Where(p => p.EntityId == itemId && p.DeletedAt == null)
            .CountAsync(cancellationToken);

        // Uses > on the count after upload because a whole batch is added: with a limit of 10 and
        // 8 existing photos, 2 more gives 10 and is allowed, while 3 more gives 11 and is denied.
        if (features.MaxPhotosPerItem != int.MaxValue &&
            currentPhotoCount + photoCount > features.MaxPhotosPerItem)
        {
            _logger.LogWarning(
                "Item {ItemId} in organization {OrganizationId} would exceed photos-per-item limit: {Current}+{New}/{Max}",
                itemId, organizationId, currentPhotoCount, photoCount, features.MaxPhotosPerItem);

            return QuotaValidationResult.Denied(
                "Photos Per Item",
                $"This item would exceed the {features.MaxPhotosPerItem} photos per item limit on your plan. Delete some photos or upgrade your plan.",
                currentPhotoCount,
                features.MaxPhotosPerItem,
                GetSuggestedUpgradeTierForPhotos(features.MaxPhotosPerItem));
        }

        // Check total storage
        var currentStorageBytes = await _context.Photos
            .Where(p => p.OrganizationId == organizationId && p.DeletedAt == null)
            .SumAsync(p => p.FileSize, cancellationToken);

        // The 1024L factors make the multiplication long, so 25 GB becomes 26,843,545,600 bytes
        // without int overflow. Even int.MaxValue GB stays within long range, and the int.MaxValue
        // guard below skips the comparison for that case anyway.
        var maxStorageBytes = features.MaxStorageGb * 1024L * 1024L * 1024L;

        if (features.MaxStorageGb != int.MaxValue &&
            currentStorageBytes + totalSizeBytes > maxStorageBytes)
        {
            _logger.LogWarning(
                "Organization {OrganizationId} would exceed storage limit: {Current}+{New}/{Max} bytes",
                organizationId, currentStorageBytes, totalSizeBytes, maxStorageBytes);

            // The current usage is reported in whole gigabytes with the fraction dropped, so 1.9
            // GB of photos is reported as 1.
            return QuotaValidationResult.Denied(
                "Storage",
                $"Uploading these photos would exceed your plan's {features.MaxStorageGb}GB storage limit. Consider optimizing photo sizes or upgrading your plan.",
                (int)(currentStorageBytes / 1024 / 1024 / 1024),
                features.MaxStorageGb,
                GetSuggestedUpgradeTierForStorage(features.MaxStorageGb));
        }

        // On success the result carries the per-item photo count and limit, not the storage
        // figures.
        return QuotaValidationResult.Allowed("Photo Upload", currentPhotoCount, features.MaxPhotosPerItem);
    }

    /// <summary>
    /// Same count-then-compare pattern as the inventory check, over memberships that are not
    /// deleted. A denial always suggests the "Family" tier, whatever the current limit.
    /// </summary>
    public async Task<QuotaValidationResult> CanAddTeamMemberAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default)
    {
        var features = await GetPlanFeaturesAsync(organizationId, cancellationToken);
        var currentMemberCount = await _context.OrganizationMemberships
            .Where(m => m.OrganizationId == organizationId && m.DeletedAt == null)
            .CountAsync(cancellationToken);

        if (features.MaxTeamMembers == int.MaxValue)
        {
            return QuotaValidationResult.Allowed("Team Members", currentMemberCount, features.MaxTeamMembers);
        }

        if (currentMemberCount >= features.MaxTeamMembers)
        {
            _logger.LogWarning(
                "Organization {OrganizationId} has reached team member limit: {Current}/{Max}",
                organizationId, currentMemberCount, features.MaxTeamMembers);

            return QuotaValidationResult.Denied(
                "Team Members",
                $"You have reached your plan's limit of {features.MaxTeamMembers} team member(s). Upgrade to add more members.",
                currentMemberCount,
                features.MaxTeamMembers,
                "Family");
        }

        return QuotaValidationResult.Allowed("Team Members", currentMemberCount, features.MaxTeamMembers);
    }

    /// <summary>
    /// Checks three things in order: the AI feature flag, then the zero-means-unlimited case, then
    /// usage counted since the start of the current billing period.
    /// </summary>
    public async Task<QuotaValidationResult> CanPerformAiAnalysisAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default)
    {
        var features = await GetPlanFeaturesAsync(organizationId, cancellationToken);

        if (!features.AiVisionEnabled)
        {
            return QuotaValidationResult.FeatureNotAvailable("AI Vision Analysis", "Hobbyist");
        }

        if (features.MaxAiAnalysesPerMonth == 0)
        {
            // A monthly limit of 0 means unlimited
            return QuotaValidationResult.Allowed("AI Vision Analysis", 0, 0);
        }

        // Get current period usage
        var subscription = await _subscriptionService.GetActiveSubscriptionAsync(organizationId, cancellationToken);
        // Without a subscription the window starts at midnight UTC on the first day of the current
        // calendar month.
        var periodStart = subscription?.CurrentPeriodStart ?? new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1, 0, 0, 0, DateTimeKind.Utc);

        var currentUsage = await _context.VisionAnalysisLogs
            .Where(v => v.OrganizationId == organizationId && v.CreatedAt >= periodStart && v.DeletedAt == null)
            .CountAsync(cancellationToken);

        // Uses >= because the analysis being requested is not yet logged: with a limit of 5 and 5
        // analyses logged, the request is denied.
        if (currentUsage >= features.MaxAiAnalysesPerMonth)
        {
            _logger.LogWarning(
                "Organization {OrganizationId} has reached AI analysis limit: {Current}/{Max} for period starting {PeriodStart}",
                organizationId, currentUsage, features.MaxAiAnalysesPerMonth, periodStart);

            return QuotaValidationResult.Denied(
                "AI Vision Analysis",
                $"You have reached your plan's limit of {features.MaxAiAnalysesPerMonth} AI analyses this month. Upgrade to Pro for unlimited analyses.",
                currentUsage,
                features.MaxAiAnalysesPerMonth,
                "Pro");
        }

        return QuotaValidationResult.Allowed("AI Vision Analysis", currentUsage, features.MaxAiAnalysesPerMonth);
    }

    /// <summary>
    /// Blocks the marketplace only when both MarketplaceEnabled is false and the access level is
    /// None, so either one alone grants basic access. Transactions also need
    /// MarketplaceAccessLevel.Full.
    /// </summary>
    public async Task<QuotaValidationResult> CanAccessMarketplaceAsync(
        Guid organizationId,
        bool requiresTransactionAccess = false,
        CancellationToken cancellationToken = default)
    {
        var features = await GetPlanFeaturesAsync(organizationId, cancellationToken);

        if (!features.MarketplaceEnabled && features.MarketplaceAccess == MarketplaceAccessLevel.None)
        {
            return QuotaValidationResult.FeatureNotAvailable("Marketplace", "Hobbyist");
        }

        if (requiresTransactionAccess && features.MarketplaceAccess != MarketplaceAccessLevel.Full)
        {
            return QuotaValidationResult.FeatureNotAvailable("Marketplace Transactions", "Hobbyist");
        }

        return QuotaValidationResult.Allowed("Marketplace", 0, 0);
    }

    /// <summary>
    /// Plain feature gate: if the plan flag is off, the result is FeatureNotAvailable with a
    /// suggested tier, otherwise Allowed. The zero counts mean no quota applies.
    /// </summary>
    public async Task<QuotaValidationResult> CanGenerateInsuranceReportAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default)
    {
        var features = await GetPlanFeaturesAsync(organizationId, cancellationToken);

        if (!features.InsuranceReportsEnabled)
        {
            return QuotaValidationResult.FeatureNotAvailable("Insurance Reports", "Hobbyist");
        }

        return QuotaValidationResult.Allowed("Insurance Reports", 0, 0);
    }

    /// <summary>
    /// Same gate pattern, keyed on MarketComparablesEnabled and suggesting the Pro tier.
    /// </summary>
    public async Task<QuotaValidationResult> CanViewMarketComparablesAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default)
    {
        var features = await GetPlanFeaturesAsync(organizationId, cancellationToken);

        if (!features.MarketComparablesEnabled)
        {
            // The denied attempt is logged at Information level, which the usage-limit denials
            // above do not do.
            _logger.LogInformation(
                "Organization {OrganizationId} attempted to access market comparables without Pro tier",
                organizationId);

            return QuotaValidationResult.FeatureNotAvailable("Market Comparables", "Pro");
        }

        return QuotaValidationResult.Allowed("Market Comparables", 0, 0);
    }

    /// <summary>
    /// Same gate pattern, keyed on PricePredictionsEnabled and suggesting the Pro tier.
    /// </summary>
    public async Task<QuotaValidationResult> CanViewPricePredictionsAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default)
    {
        var features = await GetPlanFeaturesAsync(organizationId, cancellationToken);

        if (!features.PricePredictionsEnabled)
        {
            _logger.LogInformation(
                "Organization {OrganizationId} attempted to access price predictions without Pro tier",
                organizationId);

            return QuotaValidationResult.FeatureNotAvailable("Price Predictions", "Pro");
        }

        return QuotaValidationResult.Allowed("Price Predictions", 0, 0);
    }

    /// <summary>
    /// Same gate pattern, keyed on InsuranceCertificatesEnabled and suggesting the Club tier.
    /// </summary>
    public async Task<QuotaValidationResult> CanGenerateInsuranceCertificateAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default)
    {
        var features = await GetPlanFeaturesAsync(organizationId, cancellationToken);

        if (!features.InsuranceCertificatesEnabled)
        {
            _logger.LogInformation(
                "Organization {OrganizationId} attempted to generate insurance certificate without Club tier",
                organizationId);

            return QuotaValidationResult.FeatureNotAvailable("Insurance Certificates", "Club");
        }

        return QuotaValidationResult.Allowed("Insurance Certificates", 0, 0);
    }

    /// <summary>
    /// Same gate pattern, keyed on CsvExportEnabled, with no logging.
    /// </summary>
    public async Task<QuotaValidationResult> CanExportDataAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default)
    {
        var features = await GetPlanFeaturesAsync(organizationId, cancellationToken);

        if (!features.CsvExportEnabled)
        {
            return QuotaValidationResult.FeatureNotAvailable("Data Export", "Hobbyist");
        }

        return QuotaValidationResult.Allowed("Data Export", 0, 0);
    }

    /// <summary>
    /// Same gate pattern, keyed on ApiAccessEnabled and suggesting the Club tier.
    /// </summary>
    public async Task<QuotaValidationResult> CanUseApiAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default)
    {
        var features = await GetPlanFeaturesAsync(organizationId, cancellationToken);

        if (!features.ApiAccessEnabled)
        {
            return QuotaValidationResult.FeatureNotAvailable("API Access", "Club");
        }

        return QuotaValidationResult.Allowed("API Access", 0, 0);
    }

    /// <summary>
    /// Builds a usage snapshot from the same soft-delete-aware counts the Can* methods use, for
    /// reporting rather than for allowing or denying an action.
    /// </summary>
    public async Task<QuotaUsageDto> GetQuotaUsageAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default)
    {
        var subscription = await _subscriptionService.GetActiveSubscriptionAsync(organizationId, cancellationToken);
        var features = await GetPlanFeaturesAsync(organizationId, cancellationToken);

        // Current state
        var inventoryCount = await _context.RollingStocks
            .Where(r => r.OrganizationId == organizationId && r.DeletedAt == null)
            .CountAsync(cancellationToken);

        var storageBytes = await _context.Photos
            .Where(p => p.OrganizationId == organizationId && p.DeletedAt == null)
            .SumAsync(p => p.FileSize, cancellationToken);

        var teamCount = await _context.OrganizationMemberships
            .Where(m => m.OrganizationId == organizationId && m.DeletedAt == null)
            .CountAsync(cancellationToken);

        // Without a subscription the AI window starts one month before now, not on the first of
        // the month as in CanPerformAiAnalysisAsync. The two can therefore count different AI
        // analyses.
        var periodStart = subscription?.CurrentPeriodStart ?? DateTime.UtcNow.AddMonths(-1);
        var aiCount = await _context.VisionAnalysisLogs
            .Where(v => v.OrganizationId == organizationId && v.CreatedAt >= periodStart && v.DeletedAt == null)
            .CountAsync(cancellationToken);

        // When there is no subscription or plan, PlanName is "Free" while Features holds the
        // Starter defaults from GetPlanFeaturesAsync, and the period end falls back to one month
        // from now.
        return new QuotaUsageDto
        {
            OrganizationId = organizationId,
            PlanName = subscription?.Plan?.Name ?? "Free",
            Features = features,

            CurrentInventoryItems = inventoryCount,
            CurrentStorageBytes = storageBytes,
            CurrentTeamMembers = teamCount,
            AiAnalysesThisMonth = aiCount,

            CurrentPeriodStart = periodStart,
            CurrentPeriodEnd = subscription?.CurrentPeriodEnd ?? DateTime.UtcNow.AddMonths(1)
        };
    }

    // ---------------------------------------------------------
    // HELPER METHODS
    // ---------------------------------------------------------

    public async Task<PlanFeatures> GetPlanFeaturesAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default)
    {
        // Public so that callers can read the resolved limits directly; every check in this class
        // goes through it.
        var subscription = await _subscriptionService.GetActiveSubscriptionAsync(organizationId, cancellationToken);
        
        // Covers both a missing subscription and a subscription with no plan loaded.
        if (subscription?.Plan == null)
        {
            _logger.LogInformation("No active subscription for organization {OrganizationId}, using Starter features", organizationId);
            return PlanFeatures.CreateStarter();
        }

        // Returns the plan's own Features object rather than a copy built here.
        return subscription.Plan.Features;
    }

    /// <summary>
    /// Chooses the tier by the current inventory limit: 50 or 100 gives "Hobbyist", and 101 or more
    /// gives "Museum".
    /// </summary>
    private static string GetSuggestedUpgradeTier(int currentMaxItems)
    {
        return currentMaxItems switch
        {
            <= 100 => "Hobbyist",
            _ => "Museum"
        };
    }

    /// <summary>
    /// The caller only reaches this when the limit is not int.MaxValue, so the result there is
    /// "Hobbyist".
    /// </summary>
    private static string GetSuggestedUpgradeTierForPhotos(int currentMaxPhotos)
    {
        return currentMaxPhotos switch
        {
            < int.MaxValue => "Hobbyist",
            _ => "Museum"
        };
    }

    /// <summary>
    /// Steps up through tiers by the current storage limit in GB: 10 gives "Hobbyist", 25 or 49
    /// gives "Pro", 50 gives "Club", and 100 or more gives "Museum".
    /// </summary>
    private static string GetSuggestedUpgradeTierForStorage(int currentMaxGb)
    {
        return currentMaxGb switch
        {
            < 25 => "Hobbyist",
            < 50 => "Pro",
            < 100 => "Club",
            _ => "Museum"
        };
    }
}
