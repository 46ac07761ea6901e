/*
 * Records one conversion for an organization and lets later calls attach campaign, user, UTM,
 * click, page, device and attribution details to it. Create fixes the organization, type, optional
 * value and currency, and stamps ConvertedAt and CreatedAt with the current UTC time; every other
 * detail starts empty or at its default. Each setter replaces its whole group of fields at once
 * and stamps UpdatedAt, so passing null or omitting an optional argument clears what was stored
 * before. SetTimeToConvert measures from ConvertedAt, which Create sets.
 */
using NorraTia.Domain.Enums;
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Dpp;

/// <summary>
/// Tracks conversion events attributed to campaigns.
/// </summary>
public class DppConversion : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public virtual Organization? Organization { get; private set; }

    public Guid? CampaignId { get; private set; }
    public virtual DppCampaign? Campaign { get; private set; }

    public Guid? CampaignPlatformId { get; private set; }
    public virtual DppCampaignPlatform? CampaignPlatform { get; private set; }

    public Guid? UserId { get; private set; }
    public virtual ApplicationUser? User { get; private set; }

    public DppConversionType ConversionType { get; private set; }
    public decimal? ConversionValue { get; private set; }
    /// <summary>
    /// Defaults to "USD" both here and in Create's parameter, so an instance built with the
    /// parameterless constructor still has a currency.
    /// </summary>
    public string Currency { get; private set; } = "USD";

    public string? ClickId { get; private set; }
    public string? SessionId { get; private set; }

    public string? UtmSource { get; private set; }
    public string? UtmMedium { get; private set; }
    public string? UtmCampaign { get; private set; }
    public string? UtmTerm { get; private set; }
    public string? UtmContent { get; private set; }

    public string? Referrer { get; private set; }
    public string? LandingPage { get; private set; }

    public DppPlatform? SourcePlatform { get; private set; }
    public DateTime ConvertedAt { get; private set; }
    public int? TimeToConvertMinutes { get; private set; }

    public DppAttributionModel AttributionModel { get; private set; }
    /// <summary>
    /// Starts at full credit (1.0) until SetAttribution replaces it.
    /// </summary>
    public decimal AttributionWeight { get; private set; } = 1.0m;

    public string? DeviceType { get; private set; }
    public string? Country { get; private set; }
    public string? Metadata { get; private set; }

    /// <summary>
    /// Leaves every field at its default, ConvertedAt included; Create is the path that stamps the
    /// times.
    /// </summary>
    public DppConversion()
    {
    }

    public static DppConversion Create(
        Guid organizationId,
        DppConversionType conversionType,
        decimal? conversionValue = null,
        string currency = "USD")
    {
        return new DppConversion
        {
            OrganizationId = organizationId,
            ConversionType = conversionType,
            ConversionValue = conversionValue,
            Currency = currency,
            ConvertedAt = DateTime.UtcNow,
            CreatedAt = DateTime.UtcNow
        };
    }

    public void LinkToCampaign(Guid campaignId, Guid? campaignPlatformId = null)
    {
        CampaignId = campaignId;
        // The platform id is overwritten even when omitted, so relinking to a campaign without a
        // platform clears an earlier platform link.
        CampaignPlatformId = campaignPlatformId;
        UpdatedAt = DateTime.UtcNow;
    }

    public void LinkToUser(Guid userId)
    {
        UserId = userId;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Term and content are optional, and omitting them sets those fields to null rather than
    /// keeping earlier values.
    /// </summary>
    public void SetUtmParameters(string source, string medium, string campaign, string? term = null, string? content = null)
    {
        UtmSource = source;
        UtmMedium = medium;
        UtmCampaign = campaign;
        UtmTerm = term;
        UtmContent = content;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetClickData(string? clickId, string? sessionId, DppPlatform? platform)
    {
        ClickId = clickId;
        SessionId = sessionId;
        SourcePlatform = platform;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetPageData(string? referrer, string? landingPage)
    {
        Referrer = referrer;
        LandingPage = landingPage;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetDeviceData(string? deviceType, string? country)
    {
        DeviceType = deviceType;
        Country = country;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetAttribution(DppAttributionModel model, decimal weight)
    {
        AttributionModel = model;
        // Weights outside 0 to 1 are pinned to the nearest bound, e.g. 1.5 is stored as 1 and -0.2
        // as 0.
        AttributionWeight = Math.Clamp(weight, 0m, 1m);
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetTimeToConvert(DateTime firstClickTime)
    {
        // The int cast truncates toward zero, so a first click 90.7 minutes before ConvertedAt
        // stores 90; a firstClickTime later than ConvertedAt gives a negative count.
        TimeToConvertMinutes = (int)(ConvertedAt - firstClickTime).TotalMinutes;
        UpdatedAt = DateTime.UtcNow;
    }
}
