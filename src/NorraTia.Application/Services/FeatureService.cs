/*
 * Resolves what an organization's subscription plan allows and meters its AI vision usage.
 * GetPlanFeaturesAsync is the shared source of limits: it picks the active or trialing
 * subscription with the latest period end, or falls back to a hard-coded free tier, and the
 * feature, item-limit and AI-quota methods all call it. AI usage is stored as VisionAnalysisLog
 * rows: TrackAiAnalysisUsageAsync creates one and returns its ID, which
 * UpdateAiAnalysisResultAsync later takes to record success or failure. Quota counts only
 * successful rows from the current UTC calendar month. GetSubscriptionAsync starts from a user
 * instead and reports the tier of their primary organization.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Domain.ValueObjects;
using DomainEntities = NorraTia.Domain.Entities;

namespace NorraTia.Application.Services;

/// <summary>
/// Service for feature gating and subscription management.
/// </summary>
public class FeatureService : IFeatureService
{
    private readonly IRepository<Organization> _organizationRepository;
    private readonly IRepository<SubscriptionPlan> _planRepository;
    /// <summary>
    /// Used to count an organization's rolling stock against its plan's item limit.
    /// </summary>
    private readonly IRepository<RollingStock> _rollingStockRepository;
    /// <summary>
    /// Subscriptions, vision logs and users are queried directly through the context rather than
    /// the repositories.
    /// </summary>
    private readonly IApplicationDbContext _dbContext;
    private readonly ILogger<FeatureService> _logger;

    public FeatureService(
        IRepository<Organization> organizationRepository,
        IRepository<SubscriptionPlan> planRepository,
        IRepository<RollingStock> rollingStockRepository,
        IApplicationDbContext dbContext,
        ILogger<FeatureService> logger)
    {
        _organizationRepository = organizationRepository;
        _planRepository = planRepository;
        _rollingStockRepository = rollingStockRepository;
        _dbContext = dbContext;
        _logger = logger;
    }

    public async Task<bool> HasFeatureAsync(Guid organizationId, string featureName)
    {
        var features = await GetPlanFeaturesAsync(organizationId);

        // The name is lowercased before matching, so "CsvExport" and "csvexport" both work; keys
        // do not always mirror property names ("priority" maps to PrioritySupport), and any
        // unknown name returns false.
        return featureName.ToLowerInvariant() switch
        {
            "aivisionenabled" => features.AiVisionEnabled,
            "marketplaceenabled" => features.MarketplaceEnabled,
            "insurancereports" => features.InsuranceReportsEnabled,
            "automatedvaluations" => features.AutomatedValuationsEnabled,
            "csvexport" => features.CsvExportEnabled,
            "jmriintegration" => features.JmriIntegrationEnabled,
            "customfields" => features.CustomFieldsEnabled,
            "apiaccess" => features.ApiAccessEnabled,
            "priority" => features.PrioritySupport,
            _ => false
        };
    }

    public async Task<PlanFeatures> GetPlanFeaturesAsync(Guid organizationId)
    {
        // Trialing counts as entitled here; when several subscriptions qualify, the one whose
        // current period ends latest wins. Every caller triggers this query again.
        var subscription = await _dbContext.OrganizationSubscriptions
            .Include(s => s.Plan)
            .Where(s => s.OrganizationId == organizationId)
            .Where(s => s.Status == SubscriptionStatus.Active || s.Status == SubscriptionStatus.Trialing)
            .OrderByDescending(s => s.CurrentPeriodEnd)
            .FirstOrDefaultAsync();

        // A subscription whose plan or plan features are null falls through to the free tier
        // exactly as if no subscription existed.
        if (subscription?.Plan?.Features != null)
        {
            return subscription.Plan.Features;
        }

        // Default free tier features
        return new PlanFeatures
        {
            MaxInventoryItems = 25,
            MaxPhotosPerItem = 1,
            AiVisionEnabled = false,
            MarketplaceEnabled = false,
            InsuranceReportsEnabled = false,
            AutomatedValuationsEnabled = false,
            CsvExportEnabled = false,
            JmriIntegrationEnabled = false,
            CustomFieldsEnabled = false,
            ApiAccessEnabled = false,
            PrioritySupport = false
        };
    }

    public async Task<bool> CanAddMoreItemsAsync(Guid organizationId)
    {
        var features = await GetPlanFeaturesAsync(organizationId);

        // int.MaxValue marks an unlimited plan and skips the count query.
        if (features.MaxInventoryItems == int.MaxValue)
            return true;

        var currentCount = await _rollingStockRepository.CountAsync(
            rs => rs.OrganizationId == organizationId);

        // Strict less-than: with the free limit of 25, an organization holding 24 items may add
        // one more, but at 25 it may not.
        return currentCount < features.MaxInventoryItems;
    }

    /// <summary>
    /// Get remaining AI analysis quota for the current billing period.
    /// Returns the number of analyses available this month.
    /// </summary>
    public async Task<int> GetRemainingAiAnalysesAsync(Guid organizationId)
    {
        var features = await GetPlanFeaturesAsync(organizationId);

        // If AI is not enabled at all, return 0
        if (!features.AiVisionEnabled)
            return 0;

        // Unlimited if PlanFeatures.MaxAiAnalysesPerMonth = 0
        if (features.MaxAiAnalysesPerMonth == 0)
            return int.MaxValue;

        // Count analyses from current month
        var currentMonthStart = new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1);
        // The window runs from the first day of the current UTC month, inclusive, to the first day
        // of the next month, exclusive; AddMonths handles the year rollover from December.
        var currentMonthEnd = currentMonthStart.AddMonths(1);

        var usageCount = await _dbContext.VisionAnalysisLogs
            .Where(log => log.OrganizationId == organizationId
                && log.Success  // Only count successful analyses
                && log.CreatedAt >= currentMonthStart
                && log.CreatedAt < currentMonthEnd)
            .CountAsync();

        // Clamped at zero, so a limit of 50 with 53 successful analyses yields 0 rather than -3.
        var remaining = Math.Max(0, features.MaxAiAnalysesPerMonth - usageCount);
        _logger.LogInformation(
            "Organization {OrganizationId} has {RemainingAnalyses} AI analyses remaining (used {UsageCount}/{MaxLimit})",
            organizationId, remaining, usageCount, features.MaxAiAnalysesPerMonth);

        return remaining;
    }

    /// <summary>
    /// Check if organization can perform another AI analysis at this time.
    /// </summary>
    public async Task<bool> CanUseAiAnalysisAsync(Guid organizationId)
    {
        // The enabled and unlimited checks are repeated here so the disabled case gets a warning
        // and the unlimited case skips the log count query.
        var features = await GetPlanFeaturesAsync(organizationId);

        // AI feature must be enabled
        if (!features.AiVisionEnabled)
        {
            _logger.LogWarning(
                "Organization {OrganizationId} attempted AI analysis but feature is disabled",
                organizationId);
            return false;
        }

        // Check quota
        if (features.MaxAiAnalysesPerMonth == 0)
            return true; // Unlimited

        // For limited plans this reloads the features and counts this month's successful logs.
        var remaining = await GetRemainingAiAnalysesAsync(organizationId);
        var hasQuota = remaining > 0;

        if (!hasQuota)
        {
            _logger.LogWarning(
                "Organization {OrganizationId} has exceeded monthly AI analysis quota ({MaxLimit})",
                organizationId, features.MaxAiAnalysesPerMonth);
        }

        return hasQuota;
    }

    /// <summary>
    /// Track an AI analysis event by adding a VisionAnalysisLog entry.
    /// Returns the VisionAnalysisLog ID (or null if tracking failed).
    /// </summary>
    public async Task<Guid?> TrackAiAnalysisUsageAsync(
        Guid organizationId,
        Guid? rollingStockId = null,
        Guid? photoId = null,
        string prompt = "",
        string provider = "Azure",
        string model = "gpt-4o")
    {
        try
        {
            // The row is saved before the analysis runs; its ID is what
            // UpdateAiAnalysisResultAsync needs afterwards.
            var logEntry = DomainEntities.VisionAnalysisLog.Create(organizationId, prompt, provider, model);

            // Optional links are set only when supplied, otherwise the entity keeps whatever
            // Create gave it.
            if (rollingStockId.HasValue)
                logEntry.RollingStockId = rollingStockId.Value;

            if (photoId.HasValue)
                logEntry.PhotoId = photoId.Value;

            _dbContext.VisionAnalysisLogs.Add(logEntry);
            await _dbContext.SaveChangesAsync();

            _logger.LogInformation(
                "Tracked AI analysis usage for Organization {OrganizationId}, Photo {PhotoId}, LogId {LogId}",
                organizationId, photoId, logEntry.Id);

            return logEntry.Id;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Failed to track AI analysis usage for Organization {OrganizationId}",
                organizationId);
            // Any failure, including a failed save, is logged and becomes null, so callers must
            // check for null before passing an ID to UpdateAiAnalysisResultAsync.
            return null;
        }
    }

    /// <summary>
    /// Update a VisionAnalysisLog entry with completion results.
    /// </summary>
    public async Task UpdateAiAnalysisResultAsync(
        Guid logId,
        bool success,
        string? response = null,
        string? errorMessage = null,
        int tokensConsumed = 0,
        decimal costInCents = 0,
        int processingTimeMs = 0)
    {
        try
        {
            var log = await _dbContext.VisionAnalysisLogs
                .FirstOrDefaultAsync(l => l.Id == logId);

            // An unknown ID is logged and ignored rather than thrown.
            if (log == null)
            {
                _logger.LogWarning("Vision analysis log {LogId} not found for update", logId);
                return;
            }

            if (success)
            {
                // A null response is stored as an empty string, and a failure without a message is
                // recorded as "Unknown error".
                log.MarkSuccess(
                    response ?? string.Empty,
                    tokensConsumed,
                    costInCents,
                    processingTimeMs);
            }
            else
            {
                log.MarkFailure(
                    errorMessage ?? "Unknown error",
                    processingTimeMs);
            }

            await _dbContext.SaveChangesAsync();

            _logger.LogInformation(
                "Updated AI analysis log {LogId} - Success: {Success}, Tokens: {Tokens}, Cost: {Cost} cents",
                logId, success, tokensConsumed, costInCents);
        }
        catch (Exception ex)
        {
            // Exceptions are swallowed after logging, so callers get no signal when the result was
            // not stored.
            _logger.LogError(ex,
                "Failed to update AI analysis result for log {LogId}",
                logId);
        }
    }

    /// <summary>
    /// Get AI usage statistics for a specific organization for the current billing period.
    /// </summary>
    public async Task<AiUsageStatistics> GetAiUsageStatisticsAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var currentMonthStart = new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1);
            var currentMonthEnd = currentMonthStart.AddMonths(1);

            // Query vision analysis logs for current month
            var logs = await _dbContext.VisionAnalysisLogs
                .Where(log => log.OrganizationId == organizationId
                    && log.CreatedAt >= currentMonthStart
                    && log.CreatedAt < currentMonthEnd)
                .ToListAsync(cancellationToken);

            // Get plan features for monthly limit
            var features = await GetPlanFeaturesAsync(organizationId);

            // Totals cover every log of the month, failed ones included, whereas RemainingAnalyses
            // counts only successes. MonthlyLimit 0 means unlimited, and RemainingAnalyses is then
            // int.MaxValue, or 0 if AI vision is disabled; it also runs its own feature and count
            // queries.
            var stats = new AiUsageStatistics
            {
                TotalAnalyses = logs.Count,
                SuccessfulAnalyses = logs.Count(l => l.Success),
                FailedAnalyses = logs.Count(l => !l.Success),
                TotalTokensConsumed = logs.Sum(l => l.TokensConsumed),
                TotalCostInCents = logs.Sum(l => l.CostInCents),
                MonthlyLimit = features.MaxAiAnalysesPerMonth,
                RemainingAnalyses = await GetRemainingAiAnalysesAsync(organizationId),
                CurrentPeriodStart = currentMonthStart,
                CurrentPeriodEnd = currentMonthEnd
            };

            return stats;
        }
        catch (OperationCanceledException)
        {
            _logger.LogDebug("AI usage stats query cancelled for organization {OrganizationId}", organizationId);
            // Cancellation is logged at debug level and rethrown; other errors are logged and also
            // rethrown, so unlike the tracking methods this one propagates failures.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading AI usage statistics for organization {OrganizationId}", organizationId);
            throw;
        }
    }

    /// <summary>
    /// Get subscription info for a user's primary organization.
    /// Defaults to Free tier if no subscription record exists.
    /// </summary>
    public async Task<SubscriptionInfo> GetSubscriptionAsync(Guid userId)
    {
        // Look through ApplicationUser memberships to find primary organization
        var user = await _dbContext.Users
            .Include(u => u.Memberships)
            .ThenInclude(m => m.Organization)
            .FirstOrDefaultAsync(u => u.Id == userId);

        // Only a non-deleted membership flagged primary counts, and the first such one is used; no
        // user, no memberships or no primary membership all lead to the free-tier result with an
        // empty organization ID.
        var primaryOrganization = user?.Memberships?
            .FirstOrDefault(m => m.IsPrimary && m.DeletedAt == null)?.Organization;

        if (primaryOrganization == null)
        {
            return new SubscriptionInfo
            {
                OrganizationId = Guid.Empty,
                Tier = SubscriptionTier.Free,
                IsActive = true,
                ExpiresAt = null
            };
        }

        // Only Active status matches here, so a subscription that is only Trialing is reported as
        // Free; no ordering is applied when several match.
        var subscription = await _dbContext.OrganizationSubscriptions
            .Include(s => s.Plan)
            .FirstOrDefaultAsync(s => s.OrganizationId == primaryOrganization.Id && s.Status == SubscriptionStatus.Active);

        if (subscription == null)
        {
            return new SubscriptionInfo
            {
                OrganizationId = primaryOrganization.Id,
                Tier = SubscriptionTier.Free,
                IsActive = true,
                ExpiresAt = null
            };
        }

        // IsActive is always true in this branch because the query already filtered on Active.
        return new SubscriptionInfo
        {
            OrganizationId = primaryOrganization.Id,
            Tier = subscription.Plan.Tier,
            IsActive = subscription.Status == SubscriptionStatus.Active,
            ExpiresAt = subscription.CurrentPeriodEnd
        };
    }
}
