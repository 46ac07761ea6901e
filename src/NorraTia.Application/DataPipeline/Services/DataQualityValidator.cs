/*
 * Checks one scraped product record in three passes (required fields, formats, business rules) and
 * collects messages into a ValidationResult, where only errors make the record invalid and
 * warnings are advisory. It then scores completeness from weighted field presence and writes that
 * score onto both the result and the record. Scale values are checked against a set loaded from
 * the lookup service and kept for an hour in instance fields shared across calls. If that load
 * fails, a built-in list is used for that call only. Failed records are logged as warnings, and
 * records that pass with warnings are logged at Debug.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.DataPipeline.Models;
using NorraTia.Application.Services;
using NorraTia.Domain.Models;
using System.Text.RegularExpressions;

namespace NorraTia.Application.DataPipeline.Services;

/// <summary>
/// Validates completeness and correctness of scraped data records.
/// Ensures data quality before persistence.
/// </summary>
public class DataQualityValidator
{
    private readonly ILogger<DataQualityValidator> _logger;
    private readonly ILookupDataService _lookupService;

    // Cache of valid scales with expiration
    private HashSet<string>? _validScalesCache;
    /// <summary>
    /// MinValue means the expiry test can never pass before the first successful load sets a real
    /// time.
    /// </summary>
    private DateTime _scalesCacheExpiry = DateTime.MinValue;
    /// <summary>
    /// After a successful load, the lookup service is not called again for one hour.
    /// </summary>
    private static readonly TimeSpan ScalesCacheDuration = TimeSpan.FromHours(1);

    public DataQualityValidator(ILogger<DataQualityValidator> logger, ILookupDataService lookupService)
    {
        _logger = logger;
        _lookupService = lookupService;
    }

    /// <summary>
    /// Validate a product record for completeness and data quality
    /// </summary>
    public async Task<ValidationResult> ValidateAsync(ProductDataRecord record, CancellationToken cancellationToken = default)
    {
        var result = new ValidationResult();

        // Required field validation
        ValidateRequiredFields(record, result);

        // Format validation
        ValidateFormats(record, result);

        // Business rule validation
        await ValidateBusinessRulesAsync(record, result);

        // Calculate completeness score
        result.CompletenessScore = CalculateCompleteness(record);
        // Writing the score onto the record means it stays with the record after validation, not
        // only in the returned result.
        record.CompletenessScore = result.CompletenessScore;

        // Results
        result.IsValid = result.Errors.Count == 0;

        // Log failures as warnings and passed-with-warnings at Debug level to reduce noise
        // These are data quality issues, not errors per se
        if (!result.IsValid)
        {
            _logger.LogWarning(
                "Record validation failed for {SourceSystem} ID {ExternalId}: {Errors}",
                record.SourceSystem, record.ExternalId, string.Join("; ", result.Errors));
        }
        else if (result.Warnings.Count > 0)
        {
            _logger.LogDebug(
                "Record validation passed with warnings for {SourceSystem} ID {ExternalId}: {Warnings}",
                record.SourceSystem, record.ExternalId, string.Join("; ", result.Warnings));
        }

        return await Task.FromResult(result);
    }

    /// <summary>
    /// Validate that all required fields are present
    /// </summary>
    private void ValidateRequiredFields(ProductDataRecord record, ValidationResult result)
    {
        // Must have either: ProductName OR (Manufacturer + CatalogNumber)
        var hasProductIdentification = !string.IsNullOrWhiteSpace(record.ManufacturerName) && 
                                       !string.IsNullOrWhiteSpace(record.CatalogNumber);
        // Either route satisfies the rule: a product name alone is enough, but a manufacturer name
        // without a catalog number, and no product name, adds the error.
        var hasProductName = !string.IsNullOrWhiteSpace(record.ProductName);

        if (!hasProductIdentification && !hasProductName)
        {
            result.Errors.Add("Record must have either (Manufacturer + Catalog Number) OR Product Name");
        }

        // Source tracking is mandatory
        if (string.IsNullOrWhiteSpace(record.SourceSystem))
        {
            // Each check adds its own message independently, so a record missing all three
            // identifiers gets three errors.
            result.Errors.Add("SourceSystem is required");
        }

        if (string.IsNullOrWhiteSpace(record.ExternalId))
        {
            result.Errors.Add("ExternalId is required");
        }
    }

    /// <summary>
    /// Validate data formats (UPC, URLs, etc.)
    /// </summary>
    private void ValidateFormats(ProductDataRecord record, ValidationResult result)
    {
        // UPC format validation
        if (!string.IsNullOrWhiteSpace(record.UpcBarcode) && !IsValidUpc(record.UpcBarcode))
        {
            // Format problems are only warnings, so a malformed UPC or URL never makes a record
            // invalid.
            result.Warnings.Add($"UPC format may be invalid: {record.UpcBarcode}");
        }

        // URL validation
        if (!string.IsNullOrWhiteSpace(record.ImageUrl) && !IsValidUrl(record.ImageUrl))
        {
            result.Warnings.Add($"Image URL format invalid: {record.ImageUrl}");
        }

        // Only absolute http or https URLs pass, so a relative path or an ftp link produces a
        // warning.
        if (!string.IsNullOrWhiteSpace(record.SourceUrl) && !IsValidUrl(record.SourceUrl))
        {
            result.Warnings.Add($"Source URL format invalid: {record.SourceUrl}");
        }

        // Currency validation
        if (!string.IsNullOrWhiteSpace(record.Currency) && record.Currency.Length != 3)
        {
            // Only the length is tested, so any three characters pass, while "US" or "USDX" warns.
            result.Warnings.Add($"Currency code should be 3 letters (ISO 4217): {record.Currency}");
        }
    }

    /// <summary>
    /// Validate business rules
    /// </summary>
    private async Task ValidateBusinessRulesAsync(ProductDataRecord record, ValidationResult result)
    {
        // The comparison below is strict, so an MSRP of exactly 10000 raises no warning.
        const decimal MaxReasonableMsrp = 10000; // $10,000 - some model railroad items can be expensive
        
        // MSRP should be non-negative
        if (record.Msrp.HasValue)
        {
            // Zero is allowed, negative values are errors, and values above the limit are only
            // warnings.
            if (record.Msrp < 0)
            {
                result.Errors.Add($"MSRP cannot be negative: {record.Msrp}");
            }
            else if (record.Msrp > MaxReasonableMsrp)
            {
                result.Warnings.Add($"MSRP seems unusually high: ${record.Msrp} (may be legitimate for large/rare items)");
            }
        }

        // CurrentPrice should be non-negative
        if (record.CurrentPrice.HasValue && record.CurrentPrice < 0)
        {
            // Zero is accepted here as well; only values below zero fail.
            result.Errors.Add($"Current price cannot be negative: {record.CurrentPrice}");
        }

        // Confidence score should be 0-100
        if (record.ConfidenceScore < 0 || record.ConfidenceScore > 100)
        {
            // Both bounds are inclusive, so 0 and 100 are valid.
            result.Errors.Add($"Confidence score must be 0-100: {record.ConfidenceScore}");
        }

        // PriceAsOf shouldn't be in the future
        if (record.PriceAsOf.HasValue && record.PriceAsOf > DateTime.UtcNow.AddDays(1))
        {
            // Dates up to one day ahead of UtcNow are tolerated before a warning is raised.
            result.Warnings.Add($"Price date is in the future: {record.PriceAsOf}");
        }

        // FetchedAt shouldn't be in the future
        if (record.FetchedAt > DateTime.UtcNow.AddDays(1))
        {
            result.Warnings.Add($"Fetched date is in the future: {record.FetchedAt}");
        }

        // Scale validation - check against database (cached)
        if (!string.IsNullOrWhiteSpace(record.Scale))
        {
            // The lookup happens only when a scale is present, so records without one never touch
            // the lookup service or the cache.
            var validScales = await GetValidScalesAsync();
            // Matching ignores case, so "ho" matches "HO".
            if (!validScales.Contains(record.Scale, StringComparer.OrdinalIgnoreCase))
            {
                result.Warnings.Add($"Unusual scale value: {record.Scale} (not found in Scales database table)");
            }
        }
    }

    /// <summary>
    /// Get valid scales from database (with caching)
    /// </summary>
    private async Task<HashSet<string>> GetValidScalesAsync()
    {
        // A cached set is reused only while it exists and the hour has not passed; callers receive
        // the same shared instance.
        if (_validScalesCache != null && DateTime.UtcNow < _scalesCacheExpiry)
        {
            return _validScalesCache;
        }

        try
        {
            var scales = await _lookupService.GetScalesAsync();
            // Name is preferred and Code is used only when Name is null. An empty Name is not
            // replaced by Code, and entries that end up null or empty are dropped.
            _validScalesCache = new HashSet<string>(
                scales.Select(s => s.Name ?? s.Code ?? "").Where(s => !string.IsNullOrEmpty(s)),
                StringComparer.OrdinalIgnoreCase);
            // The expiry moves forward only after a successful load.
            _scalesCacheExpiry = DateTime.UtcNow.Add(ScalesCacheDuration);
            
            _logger.LogDebug("Loaded {Count} valid scales from database", _validScalesCache.Count);
            return _validScalesCache;
        }
        catch (Exception ex)
        {
            // The fallback set is returned without being stored, and the expiry is unchanged, so
            // the next call tries the lookup service again.
            _logger.LogWarning(ex, "Failed to load scales from database, using fallback list");
            
            // Fallback to minimal list if database unavailable
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "Z", "N", "TT", "HO", "OO", "S", "O", "G", "1", "Standard Gauge"
            };
        }
    }

    /// <summary>
    /// Calculate data completeness percentage (0-100)
    /// </summary>
    private int CalculateCompleteness(ProductDataRecord record)
    {
        // The weights sum to 100, so the score equals the sum of the weights of present fields;
        // for example, only manufacturer, product name and catalog number gives 15+15+10 = 40. A
        // null ExtendedAttributes counts as absent.
        var fieldWeights = new Dictionary<string, (bool hasValue, double weight)>
        {
            { nameof(record.ManufacturerName), (!string.IsNullOrWhiteSpace(record.ManufacturerName), 15) },
            { nameof(record.ProductName), (!string.IsNullOrWhiteSpace(record.ProductName), 15) },
            { nameof(record.CatalogNumber), (!string.IsNullOrWhiteSpace(record.CatalogNumber), 10) },
            { nameof(record.UpcBarcode), (!string.IsNullOrWhiteSpace(record.UpcBarcode), 8) },
            { nameof(record.Msrp), (record.Msrp.HasValue, 8) },
            { nameof(record.Scale), (!string.IsNullOrWhiteSpace(record.Scale), 8) },
            { nameof(record.RoadName), (!string.IsNullOrWhiteSpace(record.RoadName), 7) },
            { nameof(record.ImageUrl), (!string.IsNullOrWhiteSpace(record.ImageUrl), 7) },
            { nameof(record.RoadNumber), (!string.IsNullOrWhiteSpace(record.RoadNumber), 5) },
            { nameof(record.Era), (!string.IsNullOrWhiteSpace(record.Era), 5) },
            { nameof(record.CurrentPrice), (record.CurrentPrice.HasValue, 4) },
            { nameof(record.SourceUrl), (!string.IsNullOrWhiteSpace(record.SourceUrl), 4) },
            { nameof(record.ExtendedAttributes), (record.ExtendedAttributes?.Count > 0, 4) }
        };

        var totalWeight = fieldWeights.Values.Sum(f => f.weight);
        var presentWeight = fieldWeights.Where(f => f.Value.hasValue).Sum(f => f.Value.weight);

        // The cast truncates rather than rounds, and the clamp keeps the result within 0–100.
        return (int)Math.Clamp((presentWeight / totalWeight) * 100, 0, 100);
    }

    /// <summary>
    /// Basic UPC format validation (12-13 digit number)
    /// </summary>
    private bool IsValidUpc(string upc)
    {
        // Only 12 or 13 characters with no spaces or dashes match, and the check digit is not
        // verified.
        return Regex.IsMatch(upc, @"^\d{12,13}$");
    }

    /// <summary>
    /// Basic URL validation
    /// </summary>
    private bool IsValidUrl(string url)
    {
        return Uri.TryCreate(url, UriKind.Absolute, out var uri) && 
               (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
    }
}
