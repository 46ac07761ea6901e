using NorraTia.Application.Interfaces.Dpp;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.DTOs.Dpp;

/// <summary>
/// A tracked ad or link click; the IP address is hashed before it is stored.
/// </summary>
public class TrackClickRequest
{
    public string SessionId { get; set; } = string.Empty;
    public DppPlatform Platform { get; set; }
    public string? LandingPage { get; set; }
    public string? UtmSource { get; set; }
    public string? UtmMedium { get; set; }
    public string? UtmCampaign { get; set; }
    public string? UtmTerm { get; set; }
    public string? UtmContent { get; set; }
    public string? PlatformClickId { get; set; }
    public string? Referrer { get; set; }
    public string? IpAddress { get; set; }
    public string? UserAgent { get; set; }
    public string? DeviceType { get; set; }
    public string? Country { get; set; }
}

/// <summary>
/// A conversion to record and credit to the session's earlier clicks.
/// </summary>
public class TrackConversionRequest
{
    public DppConversionType ConversionType { get; set; }
    public decimal? ConversionValue { get; set; }
    public string Currency { get; set; } = "USD";
    public string? SessionId { get; set; }
    public Guid? UserId { get; set; }
    public DppAttributionModel AttributionModel { get; set; }
    public string? UtmSource { get; set; }
    public string? UtmMedium { get; set; }
    public string? UtmCampaign { get; set; }
    public string? Referrer { get; set; }
    public string? LandingPage { get; set; }
    public string? DeviceType { get; set; }
    public string? Country { get; set; }
}

/// <summary>
/// Parts of a tracking URL; Source falls back to the platform's name.
/// </summary>
public class GenerateTrackingUrlRequest
{
    public string BaseUrl { get; set; } = string.Empty;
    public DppPlatform Platform { get; set; }
    public string? Source { get; set; }
    public string? Medium { get; set; }
    public string? CampaignName { get; set; }
    public string? Term { get; set; }
    public string? Content { get; set; }
    public Guid? CampaignId { get; set; }
}

/// <summary>
/// A recorded click.
/// </summary>
public class ClickDto
{
    public Guid Id { get; set; }
    public DateTime ClickedAt { get; set; }
    public string SessionId { get; set; } = string.Empty;
    public DppPlatform Platform { get; set; }
    public string? UtmSource { get; set; }
    public string? UtmMedium { get; set; }
    public string? UtmCampaign { get; set; }
    public string? LandingPage { get; set; }
    public string? Referrer { get; set; }
    public Guid? CampaignId { get; set; }
    public string? CampaignName { get; set; }
    public bool IsConverted { get; set; }
}

/// <summary>
/// A recorded conversion with its source and attribution.
/// </summary>
public class ConversionDetailDto
{
    public Guid Id { get; set; }
    public DateTime ConvertedAt { get; set; }
    public DppConversionType ConversionType { get; set; }
    public decimal? ConversionValue { get; set; }
    public string Currency { get; set; } = string.Empty;
    public DppPlatform? SourcePlatform { get; set; }
    public string? UtmSource { get; set; }
    public string? UtmMedium { get; set; }
    public string? UtmCampaign { get; set; }
    public Guid? CampaignId { get; set; }
    public string? CampaignName { get; set; }
    public int? TimeToConvertMinutes { get; set; }
    public DppAttributionModel AttributionModel { get; set; }
    public decimal AttributionWeight { get; set; }
}

/// <summary>
/// The clicks that led to one conversion, in order.
/// </summary>
public class TouchpointAnalysisDto
{
    public Guid ConversionId { get; set; }
    public DateTime ConvertedAt { get; set; }
    public int TotalTouchpoints { get; set; }
    public int? TimeToConvertMinutes { get; set; }
    public List<TouchpointDto> Touchpoints { get; set; } = new();
    public Dictionary<DppPlatform, decimal> PlatformContribution { get; set; } = new();
}

/// <summary>
/// One click on the way to a conversion.
/// </summary>
public class TouchpointDto
{
    public int Order { get; set; }
    public DateTime OccurredAt { get; set; }
    public DppPlatform Platform { get; set; }
    public string Channel { get; set; } = string.Empty;
    public string? CampaignName { get; set; }
    public decimal AttributionWeight { get; set; }
}

/// <summary>
/// A click's share of a conversion's value under an attribution model.
/// </summary>
public class AttributedTouchpointDto
{
    public Guid ClickId { get; set; }
    public DateTime ClickedAt { get; set; }
    public DppPlatform Platform { get; set; }
    public string Channel { get; set; } = string.Empty;
    public Guid? CampaignId { get; set; }
    public string? CampaignName { get; set; }
    public decimal AttributionWeight { get; set; }
    public decimal AttributedValue { get; set; }
}

/// <summary>
/// The channel paths that led to conversions over a date range.
/// </summary>
public class ConversionPathDto
{
    public Guid OrganizationId { get; set; }
    public DateRange DateRange { get; set; } = new();
    public int TotalConversions { get; set; }
    public decimal AveragePathLength { get; set; }
    public decimal AverageTimeToConvert { get; set; }
    public List<PathSequenceDto> TopPaths { get; set; } = new();
    public Dictionary<string, int> ChannelFirstTouch { get; set; } = new();
    public Dictionary<string, int> ChannelLastTouch { get; set; } = new();
    public Dictionary<string, decimal> ChannelAssistedConversions { get; set; } = new();
}

/// <summary>
/// One channel path (e.g. "google → meta") and the conversions that followed it.
/// </summary>
public class PathSequenceDto
{
    public string Path { get; set; } = string.Empty;
    public int Conversions { get; set; }
    public decimal TotalValue { get; set; }
    public decimal PercentOfTotal { get; set; }
}
