using NorraTia.Application.DTOs.Dpp;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces.Dpp;

/// <summary>
/// Attribution service for tracking clicks and conversions across campaigns
/// </summary>
public interface IDppAttributionService
{
    // ============================================================================
    // CLICK TRACKING
    // ============================================================================

    /// <summary>
    /// Track a click for attribution purposes
    /// </summary>
    Task<string> TrackClickAsync(
        Guid organizationId,
        TrackClickRequest request,
        CancellationToken ct = default);

    /// <summary>
    /// Record a conversion event
    /// </summary>
    Task<Guid> TrackConversionAsync(
        Guid organizationId,
        TrackConversionRequest request,
        CancellationToken ct = default);

    /// <summary>
    /// Get click session data by session ID
    /// </summary>
    Task<ClickDto?> GetClickBySessionAsync(string sessionId, CancellationToken ct = default);

    /// <summary>
    /// Get click session data including multi-touch journey
    /// </summary>
    Task<List<ClickDto>> GetClicksBySessionAsync(
        string sessionId,
        int maxClicks = 10,
        CancellationToken ct = default);

    // ============================================================================
    // CONVERSION ATTRIBUTION
    // ============================================================================

    /// <summary>
    /// Get conversions attributed to a campaign
    /// </summary>
    Task<List<ConversionDetailDto>> GetCampaignConversionsAsync(
        Guid campaignId,
        DateRange range,
        CancellationToken ct = default);

    /// <summary>
    /// Get attribution report for an organization
    /// </summary>
    Task<AttributionReportDto> GetAttributionReportAsync(
        Guid organizationId,
        DateRange range,
        DppAttributionModel model,
        CancellationToken ct = default);

    /// <summary>
    /// Get touchpoint details for a conversion
    /// </summary>
    Task<TouchpointAnalysisDto> GetTouchpointAnalysisAsync(
        Guid conversionId,
        CancellationToken ct = default);

    // ============================================================================
    // UTM MANAGEMENT
    // ============================================================================

    /// <summary>
    /// Link an existing UTM campaign to a DPP campaign
    /// </summary>
    Task LinkCampaignToUtmAsync(
        Guid campaignId,
        string utmCampaign,
        CancellationToken ct = default);

    /// <summary>
    /// Generate tracking URL with appropriate UTM parameters
    /// </summary>
    Task<string> GenerateTrackingUrlAsync(
        GenerateTrackingUrlRequest request,
        CancellationToken ct = default);

    // ============================================================================
    // MULTI-TOUCH ATTRIBUTION
    // ============================================================================

    /// <summary>
    /// Calculate multi-touch attribution for a conversion
    /// </summary>
    Task<List<AttributedTouchpointDto>> CalculateAttributionAsync(
        Guid conversionId,
        DppAttributionModel model,
        CancellationToken ct = default);

    /// <summary>
    /// Get conversion path analysis (common touchpoint sequences)
    /// </summary>
    Task<ConversionPathDto> GetConversionPathAsync(
        Guid organizationId,
        DateRange range,
        CancellationToken ct = default);
}
