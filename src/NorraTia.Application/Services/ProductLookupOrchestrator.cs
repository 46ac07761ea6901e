/*
 * Resolves a manufacturer and SKU to one product data record by trying sources in a fixed order:
 * verified community catalog entries first, then four ingestors, each queried with the text
 * "manufacturer sku". Each ingestor call fetches a raw batch, normalizes it and keeps only the
 * first record. Any exception is logged and turned into null, so a failing source falls through to
 * the next. The first record that passes both quality thresholds ends the search, and for the last
 * three sources that record is also written back to the community catalog. Records below the
 * thresholds are still collected in ProductLookupResult, and if none passes, the one with the
 * highest confidence is returned instead.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DataPipeline.Ingestors;
using NorraTia.Application.DataPipeline.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Models;

namespace NorraTia.Application.Services;

/// <summary>
/// Service that orchestrates product data lookup across multiple sources
/// Ensures maximum product coverage for pricing analytics database
/// </summary>
public class ProductLookupOrchestrator
{
    /// <summary>
    /// The lookup reads CommunityProductCatalog through this context, and the caching step writes
    /// to it and saves changes through it.
    /// </summary>
    private readonly IApplicationDbContext _context;
    private readonly RrpaPrototypeIngestor _rrpaIngestor;
    private readonly EbaySoldListingsIngestor _ebayIngestor;
    private readonly PriceAnalyticsIngestor _priceAnalyticsIngestor;
    private readonly SerpApiShoppingIngestor _serpApiIngestor;
    private readonly ILogger<ProductLookupOrchestrator> _logger;
    
    // Quality thresholds
    private const int MIN_COMPLETENESS_SCORE = 60;
    /// <summary>
    /// Both thresholds are inclusive and must hold together, so a record with confidence 70 and
    /// completeness 59 fails and the search moves on to the next source.
    /// </summary>
    private const int MIN_CONFIDENCE_SCORE = 70;

    public ProductLookupOrchestrator(
        IApplicationDbContext context,
        RrpaPrototypeIngestor rrpaIngestor,
        EbaySoldListingsIngestor ebayIngestor,
        PriceAnalyticsIngestor priceAnalyticsIngestor,
        SerpApiShoppingIngestor serpApiIngestor,
        ILogger<ProductLookupOrchestrator> logger)
    {
        _context = context;
        _rrpaIngestor = rrpaIngestor;
        _ebayIngestor = ebayIngestor;
        _priceAnalyticsIngestor = priceAnalyticsIngestor;
        _serpApiIngestor = serpApiIngestor;
        _logger = logger;
    }

    /// <summary>
    /// Looks up product data by Manufacturer + SKU using waterfall approach
    /// </summary>
    public async Task<ProductLookupResult> LookupBySkuAsync(
        string manufacturer,
        string sku,
        Guid organizationId,
        CancellationToken cancellationToken = default)
    {
        var result = new ProductLookupResult
        {
            Manufacturer = manufacturer,
            Sku = sku,
            SearchStarted = DateTime.UtcNow
        };

        _logger.LogInformation("Starting product lookup: {Manufacturer} {Sku}", manufacturer, sku);

        // 1. Check community database first (if 100% match + verified = ZERO COST)
        var communityResult = await TryCommunityDatabaseAsync(manufacturer, sku, cancellationToken);
        // A verified community hit returns before any ingestor is called and is not cached again,
        // since it already comes from the catalog.
        if (communityResult != null)
        {
            result.AddSource("CommunityDatabase", 100, communityResult);
            result.BestResult = communityResult;
            result.Success = true;
            
            _logger.LogInformation("Found in community database");
            return result; // EARLY EXIT - ZERO API COST!
        }

        // 2. RRPA Prototypes (FREE prototype reference)
        var searchQuery = $"{manufacturer} {sku}";
        // Manufacturer "M" and SKU "42" give the query "M 42", and the same text is passed
        // unchanged to all four ingestors.
        var rrpaResult = await TryRrpaPrototypeAsync(searchQuery, cancellationToken);
        // Unlike the three later sources, a good RRPA record ends the search without being written
        // to the community catalog.
        if (rrpaResult != null && IsGoodResult(rrpaResult))
        {
            result.AddSource("RRPAPrototypes", rrpaResult.ConfidenceScore, rrpaResult);
            result.BestResult = rrpaResult;
            result.Success = true;
            
            _logger.LogInformation("Found prototype reference on RRPA (FREE)");
            
            return result; // EARLY EXIT if prototype found
        }
        
        // A record below the thresholds is kept only as a fallback candidate for the final pick by
        // confidence.
        if (rrpaResult != null)
        {
            result.AddSource("RRPAPrototypes", rrpaResult.ConfidenceScore, rrpaResult);
        }

        // 3. eBay Sold Listings (FREE - real sale prices)
        var ebayResult = await TryEbaySoldListingsAsync(searchQuery, cancellationToken);
        if (ebayResult != null && IsGoodResult(ebayResult))
        {
            result.AddSource("EbaySoldListings", ebayResult.ConfidenceScore, ebayResult);
            result.BestResult = ebayResult;
            
            // Caching is awaited before returning, so its database round trip adds to the lookup
            // time. A caching failure is logged inside CacheToCommunityAsync and does not change
            // the successful result.
            await CacheToCommunityAsync(manufacturer, sku, ebayResult, organizationId, "eBaySoldListings", cancellationToken);
            
            result.Success = true;
            _logger.LogInformation("Found via eBay Sold Listings (FREE)");
            
            return result; // EARLY EXIT
        }
        
        if (ebayResult != null)
        {
            result.AddSource("EbaySoldListings", ebayResult.ConfidenceScore, ebayResult);
        }

        // 4. Price Analytics (Commercial - MSRP)
        var priceAnalyticsResult = await TryPriceAnalyticsAsync(searchQuery, cancellationToken);
        if (priceAnalyticsResult != null && IsGoodResult(priceAnalyticsResult))
        {
            result.AddSource("PriceAnalytics", priceAnalyticsResult.ConfidenceScore, priceAnalyticsResult);
            result.BestResult = priceAnalyticsResult;
            
            await CacheToCommunityAsync(manufacturer, sku, priceAnalyticsResult, organizationId, "PriceAnalytics", cancellationToken);
            
            result.Success = true;
            _logger.LogInformation("Found via Price Analytics (FREE)");
            
            return result; // EARLY EXIT
        }
        
        if (priceAnalyticsResult != null)
        {
            result.AddSource("PriceAnalytics", priceAnalyticsResult.ConfidenceScore, priceAnalyticsResult);
        }

        // 5. SerpAPI Google Shopping (Broad coverage - Universe 1)
        var serpApiResult = await TrySerpApiGoogleShoppingAsync(searchQuery, cancellationToken);
        if (serpApiResult != null && IsGoodResult(serpApiResult))
        {
            result.AddSource("SerpApiGoogleShopping", serpApiResult.ConfidenceScore, serpApiResult);
            result.BestResult = serpApiResult;
            
            await CacheToCommunityAsync(manufacturer, sku, serpApiResult, organizationId, "SerpApiGoogleShopping", cancellationToken);
            
            result.Success = true;
            _logger.LogInformation("Found via SerpAPI Google Shopping");
            
            return result; // EARLY EXIT
        }
        
        if (serpApiResult != null)
        {
            result.AddSource("SerpApiGoogleShopping", serpApiResult.ConfidenceScore, serpApiResult);
        }

        // 6. If no good results, use best available result from all sources
        result.BestResult = result.SourceResults
            .OrderByDescending(r => r.ConfidenceScore)
            .FirstOrDefault()?.Data;
        
        // The fallback just above orders every collected record by confidence alone, ignoring
        // completeness. The sort is stable, so ties keep the earlier source. For example, RRPA at
        // 65 and eBay at 68 give the eBay record, which counts as success even though it failed
        // the thresholds.
        result.Success = result.BestResult != null;
        // Set to true only when no source returned any record at all, not merely when every record
        // was below the thresholds.
        result.RequiresUserContribution = !result.Success; // Only prompt if NO data found at all

        // This warning is logged on every path that reaches here, including when the fallback did
        // pick a record.
        _logger.LogWarning("Product lookup found no good results: {Manufacturer} {Sku}", manufacturer, sku);
        
        return result;
    }

    /// <summary>
    /// Try to find product in community database
    /// </summary>
    private async Task<ProductDataRecord?> TryCommunityDatabaseAsync(
        string manufacturer,
        string sku,
        CancellationToken cancellationToken)
    {
        try
        {
            // If several verified entries share the same manufacturer and SKU, the one with the
            // highest completeness wins. Unverified entries, including those written by
            // CacheToCommunityAsync, are never returned here.
            var catalogEntry = await _context.CommunityProductCatalog
                .Where(c => c.Manufacturer == manufacturer && c.Sku == sku)
                .Where(c => c.IsVerified) // Only trusted entries
                .OrderByDescending(c => c.CompletenessScore)
                .FirstOrDefaultAsync(cancellationToken);

            if (catalogEntry == null)
                return null;

            // Confidence is fixed at 100, matching the score the caller passes to AddSource. A
            // null product line or type becomes an empty string in the attributes.
            return new ProductDataRecord
            {
                SourceSystem = "CommunityDatabase",
                ExternalId = catalogEntry.Id.ToString(),
                SourceUrl = catalogEntry.ManufacturerUrl,
                ProductName = catalogEntry.ProductName,
                ManufacturerName = catalogEntry.Manufacturer,
                CurrentPrice = catalogEntry.CurrentMarketValue,
                Currency = catalogEntry.Currency,
                PriceAsOf = catalogEntry.MarketValueAsOf,
                ImageUrl = catalogEntry.ImageUrl,
                ConfidenceScore = 100, // Verified community data
                CompletenessScore = catalogEntry.CompletenessScore,
                ExtendedAttributes = new Dictionary<string, object>
                {
                    { "sku", sku },
                    { "scale", catalogEntry.Scale },
                    { "product_line", catalogEntry.ProductLine ?? "" },
                    { "type", catalogEntry.Type ?? "" },
                    { "verified", true },
                    { "contribution_count", catalogEntry.ContributionCount }
                },
                FetchedAt = DateTime.UtcNow
            };
        }
        catch (Exception ex)
        {
            // A database error is treated as a miss, so the lookup goes on to the external sources
            // instead of failing.
            _logger.LogError(ex, "Error querying community database");
            return null;
        }
    }

    /// <summary>
    /// Try RRPA Prototypes ingestor
    /// </summary>
    private async Task<ProductDataRecord?> TryRrpaPrototypeAsync(string query, CancellationToken cancellationToken)
    {
        try
        {
            // Up to ten items are requested, but only the first normalized record is used, so
            // which one wins depends on the order the ingestor returns them in.
            var context = new IngestionContext { Query = query, PageSize = 10 };
            var rawBatch = await _rrpaIngestor.FetchDataAsync(context, cancellationToken);
            var records = await _rrpaIngestor.NormalizeAsync(rawBatch, cancellationToken);
            // An empty batch yields null, which the caller treats the same as a failed source.
            return records.FirstOrDefault();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "RRPA Prototype lookup failed (graceful degradation)");
            return null;
        }
    }

    /// <summary>
    /// Try eBay Sold Listings ingestor
    /// </summary>
    private async Task<ProductDataRecord?> TryEbaySoldListingsAsync(string query, CancellationToken cancellationToken)
    {
        try
        {
            // Same fetch-then-normalize pattern as the RRPA call, with the same ten-item page and
            // first-record pick.
            var context = new IngestionContext { Query = query, PageSize = 10 };
            var rawBatch = await _ebayIngestor.FetchDataAsync(context, cancellationToken);
            var records = await _ebayIngestor.NormalizeAsync(rawBatch, cancellationToken);
            return records.FirstOrDefault();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "eBay Sold Listings failed");
            return null;
        }
    }

    /// <summary>
    /// Try Price Analytics ingestor
    /// </summary>
    private async Task<ProductDataRecord?> TryPriceAnalyticsAsync(string query, CancellationToken cancellationToken)
    {
        try
        {
            // Same fetch-then-normalize pattern, and a thrown exception likewise becomes null.
            var context = new IngestionContext { Query = query, PageSize = 10 };
            var rawBatch = await _priceAnalyticsIngestor.FetchDataAsync(context, cancellationToken);
            var records = await _priceAnalyticsIngestor.NormalizeAsync(rawBatch, cancellationToken);
            return records.FirstOrDefault();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Price Analytics failed");
            return null;
        }
    }

    /// <summary>
    /// Try SerpAPI Google Shopping ingestor (Universe 1)
    /// </summary>
    private async Task<ProductDataRecord?> TrySerpApiGoogleShoppingAsync(string query, CancellationToken cancellationToken)
    {
        try
        {
            // Same pattern as the other ingestor calls, and this is the last source tried before
            // the fallback.
            var context = new IngestionContext { Query = query, PageSize = 10 };
            var rawBatch = await _serpApiIngestor.FetchDataAsync(context, cancellationToken);
            var records = await _serpApiIngestor.NormalizeAsync(rawBatch, cancellationToken);
            return records.FirstOrDefault();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "SerpAPI Google Shopping failed");
            return null;
        }
    }

    /// <summary>
    /// Check if result meets quality thresholds
    /// </summary>
    private bool IsGoodResult(ProductDataRecord record)
    {
        // Inclusive comparisons, so a record with confidence 70 and completeness 60 passes.
        return record.ConfidenceScore >= MIN_CONFIDENCE_SCORE 
            && record.CompletenessScore >= MIN_COMPLETENESS_SCORE;
    }

    /// <summary>
    /// Cache high-quality result to community database
    /// </summary>
    private async Task CacheToCommunityAsync(
        string manufacturer,
        string sku,
        ProductDataRecord data,
        Guid organizationId,
        string source,
        CancellationToken cancellationToken)
    {
        // Every exception in this block is logged and swallowed, so the caller's result never
        // depends on the write succeeding.
        try
        {
            // Check if already exists
            var existing = await _context.CommunityProductCatalog
                .Where(c => c.Manufacturer == manufacturer && c.Sku == sku)
                .FirstOrDefaultAsync(cancellationToken);

            // The existence check has no IsVerified filter, so a repeat lookup updates an
            // unverified cached entry instead of adding a duplicate.
            if (existing != null)
            {
                // Update contribution count and market value
                existing.IncrementContributionCount();
                
                // A record without a price still increments the contribution count but leaves the
                // stored market value unchanged. Name, URL, completeness and source are not
                // overwritten on an existing entry.
                if (data.CurrentPrice.HasValue)
                {
                    existing.UpdateMarketValue(data.CurrentPrice.Value, DateTime.UtcNow);
                }
                
                await _context.SaveChangesAsync(cancellationToken);
                return;
            }

            // Create new community catalog entry
            var catalogEntry = CommunityProductCatalog.Create(
                organizationId: organizationId,
                manufacturer: manufacturer,
                sku: sku,
                productName: data.ProductName ?? "Unknown",
                scale: data.ExtendedAttributes?.TryGetValue("scale", out var scale) == true ? scale.ToString() ?? "" : ""
            );

            // The scale comes from the "scale" extended attribute as text, or an empty string when
            // it is missing. The name defaults to "Unknown", while the price may stay null.
            catalogEntry.CurrentMarketValue = data.CurrentPrice;
            catalogEntry.MarketValueAsOf = DateTime.UtcNow;
            catalogEntry.ManufacturerUrl = data.SourceUrl;
            catalogEntry.CompletenessScore = data.CompletenessScore;
            catalogEntry.DataSource = source;
            // Because the entry is unverified, TryCommunityDatabaseAsync will not return it until
            // something sets IsVerified.
            catalogEntry.IsVerified = false; // Needs user verification

            _context.CommunityProductCatalog.Add(catalogEntry);
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Cached product data to community database: {Manufacturer} {Sku}", manufacturer, sku);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error caching to community database");
        }
    }
}

/// <summary>
/// Result of product lookup operation
/// </summary>
public class ProductLookupResult
{
    public string Manufacturer { get; set; } = string.Empty;
    
    public string Sku { get; set; } = string.Empty;
    
    public bool Success { get; set; }
    
    public ProductDataRecord? BestResult { get; set; }
    
    /// <summary>
    /// Holds one entry per source that returned a record, in the order the sources were tried.
    /// Sources that returned null leave no entry.
    /// </summary>
    public List<SourceResult> SourceResults { get; set; } = new();
    
    public bool RequiresUserContribution { get; set; }
    
    public DateTime SearchStarted { get; set; }
    
    public DateTime SearchCompleted { get; set; }

    /// <summary>
    /// Appends an entry each time it is called. The score is passed separately, but every caller
    /// passes the record's own confidence, and the community record's score is already 100.
    /// </summary>
    public void AddSource(string sourceName, int confidenceScore, ProductDataRecord data)
    {
        SourceResults.Add(new SourceResult
        {
            SourceName = sourceName,
            ConfidenceScore = confidenceScore,
            Data = data,
            AttemptedAt = DateTime.UtcNow
        });
    }
}

/// <summary>
/// Pairs one source's record with the score used for ranking and the time the entry was added.
/// </summary>
public class SourceResult
{
    public string SourceName { get; set; } = string.Empty;
    
    public int ConfidenceScore { get; set; }
    
    public ProductDataRecord? Data { get; set; }
    
    public DateTime AttemptedAt { get; set; }
}
