using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Dpp;

/// <summary>
/// One tracked ad or post click (a touchpoint) of a visitor session, credited to a conversion by
/// the attribution models.
/// </summary>
public class DppClick : BaseEntity, ITenantEntity
{
    /// <summary>
    /// Public setter, as ITenantEntity requires; the other fields change only through the methods
    /// below.
    /// </summary>
    public Guid OrganizationId { get; set; }

    public Guid? CampaignId { get; private set; }
    public virtual DppCampaign? Campaign { get; private set; }
    public Guid? CampaignPlatformId { get; private set; }

    public string SessionId { get; private set; } = string.Empty;
    public DppPlatform Platform { get; private set; }
    public string? PlatformClickId { get; private set; }
    public string? LandingPage { get; private set; }
    public string? Referrer { get; private set; }

    public string? UtmSource { get; private set; }
    public string? UtmMedium { get; private set; }
    public string? UtmCampaign { get; private set; }
    public string? UtmTerm { get; private set; }
    public string? UtmContent { get; private set; }

    /// <summary>First 16 characters of the Base64 SHA-256 of the visitor's IP address.</summary>
    public string? IpHash { get; private set; }
    public string? UserAgent { get; private set; }
    public string? DeviceType { get; private set; }
    public string? Country { get; private set; }

    public DateTime ClickedAt { get; private set; }
    public bool IsConverted { get; private set; }
    public Guid? ConversionId { get; private set; }

    /// <summary>
    /// Only the session, platform and landing page are set here. UTM values, device info and
    /// campaign are added afterwards and may stay null.
    /// </summary>
    public static DppClick Create(Guid organizationId, string sessionId, DppPlatform platform, string? landingPage)
    {
        return new DppClick
        {
            OrganizationId = organizationId,
            SessionId = sessionId,
            Platform = platform,
            LandingPage = landingPage,
            ClickedAt = DateTime.UtcNow,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// All five fields are replaced together, so omitting term or content clears values set
    /// earlier.
    /// </summary>
    public void SetUtmParameters(string? source, string? medium, string? campaign, string? term = null, string? content = null)
    {
        UtmSource = source;
        UtmMedium = medium;
        UtmCampaign = campaign;
        UtmTerm = term;
        UtmContent = content;
    }

    /// <summary>
    /// These setters leave UpdatedAt unchanged, as do SetUtmParameters, SetDeviceInfo and
    /// LinkToCampaign; only MarkConverted touches it.
    /// </summary>
    public void SetPlatformClickId(string platformClickId) => PlatformClickId = platformClickId;

    public void SetReferrer(string referrer) => Referrer = referrer;

    /// <summary>
    /// The IP hash is stored as given; the caller computes it.
    /// </summary>
    public void SetDeviceInfo(string? ipHash, string? userAgent, string? deviceType, string? country)
    {
        IpHash = ipHash;
        UserAgent = userAgent;
        DeviceType = deviceType;
        Country = country;
    }

    /// <summary>
    /// A null platform id clears one linked earlier.
    /// </summary>
    public void LinkToCampaign(Guid campaignId, Guid? campaignPlatformId = null)
    {
        CampaignId = campaignId;
        CampaignPlatformId = campaignPlatformId;
    }

    /// <summary>
    /// Calling again points the click at the newer conversion.
    /// </summary>
    public void MarkConverted(Guid conversionId)
    {
        IsConverted = true;
        ConversionId = conversionId;
        UpdatedAt = DateTime.UtcNow;
    }
}
