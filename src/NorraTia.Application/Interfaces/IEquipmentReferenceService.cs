namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for finding and enriching catalog items from reference data.
///
/// Matching priority:
/// 1. UPC/Barcode exact match
/// 2. Manufacturer + Catalog Number exact match
/// 3. Manufacturer + Fuzzy Description match
/// </summary>
public interface IEquipmentReferenceService
{
    /// <summary>
    /// Find matching reference data for an item using available identifiers.
    /// </summary>
    Task<EquipmentReferenceResult> FindReferenceAsync(EquipmentReferenceLookup lookup, CancellationToken cancellationToken = default);

    /// <summary>
    /// Search reference data using text query.
    /// </summary>
    Task<List<EquipmentReferenceMatch>> SearchReferencesAsync(EquipmentReferenceSearch search, int maxResults = 10, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get enrichment data for a catalog item during creation.
    /// Returns null if no match found.
    /// </summary>
    Task<EnrichmentResult?> EnrichFromReferenceAsync(NorraTia.Domain.Entities.RollingStock item, CancellationToken cancellationToken = default);

    /// <summary>
    /// Contribute back a user-entered item to the reference database.
    /// </summary>
    Task<ContributionResult> ContributeToReferenceAsync(NorraTia.Domain.Entities.RollingStock item, ContributionLevel level, Guid contributorUserId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get reference data statistics.
    /// </summary>
    Task<ReferenceDataStats> GetStatsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Validate and suggest corrections for a manufacturer name.
    /// </summary>
    Task<ManufacturerReference?> ValidateManufacturerAsync(string? manufacturerName, CancellationToken cancellationToken = default);

    /// <summary>
    /// Validate and suggest corrections for a railroad name and reporting mark.
    /// </summary>
    Task<RailroadReference?> ValidateRailroadAsync(string? railroadName, string? reportingMark = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets market valuation data from the Greenberg DB for pricing comparison.
    /// Used by EnhancedValuationService to compare calculated values with market data.
    /// </summary>
    Task<MarketValuationData?> GetMarketValuationAsync(string? upcBarcode, string? catalogNumber, string? manufacturer, CancellationToken cancellationToken = default);
}
