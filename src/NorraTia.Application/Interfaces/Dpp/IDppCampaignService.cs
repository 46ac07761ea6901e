using NorraTia.Application.DTOs.Dpp;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces.Dpp;

/// <summary>
/// Service for managing DPP campaigns across multiple advertising platforms
/// </summary>
public interface IDppCampaignService
{
    // ============================================================================
    // CAMPAIGN CRUD
    // ============================================================================

    /// <summary>Create a new campaign</summary>
    Task<DppCampaign> CreateAsync(CreateCampaignDto dto, CancellationToken ct = default);

    /// <summary>Update a campaign</summary>
    Task<DppCampaign> UpdateAsync(Guid campaignId, UpdateCampaignDto dto, CancellationToken ct = default);

    /// <summary>Get a campaign by ID</summary>
    Task<DppCampaign?> GetByIdAsync(Guid campaignId, CancellationToken ct = default);

    /// <summary>Get campaigns for an organization</summary>
    Task<List<DppCampaign>> GetByOrganizationAsync(Guid organizationId, CancellationToken ct = default);

    // ============================================================================
    // CAMPAIGN ACTIONS
    // ============================================================================

    /// <summary>Publish a campaign to all connected platforms</summary>
    Task PublishAsync(Guid campaignId, CancellationToken ct = default);

    /// <summary>Pause a campaign on all platforms</summary>
    Task PauseAsync(Guid campaignId, CancellationToken ct = default);

    /// <summary>Resume a paused campaign</summary>
    Task ResumeAsync(Guid campaignId, CancellationToken ct = default);

    /// <summary>Archive a completed campaign</summary>
    Task ArchiveAsync(Guid campaignId, CancellationToken ct = default);

    /// <summary>Sync campaign status from platforms</summary>
    Task SyncFromPlatformsAsync(Guid campaignId, CancellationToken ct = default);

    /// <summary>Push campaign updates to platforms</summary>
    Task SyncToPlatformsAsync(Guid campaignId, CancellationToken ct = default);

    // ============================================================================
    // PLATFORM IMPORT
    // ============================================================================

    /// <summary>Import campaigns from a specific platform connection</summary>
    Task<PlatformImportResult> ImportFromPlatformAsync(Guid connectionId, CancellationToken ct = default);

    /// <summary>Import campaigns from all connected platforms</summary>
    Task<PlatformImportResult> ImportAllFromPlatformsAsync(Guid organizationId, CancellationToken ct = default);

    // ============================================================================
    // CREATIVE MANAGEMENT
    // ============================================================================

    /// <summary>Attach a creative asset to a campaign</summary>
    Task AttachCreativeAsync(Guid campaignId, Guid assetId, CreativeRole role, CancellationToken ct = default);

    /// <summary>Remove a creative asset from a campaign</summary>
    Task DetachCreativeAsync(Guid campaignId, Guid assetId, CancellationToken ct = default);

    // ============================================================================
    // TRACKING
    // ============================================================================

    /// <summary>Generate a tracking URL for a campaign</summary>
    Task<string> GenerateLandingUrlAsync(Guid campaignId, Guid? adId = null, CancellationToken ct = default);
}
