using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for managing valuation history tracking and analysis.
/// </summary>
public interface IValuationHistoryService
{
    /// <summary>
    /// Records a new valuation for a rolling stock item.
    /// </summary>
    /// <returns>The ID of the created valuation log entry.</returns>
    Task<Guid> RecordValuationAsync(
        Guid rollingStockId,
        decimal estimatedValue,
        ValuationMethod method,
        ValuationSource source,
        string? notes = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the valuation history for a specific rolling stock item.
    /// </summary>
    /// <param name="rollingStockId">The rolling stock ID.</param>
    /// <param name="limit">Maximum number of entries to return (optional).</param>
    Task<List<ValuationHistoryDto>> GetValuationHistoryAsync(
        Guid rollingStockId,
        int? limit = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets valuation trend analysis for a specific item over time.
    /// </summary>
    /// <param name="rollingStockId">The rolling stock ID.</param>
    /// <param name="startDate">Start date for trend analysis (optional).</param>
    /// <param name="endDate">End date for trend analysis (optional).</param>
    Task<ValuationTrendDto?> GetValuationTrendAsync(
        Guid rollingStockId,
        DateTime? startDate = null,
        DateTime? endDate = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets aggregated valuation analytics for the user's entire collection.
    /// </summary>
    Task<CollectionValuationSummaryDto> GetCollectionValuationSummaryAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets organization-wide valuation history with filtering and sorting.
    /// </summary>
    /// <param name="dayRange">Day range filter (3, 7, 14, 30, 60, 90, or null for all).</param>
    /// <param name="itemType">Item type filter ("rollingstock" or "locomotive").</param>
    /// <param name="valuationType">Valuation type filter (MaterialsValue, RetailValue, etc.).</param>
    /// <param name="sortBy">Sort option ("date-desc", "date-asc", "value-desc", "value-asc", "movement-desc").</param>
    Task<OrganizationValuationHistoryDto> GetOrganizationValuationHistoryAsync(
        int? dayRange = null,
        string? itemType = null,
        string? valuationType = null,
        string? sortBy = "date-desc",
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets market trends analysis showing average values and movement trends.
    /// </summary>
    /// <param name="dayRange">Day range filter (3, 7, 14, 30, 60, 90, or null for all).</param>
    /// <param name="category">Category filter (e.g., "Freight", "Passenger").</param>
    /// <param name="scale">Scale filter (e.g., "HO", "N").</param>
    Task<MarketTrendsDto> GetMarketTrendsAsync(
        int? dayRange = null,
        string? category = null,
        string? scale = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Batch records valuations for multiple rolling stock items.
    /// </summary>
    Task BatchUpdateValuationsAsync(
        List<BatchValuationUpdate> updates,
        CancellationToken cancellationToken = default);
}
