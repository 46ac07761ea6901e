namespace NorraTia.Application.Interfaces;

/// <summary>
/// External market valuation data (e.g. from eBay or CoinGecko) for a product identifier:
/// current value, source, condition, 30-day trend and number of observations.
/// </summary>
public record MarketValuationData
{
    /// <summary>
    /// Identifies the product identifier this valuation describes; the record carries no reference
    /// to the entity itself.
    /// </summary>
    public Guid ProductIdentifierId { get; init; }
    /// <summary>
    /// The same current value in whole cents alongside the decimal below; nothing here keeps the
    /// two in step, so whoever fills one should fill both (e.g. 1999 cents with 19.99).
    /// </summary>
    public int CurrentValueCents { get; init; }
    public decimal CurrentValue { get; init; }
    public DateTime AsOfDate { get; init; }
    /// <summary>
    /// Non-nullable strings with no initializer, so they default to null unless set at creation.
    /// </summary>
    public string Source { get; init; }
    public string Condition { get; init; }
    /// <summary>
    /// Null when no 30-day trend is available, which is distinct from a flat 0 percent trend.
    /// </summary>
    public decimal? TrendPercent30Days { get; init; }
    public int ObservationCount { get; init; }
}
