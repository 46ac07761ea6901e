using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Dpp;

/// <summary>
/// Represents an asset group for Google Performance Max campaigns
/// </summary>
public class DppAssetGroup : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public virtual Organization Organization { get; private set; } = null!;

    /// <summary>
    /// Campaign this asset group belongs to
    /// </summary>
    public Guid CampaignId { get; private set; }
    public virtual DppCampaign Campaign { get; private set; } = null!;

    /// <summary>
    /// Asset group name
    /// </summary>
    public string Name { get; private set; } = string.Empty;

    /// <summary>
    /// Asset group status
    /// </summary>
    public DppAssetGroupStatus Status { get; private set; }

    /// <summary>
    /// Final URL for this asset group
    /// </summary>
    public string FinalUrl { get; private set; } = string.Empty;

    /// <summary>
    /// Mobile final URL (optional, defaults to FinalUrl)
    /// </summary>
    public string? MobileFinalUrl { get; private set; }

    /// <summary>
    /// Display URL path 1 (optional)
    /// </summary>
    public string? DisplayUrlPath1 { get; private set; }

    /// <summary>
    /// Display URL path 2 (optional)
    /// </summary>
    public string? DisplayUrlPath2 { get; private set; }

    /// <summary>
    /// Google Asset Group resource name (after sync)
    /// </summary>
    public string? GoogleResourceName { get; private set; }

    /// <summary>
    /// Google Asset Group ID (after sync)
    /// </summary>
    public long? GoogleAssetGroupId { get; private set; }

    /// <summary>
    /// Audience signals (JSON) - custom segments, interests, life events
    /// </summary>
    public string? AudienceSignalsJson { get; private set; }

    /// <summary>
    /// Aggregated metrics - Impressions
    /// </summary>
    public long Impressions { get; private set; }

    /// <summary>
    /// Aggregated metrics - Clicks
    /// </summary>
    public long Clicks { get; private set; }

    /// <summary>
    /// Aggregated metrics - Conversions
    /// </summary>
    public int Conversions { get; private set; }

    /// <summary>
    /// Aggregated metrics - Cost in micros
    /// </summary>
    public long CostMicros { get; private set; }

    /// <summary>
    /// Assets in this group with their roles and ordering
    /// </summary>
    public virtual ICollection<DppAssetGroupAsset> Assets { get; private set; } = new List<DppAssetGroupAsset>();

    /// <summary>
    /// Parameterless constructor for materialization; use Create so the group starts as Draft with
    /// checked name and URL.
    /// </summary>
    public DppAssetGroup() { }

    /// <summary>
    /// Creates a new asset group
    /// </summary>
    public static DppAssetGroup Create(
        Guid organizationId,
        Guid campaignId,
        string name,
        string finalUrl)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Asset group name is required", nameof(name));
        
        if (string.IsNullOrWhiteSpace(finalUrl))
            throw new ArgumentException("Final URL is required", nameof(finalUrl));

        return new DppAssetGroup
        {
            OrganizationId = organizationId,
            CampaignId = campaignId,
            Name = name.Trim(),
            FinalUrl = finalUrl.Trim(),
            Status = DppAssetGroupStatus.Draft,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Updates asset group settings
    /// </summary>
    public void Update(
        string? name = null,
        string? finalUrl = null,
        string? mobileFinalUrl = null,
        string? displayUrlPath1 = null,
        string? displayUrlPath2 = null)
    {
        // Name and final URL are kept when blank; the mobile URL and display paths are always
        // replaced, so omitting them clears them.
        if (!string.IsNullOrWhiteSpace(name))
            Name = name.Trim();
        
        if (!string.IsNullOrWhiteSpace(finalUrl))
            FinalUrl = finalUrl.Trim();
        
        MobileFinalUrl = mobileFinalUrl?.Trim();
        DisplayUrlPath1 = displayUrlPath1?.Trim();
        DisplayUrlPath2 = displayUrlPath2?.Trim();
        
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Sets audience signals (JSON-encoded)
    /// </summary>
    public void SetAudienceSignals(string? audienceSignalsJson)
    {
        AudienceSignalsJson = audienceSignalsJson;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Updates status
    /// </summary>
    public void SetStatus(DppAssetGroupStatus status)
    {
        Status = status;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Records Google reference after sync
    /// </summary>
    public void SetGoogleReference(string resourceName, long assetGroupId)
    {
        GoogleResourceName = resourceName;
        GoogleAssetGroupId = assetGroupId;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Updates aggregated metrics from asset-level data
    /// </summary>
    public void UpdateMetrics(long impressions, long clicks, int conversions, long costMicros)
    {
        // Values replace the totals rather than add to them, so the caller passes full aggregates.
        Impressions = impressions;
        Clicks = clicks;
        Conversions = conversions;
        CostMicros = costMicros;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Gets cost in dollars/pounds
    /// </summary>
    public decimal GetCost() => CostMicros / 1_000_000m;

    /// <summary>
    /// Gets CTR
    /// </summary>
    public decimal GetCtr() => Impressions > 0 ? (decimal)Clicks / Impressions : 0;

    /// <summary>
    /// Gets CPC
    /// </summary>
    public decimal GetCpc() => Clicks > 0 ? GetCost() / Clicks : 0;

    /// <summary>
    /// Adds a text asset to this group
    /// </summary>
    public DppAssetGroupAsset AddTextAsset(DppAssetRole role, string textContent, int sortOrder = 0)
    {
        if (string.IsNullOrWhiteSpace(textContent))
            throw new ArgumentException("Text content is required", nameof(textContent));

        // Uses this group's Id, so the group's Id must already be set before children are added.
        var asset = DppAssetGroupAsset.CreateText(Id, role, textContent, sortOrder);
        Assets.Add(asset);
        UpdatedAt = DateTime.UtcNow;
        return asset;
    }

    /// <summary>
    /// Adds a media asset to this group
    /// </summary>
    public DppAssetGroupAsset AddMediaAsset(DppAssetRole role, Guid assetId, int sortOrder = 0)
    {
        // The media asset ID is not checked for existence or tenant here.
        var asset = DppAssetGroupAsset.CreateMedia(Id, role, assetId, sortOrder);
        Assets.Add(asset);
        UpdatedAt = DateTime.UtcNow;
        return asset;
    }
}
