/*
 * Models an organization's marketing campaign with its budget, schedule, targeting JSON, UTM tags
 * and rolled-up performance totals, plus child platform, creative and metrics collections. A
 * campaign starts as Draft and moves through a small state machine. Schedule works from Draft;
 * Activate from Draft, Scheduled or Paused; Pause from Active. Complete and Archive apply from any
 * state. UtmCampaign is derived from the name on creation and on every rename, and a campaign
 * flagged as a template can be copied into a new one by CreateFromTemplate.
 */
using System.ComponentModel.DataAnnotations;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Dpp;

public class DppCampaign : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public virtual Organization Organization { get; private set; } = null!;

    public string Name { get; private set; } = string.Empty;
    public string? Description { get; private set; }

    public DppCampaignObjective Objective { get; private set; }
    public DppCampaignType Type { get; private set; }
    public DppCampaignStatus Status { get; private set; }

    public decimal? DailyBudget { get; private set; }
    public decimal? LifetimeBudget { get; private set; }
    public string Currency { get; private set; } = "USD";

    public DateTime? StartDate { get; private set; }
    public DateTime? EndDate { get; private set; }

    public string? TargetingJson { get; private set; }
    public string? GeoTargetingJson { get; private set; }

    public string? UtmSource { get; private set; }
    public string? UtmMedium { get; private set; }
    public string? UtmCampaign { get; private set; }

    public bool IsTemplate { get; private set; }
    public Guid? TemplateId { get; private set; }

    /// <summary>
    /// These totals are replaced as a whole by UpdateAggregatedMetrics; nothing in this class sums
    /// the child Metrics rows.
    /// </summary>
    public long TotalImpressions { get; private set; }
    public long TotalClicks { get; private set; }
    public decimal TotalSpend { get; private set; }
    public int TotalConversions { get; private set; }

    public DateTime? PublishedAt { get; private set; }

    public virtual ICollection<DppCampaignPlatform> Platforms { get; private set; } = new List<DppCampaignPlatform>();
    public virtual ICollection<DppCampaignCreative> Creatives { get; private set; } = new List<DppCampaignCreative>();
    public virtual ICollection<DppCampaignMetrics> Metrics { get; private set; } = new List<DppCampaignMetrics>();

    public DppCampaign() { }

    public static DppCampaign Create(
        Guid organizationId,
        string name,
        DppCampaignObjective objective,
        DppCampaignType type = DppCampaignType.Paid)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Campaign name is required", nameof(name));

        // UtmSource is fixed. UtmMedium is 'paid' only for Paid campaigns and 'organic' for every
        // other type.
        return new DppCampaign
        {
            OrganizationId = organizationId,
            Name = name.Trim(),
            Objective = objective,
            Type = type,
            Status = DppCampaignStatus.Draft,
            CreatedAt = DateTime.UtcNow,
            UtmSource = "norratia",
            UtmMedium = type == DppCampaignType.Paid ? "paid" : "organic",
            UtmCampaign = GenerateUtmCampaign(name)
        };
    }

    public static DppCampaign CreateFromTemplate(
        Guid organizationId,
        string name,
        DppCampaign template)
    {
        // Copies objective, type, description, budgets, currency and targeting. The new campaign
        // starts as Draft and is not a template, and its UTM values come from the new name. It
        // receives none of the template's platforms, creatives or metrics.
        var campaign = Create(organizationId, name, template.Objective, template.Type);
        campaign.TemplateId = template.Id;
        campaign.Description = template.Description;
        campaign.DailyBudget = template.DailyBudget;
        campaign.LifetimeBudget = template.LifetimeBudget;
        campaign.Currency = template.Currency;
        campaign.TargetingJson = template.TargetingJson;
        campaign.GeoTargetingJson = template.GeoTargetingJson;
        return campaign;
    }

    public void Update(
        string? name = null,
        string? description = null,
        DppCampaignObjective? objective = null)
    {
        // A rename regenerates UtmCampaign, replacing any value set earlier through
        // SetUtmParameters.
        if (!string.IsNullOrWhiteSpace(name))
        {
            Name = name.Trim();
            UtmCampaign = GenerateUtmCampaign(Name);
        }

        if (description != null) Description = description;
        if (objective.HasValue) Objective = objective.Value;

        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Both budgets are replaced, so passing null clears one. Currency falls back to USD when
    /// omitted.
    /// </summary>
    public void SetBudget(decimal? dailyBudget, decimal? lifetimeBudget, string currency = "USD")
    {
        DailyBudget = dailyBudget;
        LifetimeBudget = lifetimeBudget;
        Currency = currency;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetSchedule(DateTime? startDate, DateTime? endDate)
    {
        StartDate = startDate;
        EndDate = endDate;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetTargeting(string? targetingJson, string? geoTargetingJson = null)
    {
        // Targeting is always overwritten, even with null, but geo targeting changes only when a
        // value is given.
        TargetingJson = targetingJson;
        if (geoTargetingJson != null) GeoTargetingJson = geoTargetingJson;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetUtmParameters(string? source = null, string? medium = null, string? campaign = null)
    {
        if (source != null) UtmSource = source;
        if (medium != null) UtmMedium = medium;
        if (campaign != null) UtmCampaign = campaign;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Schedule()
    {
        if (Status != DppCampaignStatus.Draft)
            throw new InvalidOperationException("Only draft campaigns can be scheduled");

        Status = DppCampaignStatus.Scheduled;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Activate()
    {
        if (Status != DppCampaignStatus.Draft &&
            Status != DppCampaignStatus.Scheduled &&
            Status != DppCampaignStatus.Paused)
            throw new InvalidOperationException("Campaign cannot be activated from current state");

        Status = DppCampaignStatus.Active;
        // PublishedAt records the first activation only; resuming from Paused keeps the original
        // time.
        if (PublishedAt == null)
            PublishedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Pause()
    {
        if (Status != DppCampaignStatus.Active)
            throw new InvalidOperationException("Only active campaigns can be paused");

        Status = DppCampaignStatus.Paused;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Complete and Archive have no state check and can be applied even to a Draft.
    /// </summary>
    public void Complete()
    {
        Status = DppCampaignStatus.Completed;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Archive()
    {
        Status = DppCampaignStatus.Archived;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// This class offers no way to clear the flag once it is set.
    /// </summary>
    public void MarkAsTemplate()
    {
        IsTemplate = true;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateAggregatedMetrics(long impressions, long clicks, decimal spend, int conversions)
    {
        TotalImpressions = impressions;
        TotalClicks = clicks;
        TotalSpend = spend;
        TotalConversions = conversions;
        UpdatedAt = DateTime.UtcNow;
    }

    private static string GenerateUtmCampaign(string name)
    {
        // Lowercases the name, turns spaces and hyphens into underscores and strips quotes. For
        // example, 'Spring Launch - Kid's' becomes 'spring_launch___kids', because the spaced
        // hyphen yields three underscores. Other characters pass through unchanged.
        return name.ToLowerInvariant()
            .Replace(" ", "_")
            .Replace("-", "_")
            .Replace("'", "")
            .Replace("\"", "");
    }
}
