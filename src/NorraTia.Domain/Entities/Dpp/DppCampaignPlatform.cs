using System.Text.Json;
using NorraTia.Domain.Enums;
using NorraTia.Domain.ValueObjects.Dpp;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Dpp;

/// <summary>
/// Links a campaign to the ad platform (through a connection) it runs on, with the platform's
/// own campaign id, the link's status and the platform-specific settings as JSON.
/// </summary>
public class DppCampaignPlatform : BaseEntity
{
    public Guid CampaignId { get; private set; }
    public virtual DppCampaign Campaign { get; private set; } = null!;

    public Guid ConnectionId { get; private set; }
    public virtual DppPlatformConnection Connection { get; private set; } = null!;

    public DppPlatform Platform { get; private set; }

    public string? ExternalCampaignId { get; private set; }

    public DppCampaignStatus Status { get; private set; } = DppCampaignStatus.Draft;
    public string? StatusReason { get; private set; }

    // Platform-specific settings (JSON)
    public string? PlatformSettings { get; private set; }

    // Metrics as last read from the platform
    public long Impressions { get; private set; }
    public long Clicks { get; private set; }
    public decimal Spend { get; private set; }
    public int Conversions { get; private set; }
    public DateTime? LastSyncAt { get; private set; }
    public string? LastSyncError { get; private set; }

    // Parameterless constructor for EF Core
    public DppCampaignPlatform() { }

    public static DppCampaignPlatform Create(Guid campaignId, Guid connectionId, DppPlatform platform)
    {
        return new DppCampaignPlatform
        {
            CampaignId = campaignId,
            ConnectionId = connectionId,
            Platform = platform,
            CreatedAt = DateTime.UtcNow
        };
    }

    public void SetExternalIds(string externalCampaignId)
    {
        ExternalCampaignId = externalCampaignId;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetStatus(DppCampaignStatus status, string? reason = null)
    {
        Status = status;
        StatusReason = reason;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Overwrites the figures with the platform's current totals and clears any sync error.
    /// </summary>
    public void UpdateMetrics(long impressions, long clicks, decimal spend, int conversions)
    {
        Impressions = impressions;
        Clicks = clicks;
        Spend = spend;
        Conversions = conversions;
        LastSyncAt = DateTime.UtcNow;
        LastSyncError = null;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Keeps the last figures and stores why the sync failed.
    /// </summary>
    public void RecordSyncError(string error)
    {
        LastSyncAt = DateTime.UtcNow;
        LastSyncError = error;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetGoogleSettings(GooglePlatformSettings settings) => SetSettings(settings);
    public void SetMetaSettings(MetaPlatformSettings settings) => SetSettings(settings);
    public void SetRedditSettings(RedditPlatformSettings settings) => SetSettings(settings);
    public void SetLinkedInSettings(LinkedInPlatformSettings settings) => SetSettings(settings);
    public void SetTikTokSettings(TikTokPlatformSettings settings) => SetSettings(settings);
    public void SetPinterestSettings(PinterestPlatformSettings settings) => SetSettings(settings);
    public void SetXSettings(XPlatformSettings settings) => SetSettings(settings);

    private void SetSettings<T>(T settings) where T : PlatformSettingsBase
    {
        PlatformSettings = JsonSerializer.Serialize(settings);
        UpdatedAt = DateTime.UtcNow;
    }
}
