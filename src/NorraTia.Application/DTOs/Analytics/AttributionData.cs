namespace NorraTia.Application.DTOs.Analytics;

/// <summary>
/// Ad spend and outcomes for one traffic source; Roas is revenue over spend.
/// </summary>
public class AttributionData
{
    public string Source { get; set; } = string.Empty;
    public decimal FacebookSpend { get; set; }
    public decimal GoogleAdsSpend { get; set; }
    public long Impressions { get; set; }
    public long Clicks { get; set; }
    public long Conversions { get; set; }
    public decimal Revenue { get; set; }
    public decimal Roas { get; set; }
    public DateTime LastUpdated { get; set; }
}
