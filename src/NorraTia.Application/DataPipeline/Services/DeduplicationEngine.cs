using Microsoft.Extensions.Logging;
using NorraTia.Domain.Models;

namespace NorraTia.Application.DataPipeline.Services;

/// <summary>
/// Deduplicates ProductDataRecords across multiple sources
/// Matches products using fuzzy matching on key identifiers
/// Priority: Internal > Manufacturer > eBay > Amazon > TroveStar
/// </summary>
public class DeduplicationEngine
{
    private readonly ILogger<DeduplicationEngine> _logger;
    /// <summary>
    /// Lower number means higher priority; ordering keys must match SourceSystem exactly
    /// (case-sensitive), and unknown sources get 999.
    /// </summary>
    private readonly Dictionary<string, int> _sourcePriorities = new()
    {
        { "Internal", 1 },
        { "Manufacturer", 2 },
        { "eBay", 3 },
        { "Amazon", 4 },
        { "TroveStar", 5 }
    };

    public DeduplicationEngine(ILogger<DeduplicationEngine> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Deduplicate records, merging duplicates into canonical version
    /// </summary>
    public List<ProductDataRecord> Deduplicate(List<ProductDataRecord> records)
    {
        if (records == null || records.Count == 0)
            return [];

        _logger.LogInformation("Starting deduplication of {Count} records", records.Count);

        var deduplicated = new List<ProductDataRecord>();
        var processed = new HashSet<string>();

        // Sort by source priority (highest first)
        var sorted = records
            .OrderBy(r => GetSourcePriority(r.SourceSystem))
            .ToList();

        foreach (var record in sorted)
        {
            var recordKey = GetRecordIdentifier(record);
            // Records already absorbed into an earlier merge group are skipped.
            if (processed.Contains(recordKey))
                continue;

            // Find all duplicate records
            var duplicates = sorted
                .Where(r => !processed.Contains(GetRecordIdentifier(r)))
                .Where(r => IsDuplicate(record, r))
                .ToList();

            if (duplicates.Count > 1)
            {
                // Merge duplicates into one record
                var merged = MergeDuplicates(duplicates);
                deduplicated.Add(merged);

                // Mark all as processed
                foreach (var dup in duplicates)
                {
                    processed.Add(GetRecordIdentifier(dup));
                }

                _logger.LogDebug("Merged {Count} duplicate records for {Product}",
                    duplicates.Count, merged.ProductName);
            }
            else
            {
                deduplicated.Add(record);
                processed.Add(recordKey);
            }
        }

        _logger.LogInformation("Deduplication complete: {Original} → {Deduplicated} records",
            records.Count, deduplicated.Count);

        return deduplicated;
    }

    /// <summary>
    /// Check if two records are duplicates (fuzzy match on multiple fields)
    /// </summary>
    private bool IsDuplicate(ProductDataRecord record1, ProductDataRecord record2)
    {
        // Exact match on external ID + source system
        if (record1.SourceSystem == record2.SourceSystem &&
            record1.ExternalId == record2.ExternalId)
            return true;

        // UPC/Barcode exact match (highest confidence)
        if (!string.IsNullOrWhiteSpace(record1.UpcBarcode) &&
            !string.IsNullOrWhiteSpace(record2.UpcBarcode) &&
            record1.UpcBarcode == record2.UpcBarcode)
            return true;

        // Fuzzy match on multiple fields
        var matchScore = 0;
        // Weights total 100, so the score equals the percentage: manufacturer 30 + catalog 25 +
        // scale 15 = 70 already counts as a duplicate.
        var maxScore = 0;

        // Manufacturer + Catalog number (high weight)
        maxScore += 30;
        if (FuzzyMatch(record1.ManufacturerName, record2.ManufacturerName, 0.8))
            matchScore += 30;

        maxScore += 25;
        if (FuzzyMatch(record1.CatalogNumber, record2.CatalogNumber, 0.9))
            matchScore += 25;

        // Scale (important for asset matching)
        maxScore += 15;
        if (FuzzyMatch(record1.Scale, record2.Scale, 0.9))
            matchScore += 15;

        // Road name + number (for specific rolling stock)
        maxScore += 10;
        if (FuzzyMatch(record1.RoadName, record2.RoadName, 0.8))
            matchScore += 10;

        maxScore += 10;
        if (FuzzyMatch(record1.RoadNumber, record2.RoadNumber, 0.9))
            matchScore += 10;

        // Product name (fallback matching)
        maxScore += 10;
        if (FuzzyMatch(record1.ProductName, record2.ProductName, 0.7))
            matchScore += 10;

        // Consider duplicate if >= 70% match
        var confidence = maxScore > 0 ? (matchScore / (double)maxScore) * 100 : 0;
        return confidence >= 70;
    }

    /// <summary>
    /// Fuzzy string matching (Levenshtein-like similarity)
    /// </summary>
    private bool FuzzyMatch(string? str1, string? str2, double threshold)
    {
        // Blank or missing values on either side never match, so sparse records score lower rather
        // than matching on absence.
        if (string.IsNullOrWhiteSpace(str1) || string.IsNullOrWhiteSpace(str2))
            return false;

        str1 = str1.Trim().ToLowerInvariant();
        str2 = str2.Trim().ToLowerInvariant();

        if (str1 == str2)
            return true;

        // Calculate similarity ratio (0-1)
        var distance = LevenshteinDistance(str1, str2);
        var maxLen = Math.Max(str1.Length, str2.Length);
        // Example: "ho" vs "h0" has distance 1, maxLen 2, similarity 0.5; "sd40-2" vs "sd40" has
        // distance 2, maxLen 6, similarity about 0.67.
        var similarity = 1.0 - (distance / (double)maxLen);

        return similarity >= threshold;
    }

    /// <summary>
    /// Levenshtein distance calculation
    /// </summary>
    private int LevenshteinDistance(string s1, string s2)
    {
        // Matrix size is (len1+1) by (len2+1), so long product names cost memory and time
        // proportional to their length product.
        var matrix = new int[s1.Length + 1, s2.Length + 1];

        for (int i = 0; i <= s1.Length; i++)
            matrix[i, 0] = i;

        for (int j = 0; j <= s2.Length; j++)
            matrix[0, j] = j;

        for (int i = 1; i <= s1.Length; i++)
        {
            for (int j = 1; j <= s2.Length; j++)
            {
                var cost = s1[i - 1] == s2[j - 1] ? 0 : 1;
                matrix[i, j] = Math.Min(
                    Math.Min(matrix[i - 1, j] + 1, matrix[i, j - 1] + 1),
                    matrix[i - 1, j - 1] + cost);
            }
        }

        return matrix[s1.Length, s2.Length];
    }

    /// <summary>
    /// Merge duplicate records, keeping highest confidence data
    /// </summary>
    private ProductDataRecord MergeDuplicates(List<ProductDataRecord> duplicates)
    {
        // Sort by priority (highest first)
        var sorted = duplicates
            .OrderBy(r => GetSourcePriority(r.SourceSystem))
            .ToList();

        // Fields are filled only when null; empty strings from the primary record are kept and not
        // replaced.
        var merged = sorted.First();

        // Merge complementary fields from lower-priority sources
        foreach (var dup in sorted.Skip(1))
        {
            // Fill in missing fields from each source
            merged.ManufacturerName ??= dup.ManufacturerName;
            merged.ProductName ??= dup.ProductName;
            merged.CatalogNumber ??= dup.CatalogNumber;
            merged.UpcBarcode ??= dup.UpcBarcode;
            merged.Scale ??= dup.Scale;
            merged.RoadName ??= dup.RoadName;
            merged.RoadNumber ??= dup.RoadNumber;
            merged.Era ??= dup.Era;

            // Fill in missing prices
            if (!merged.CurrentPrice.HasValue)
                merged.CurrentPrice = dup.CurrentPrice;

            if (!merged.Msrp.HasValue)
                merged.Msrp = dup.Msrp;

            // Merge metadata
            merged.ImageUrl ??= dup.ImageUrl;
            merged.SourceUrl ??= dup.SourceUrl;

            // Keep highest confidence score
            merged.ConfidenceScore = Math.Max(merged.ConfidenceScore, dup.ConfidenceScore);
            merged.CompletenessScore = Math.Max(merged.CompletenessScore, dup.CompletenessScore);

            // Merge extended attributes (adding unique keys)
            if (dup.ExtendedAttributes != null)
            {
                merged.ExtendedAttributes ??= new Dictionary<string, object>();
                foreach (var attr in dup.ExtendedAttributes)
                {
                    // The first source in priority order wins on conflicting attribute keys.
                    if (!merged.ExtendedAttributes.ContainsKey(attr.Key))
                        merged.ExtendedAttributes[attr.Key] = attr.Value;
                }
            }
        }

        // Mark as deduplicated
        merged.ExtendedAttributes ??= new Dictionary<string, object>();
        // Written after the merge loop, so these keys overwrite any same-named attributes taken
        // from the sources.
        merged.ExtendedAttributes["deduplicated"] = true;
        merged.ExtendedAttributes["sourceCount"] = duplicates.Count;
        merged.ExtendedAttributes["sources"] = string.Join(",", duplicates.Select(d => d.SourceSystem).Distinct());

        return merged;
    }

    // --- Helper methods ---

    private int GetSourcePriority(string sourceSystem)
    {
        // Unknown or differently cased sources sort after all listed ones.
        return _sourcePriorities.TryGetValue(sourceSystem, out var priority) ? priority : 999;
    }

    private string GetRecordIdentifier(ProductDataRecord record)
    {
        // Identity is source plus external ID; two records sharing both are treated as the same
        // record and only the first survives.
        return $"{record.SourceSystem}:{record.ExternalId}";
    }
}
