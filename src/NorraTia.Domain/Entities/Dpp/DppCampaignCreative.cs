/*
 * Links one asset to a campaign as an ad variant. It holds the ad copy, an A/B variant label with
 * a control flag, the creative's own counters and a sort position. Create performs no validation,
 * and the copy fields stay null until SetAdCopy.
 */
using System.ComponentModel.DataAnnotations;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Dpp;

public class DppCampaignCreative : BaseEntity
{
    public Guid CampaignId { get; private set; }
    public virtual DppCampaign Campaign { get; private set; } = null!;

    public Guid AssetId { get; private set; }
    public virtual DppAsset Asset { get; private set; } = null!;

    public string? VariantName { get; private set; }
    public bool IsControl { get; private set; }

    public string? Headline { get; private set; }
    public string? PrimaryText { get; private set; }
    public string? CallToAction { get; private set; }
    public string? DestinationUrl { get; private set; }

    public long Impressions { get; private set; }
    public long Clicks { get; private set; }
    public int Conversions { get; private set; }

    public int SortOrder { get; private set; }

    public DppCampaignCreative() { }

    public static DppCampaignCreative Create(Guid campaignId, Guid assetId, string? variantName = null, bool isControl = false)
    {
        return new DppCampaignCreative
        {
            CampaignId = campaignId,
            AssetId = assetId,
            VariantName = variantName,
            IsControl = isControl,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// All four copy fields are replaced together, so a null argument clears that field.
    /// </summary>
    public void SetAdCopy(string? headline, string? primaryText, string? callToAction, string? destinationUrl)
    {
        Headline = headline;
        PrimaryText = primaryText;
        CallToAction = callToAction;
        DestinationUrl = destinationUrl;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// IsControl is stored on this creative alone; other creatives' flags are not changed here.
    /// </summary>
    public void SetVariant(string variantName, bool isControl)
    {
        VariantName = variantName;
        IsControl = isControl;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Counts replace the stored values rather than adding to them.
    /// </summary>
    public void UpdateMetrics(long impressions, long clicks, int conversions)
    {
        Impressions = impressions;
        Clicks = clicks;
        Conversions = conversions;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetSortOrder(int order)
    {
        SortOrder = order;
        UpdatedAt = DateTime.UtcNow;
    }
}
