using NorraTia.Domain.Enums;

namespace NorraTia.Application.DTOs.Dpp;

/// <summary>
/// A campaign's metrics on one platform.
/// </summary>
public class PlatformMetricsDto
{
    public DppPlatform Platform { get; set; }
    public long Impressions { get; set; }
    public long Clicks { get; set; }
    public decimal Spend { get; set; }
    public long Conversions { get; set; }
    public decimal Ctr { get; set; }
    public decimal Cpc { get; set; }
}

/// <summary>
/// Conversions and revenue credited to one channel.
/// </summary>
public class AttributionChannelDto
{
    public string Channel { get; set; } = string.Empty;
    public long Conversions { get; set; }
    public decimal Revenue { get; set; }
    public decimal PercentOfConversions { get; set; }
    public decimal PercentOfRevenue { get; set; }
    public int AssistConversions { get; set; }
}
