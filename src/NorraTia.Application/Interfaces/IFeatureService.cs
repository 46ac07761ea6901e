using NorraTia.Domain.ValueObjects;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for checking organization feature access and AI quota limits.
/// </summary>
public interface IFeatureService
{
    /// <summary>
    /// Check if the organization's plan includes a specific feature.
    /// </summary>
    /// <param name="organizationId">Organization ID</param>
    /// <param name="featureName">Feature to check (CatalogVerification, ValueTracking, AdvancedReports, ExportData)</param>
    /// <returns>True if feature is included in plan</returns>
    Task<bool> HasFeatureAsync(Guid organizationId, string featureName);

    /// <summary>
    /// Get the full feature set for an organization's plan.
    /// </summary>
    /// <param name="organizationId">Organization ID</param>
    /// <returns>Plan features or null if no active subscription</returns>
    Task<PlanFeatures?> GetPlanFeaturesAsync(Guid organizationId);

    /// <summary>
    /// Check if organization can add more items based on plan quota.
    /// </summary>
    /// <param name="organizationId">Organization ID</param>
    /// <returns>True if under quota or unlimited plan</returns>
    Task<bool> CanAddMoreItemsAsync(Guid organizationId);

    // ==================== AI Analysis Usage Tracking ====================

    /// <summary>
    /// Get remaining AI analyses for the organization this month.
    /// </summary>
    /// <param name="organizationId">Organization ID</param>
    /// <returns>Remaining analyses count (-1 for unlimited)</returns>
    Task<int> GetRemainingAiAnalysesAsync(Guid organizationId);

    /// <summary>
    /// Check if organization can perform an AI analysis (within monthly limit).
    /// </summary>
    /// <param name="organizationId">Organization ID</param>
    /// <returns>True if AI analysis is allowed</returns>
    Task<bool> CanUseAiAnalysisAsync(Guid organizationId);

    /// <summary>
    /// Track an AI analysis usage and increment the monthly count.
    /// </summary>
    /// <param name="organizationId">Organization ID</param>
    /// <param name="rollingStockId">Associated rolling stock (optional)</param>
    /// <param name="photoId">Analyzed photo ID (optional)</param>
    /// <param name="prompt">The prompt sent to AI</param>
    /// <param name="provider">AI provider name (default: Azure)</param>
    /// <param name="model">AI model used (default: gpt-4o)</param>
    /// <returns>The created AI analysis usage log ID, or null if creation failed</returns>
    Task<Guid?> TrackAiAnalysisUsageAsync(
        Guid organizationId,
        Guid? rollingStockId = null,
        Guid? photoId = null,
        string prompt = "",
        string provider = "Azure",
        string model = "gpt-4o");

    /// <summary>
    /// Update an AI analysis log with the result.
    /// </summary>
    /// <param name="logId">The log ID to update</param>
    /// <param name="success">Whether the analysis was successful</param>
    /// <param name="response">The AI response (optional, for successful analyses)</param>
    /// <param name="errorMessage">Error message (optional, for failed analyses)</param>
    /// <param name="tokensConsumed">Tokens consumed by the API call</param>
    /// <param name="costInCents">Cost in cents</param>
    /// <param name="processingTimeMs">Processing time in milliseconds</param>
    Task UpdateAiAnalysisResultAsync(
        Guid logId,
        bool success,
        string? response = null,
        string? errorMessage = null,
        int tokensConsumed = 0,
        decimal costInCents = 0m,
        int processingTimeMs = 0);

    /// <summary>
    /// Get AI analysis usage statistics for an organization.
    /// </summary>
    /// <param name="organizationId">Organization ID</param>
    /// <returns>AI usage statistics</returns>
    Task<AiUsageStatistics> GetAiUsageStatisticsAsync(Guid organizationId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get the subscription info for a specific user.
    /// Used for subscription lapse date lookups.
    /// </summary>
    Task<SubscriptionInfo?> GetSubscriptionAsync(Guid userId);
}
