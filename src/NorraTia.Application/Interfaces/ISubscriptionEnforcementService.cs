using NorraTia.Application.Common.Models;
using NorraTia.Domain.ValueObjects;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for enforcing subscription-based quota limits and feature access
/// </summary>
public interface ISubscriptionEnforcementService
{
    /// <summary>
    /// Validates if an organization can add a new inventory item
    /// </summary>
    Task<QuotaValidationResult> CanAddInventoryItemAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Validates if photos can be uploaded to an item
    /// </summary>
    Task<QuotaValidationResult> CanUploadPhotosAsync(
        Guid organizationId,
        Guid itemId,
        int photoCount,
        long totalSizeBytes,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Validates if a new team member can be added
    /// </summary>
    Task<QuotaValidationResult> CanAddTeamMemberAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Validates if AI analysis can be performed
    /// </summary>
    Task<QuotaValidationResult> CanPerformAiAnalysisAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Validates if marketplace access is allowed
    /// </summary>
    Task<QuotaValidationResult> CanAccessMarketplaceAsync(
        Guid organizationId,
        bool requiresTransactionAccess = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Validates if insurance reports can be generated
    /// </summary>
    Task<QuotaValidationResult> CanGenerateInsuranceReportAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Validates if market comparables can be viewed
    /// </summary>
    Task<QuotaValidationResult> CanViewMarketComparablesAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Validates if price predictions can be viewed
    /// </summary>
    Task<QuotaValidationResult> CanViewPricePredictionsAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Validates if insurance certificates can be generated
    /// </summary>
    Task<QuotaValidationResult> CanGenerateInsuranceCertificateAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Validates if data export is allowed
    /// </summary>
    Task<QuotaValidationResult> CanExportDataAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Validates if an organization can make API calls based on their tier
    /// </summary>
    Task<QuotaValidationResult> CanUseApiAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets current quota usage for an organization
    /// </summary>
    Task<QuotaUsageDto> GetQuotaUsageAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the plan features for the organization's active plan
    /// </summary>
    Task<PlanFeatures> GetPlanFeaturesAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default);
}
