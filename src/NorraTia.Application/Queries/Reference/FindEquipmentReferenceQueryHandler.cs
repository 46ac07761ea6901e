/*
 * Looks up reference data for a piece of rolling stock in two stages before any AI enrichment. It
 * first passes every query field to the reference service for an exact match, and a hit returns
 * Found along with a count of filled fields. Otherwise, when a manufacturer, road name or
 * reporting mark is given, it runs a free-text search capped at five results and returns them as
 * alternates with Found false. If neither stage yields data, it returns an empty result that
 * recommends AI enrichment.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Reference;

/// <summary>
/// Handler for finding equipment reference data.
/// </summary>
public class FindEquipmentReferenceQueryHandler : IQueryHandler<FindEquipmentReferenceQuery, FindEquipmentReferenceResult>
{
    private readonly IEquipmentReferenceService _referenceService;
    private readonly ILogger<FindEquipmentReferenceQueryHandler> _logger;

    public FindEquipmentReferenceQueryHandler(
        IEquipmentReferenceService referenceService,
        ILogger<FindEquipmentReferenceQueryHandler> logger)
    {
        _referenceService = referenceService;
        _logger = logger;
    }

    public async Task<FindEquipmentReferenceResult> HandleAsync(
        FindEquipmentReferenceQuery query,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation(
            "Finding equipment reference: UPC={UPC}, Manufacturer={Manufacturer}, ReportingMark={ReportingMark}",
            query.UpcBarcode, query.Manufacturer, query.ReportingMark);

        // Build lookup request
        var lookup = new EquipmentReferenceLookup
        {
            UpcBarcode = query.UpcBarcode,
            Manufacturer = query.Manufacturer,
            CatalogNumber = query.CatalogNumber,
            Sku = query.Sku,
            ReportingMark = query.ReportingMark,
            RoadNumber = query.RoadNumber,
            RoadName = query.RoadName,
            Scale = query.Scale,
            Type = query.Type,
            IdentificationSystem = query.IdentificationSystem,
            EuropeanVehicleNumber = query.EuropeanVehicleNumber
        };

        // Try exact match first
        var exactResult = await _referenceService.FindReferenceAsync(lookup, cancellationToken);

        if (exactResult != null)
        {
            // Confidence is logged multiplied by 100, so a fraction such as 0.92 appears as 92.
            _logger.LogInformation(
                "Found exact equipment reference from {Source} with {Confidence}% confidence",
                exactResult.Source, exactResult.Confidence * 100);

            // Only the exact-match path counts populated fields. Both other paths report zero for
            // PotentialFieldsToEnrich.
            var enrichableFields = CountEnrichableFields(exactResult);

            // The message names the product, or the reporting mark when the product name is null.
            return new FindEquipmentReferenceResult
            {
                Found = true,
                Reference = exactResult,
                PotentialFieldsToEnrich = enrichableFields,
                Message = $"Found reference from {exactResult.Source}: {exactResult.ProductName ?? exactResult.ReportingMark}"
            };
        }

        // If no exact match and we have search criteria, try fuzzy search
        if (!string.IsNullOrWhiteSpace(query.Manufacturer) ||
            !string.IsNullOrWhiteSpace(query.RoadName) ||
            !string.IsNullOrWhiteSpace(query.ReportingMark))
        {
            // Reached only when the exact lookup returned null and at least one of manufacturer,
            // road name or reporting mark is non-blank. A RoadNumber or UPC on its own skips this
            // search.
            _logger.LogInformation("No exact match found, trying fuzzy search");

            // Uses a minimum confidence of 0.5. Reporting mark and road number are not passed as
            // separate fields, so they reach the search only through the free text.
            var search = new EquipmentReferenceSearch
            {
                FreeTextQuery = BuildFreeTextQuery(query),
                Manufacturer = query.Manufacturer,
                Scale = query.Scale,
                RoadName = query.RoadName,
                Type = query.Type,
                MinimumConfidence = 0.5m  // Lower threshold for search
            };

            var searchResults = await _referenceService.SearchReferencesAsync(search, 5, cancellationToken);

            if (searchResults.Count > 0)
            {
                _logger.LogInformation("Found {Count} alternate matches", searchResults.Count);

                // Alternates alone leave Found false and Reference null, so SkipAiEnrichment on
                // the result stays false.
                return new FindEquipmentReferenceResult
                {
                    Found = false,
                    AlternateMatches = searchResults,
                    PotentialFieldsToEnrich = 0,
                    Message = $"No exact match, but found {searchResults.Count} similar products"
                };
            }
        }

        _logger.LogInformation("No equipment reference found, AI enrichment recommended");

        // Reached when both lookups come up empty, or when the fuzzy search was skipped for lack
        // of criteria.
        return new FindEquipmentReferenceResult
        {
            Found = false,
            PotentialFieldsToEnrich = 0,
            Message = "No reference data found. AI enrichment will be used."
        };
    }

    /// <summary>
    /// Counts how many of 13 optional reference fields are non-blank or have a value. For example,
    /// a match with only Manufacturer, Scale and Msrp set gives 3.
    /// </summary>
    private static int CountEnrichableFields(EquipmentReferenceResult reference)
    {
        var count = 0;
        if (!string.IsNullOrWhiteSpace(reference.Manufacturer)) count++;
        if (!string.IsNullOrWhiteSpace(reference.ProductName)) count++;
        if (!string.IsNullOrWhiteSpace(reference.CatalogNumber)) count++;
        if (!string.IsNullOrWhiteSpace(reference.Model)) count++;
        if (!string.IsNullOrWhiteSpace(reference.Builder)) count++;
        if (reference.YearBuilt.HasValue) count++;
        if (!string.IsNullOrWhiteSpace(reference.Scale)) count++;
        if (!string.IsNullOrWhiteSpace(reference.Era)) count++;
        if (!string.IsNullOrWhiteSpace(reference.Type)) count++;
        if (reference.Msrp.HasValue) count++;
        if (reference.PrototypeId.HasValue) count++;
        if (!string.IsNullOrWhiteSpace(reference.MuseumSource)) count++;
        if (reference.CurrentMarketValue.HasValue) count++;
        return count;
    }

    /// <summary>
    /// Joins the non-blank identifiers in a fixed order with single spaces. For example,
    /// Manufacturer "Bowser", RoadName null, ReportingMark "UP" and RoadNumber "1234" give "Bowser
    /// UP 1234".
    /// </summary>
    private static string BuildFreeTextQuery(FindEquipmentReferenceQuery query)
    {
        var parts = new List<string>();

        if (!string.IsNullOrWhiteSpace(query.Manufacturer))
            parts.Add(query.Manufacturer);
        if (!string.IsNullOrWhiteSpace(query.RoadName))
            parts.Add(query.RoadName);
        if (!string.IsNullOrWhiteSpace(query.ReportingMark))
            parts.Add(query.ReportingMark);
        if (!string.IsNullOrWhiteSpace(query.RoadNumber))
            parts.Add(query.RoadNumber);

        return string.Join(" ", parts);
    }
}
