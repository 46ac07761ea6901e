namespace NorraTia.Application.Interfaces;

/// <summary>
/// Interface for market valuation service
/// </summary>
public interface IValuationService
{
    /// <summary>
    /// Calculates the market value of a rolling stock item
    /// </summary>
    Task<decimal?> CalculateValueAsync(Guid rollingStockId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Calculates market values for multiple rolling stock items
    /// </summary>
    Task<Dictionary<Guid, decimal?>> CalculateBulkValuesAsync(IEnumerable<Guid> rollingStockIds, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets market comparables for a rolling stock item
    /// </summary>
    Task<List<MarketComparable>> GetComparablesAsync(Guid rollingStockId, CancellationToken cancellationToken = default);
}

/// <summary>
/// A sold or listed item similar to the one being valued, with how closely it matches.
/// </summary>
public class MarketComparable
{
    public string Source { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public decimal Price { get; set; }
    public DateTime Date { get; set; }
    public string Condition { get; set; } = string.Empty;
    public string? Url { get; set; }
    public decimal MatchScore { get; set; }
}
