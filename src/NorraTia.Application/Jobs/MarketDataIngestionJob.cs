/*
 * Gathers eBay sold-listing prices for a fixed set of search terms and stores them as
 * MarketPriceHistory rows. ExecuteAsync walks SearchCategories, calls IngestSearchTermAsync for
 * each term and pauses two seconds after each successful one. That method fetches one page of 50
 * results through EbaySoldListingsIngestor, normalizes it, turns priced records into entities with
 * CreateMarketPriceHistory, drops any whose source item id is already stored, and saves the rest.
 * ParseScale and ParseType fill the scale and item type from the category key. A failing term is
 * counted and logged without stopping the run, and the totals go to OpenTelemetry instruments.
 */
using System.Diagnostics;
using System.Diagnostics.Metrics;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DataPipeline.Ingestors;
using NorraTia.Application.DataPipeline.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Models;

namespace NorraTia.Application.Jobs;

/// <summary>
/// Job that runs market data ingestion from eBay sold listings for AI valuation training data.
/// Uses the standardized ingestion pipeline with the EbaySoldListingsIngestor.
/// </summary>
public class MarketDataIngestionJob : IScheduledJob
{
    /// <summary>
    /// One injected context serves every search term in the run; each term's additions are saved
    /// through it.
    /// </summary>
    private readonly IApplicationDbContext _context;
    private readonly EbaySoldListingsIngestor _ebaySoldListingsIngestor;
    private readonly ILogger<MarketDataIngestionJob> _logger;

    // OpenTelemetry metrics
    private readonly Counter<int> _recordsIngested;
    private readonly Counter<int> _searchesPerformed;
    private readonly Counter<int> _errors;
    private readonly Histogram<double> _executionDuration;

    public string JobName => "market-data-ingestion";
    public string CronExpression => "0 4 * * *"; // Daily at 4 AM
    public TimeSpan? Interval => null;
    public TimeSpan ExpectedDuration => TimeSpan.FromMinutes(30);
    public bool IsEnabled => true;
    public string Description => "Daily market data ingestion from eBay sold listings for AI valuations";

    public MarketDataIngestionJob(
        IApplicationDbContext context,
        EbaySoldListingsIngestor ebaySoldListingsIngestor,
        IMeterFactory meterFactory,
        ILogger<MarketDataIngestionJob> logger)
    {
        _context = context;
        _ebaySoldListingsIngestor = ebaySoldListingsIngestor;
        _logger = logger;

        // Shares its meter name with ManufacturerScraperJob; the instruments are kept apart by the
        // marketdata prefix.
        var meter = meterFactory.Create("NorraTia.Jobs");
        _recordsIngested = meter.CreateCounter<int>("marketdata.records.ingested", "records", "Market price records ingested");
        _searchesPerformed = meter.CreateCounter<int>("marketdata.searches.performed", "searches", "Market data searches performed");
        _errors = meter.CreateCounter<int>("marketdata.errors", "errors", "Market data ingestion errors");
        _executionDuration = meter.CreateHistogram<double>("marketdata.duration", "ms", "Market data ingestion duration");
    }

    // Search terms for performing ingestion
    private static readonly Dictionary<string, string[]> SearchCategories = new()
    {
        ["HO_Locomotives"] = new[]
        {
            "Athearn Genesis HO locomotive",
            "Athearn HO diesel locomotive",
            "Bachmann HO steam locomotive",
            "Broadway Limited HO locomotive",
            "Kato HO locomotive",
            "Walthers HO locomotive",
            "Atlas HO locomotive",
            "ScaleTrains HO locomotive",
            "Rapido HO locomotive"
        },
        ["HO_FreightCars"] = new[]
        {
            "Athearn HO boxcar",
            "Athearn HO hopper",
            "Athearn HO tank car",
            "Walthers HO freight car",
            "Atlas HO freight car",
            "Exactrail HO freight car",
            "Tangent HO freight car"
        },
        ["HO_PassengerCars"] = new[]
        {
            "Walthers HO passenger car",
            "Athearn HO passenger car",
            "Broadway Limited HO passenger",
            "Rapido HO passenger car"
        },
        ["HO_Cabooses"] = new[]
        {
            "Athearn HO caboose",
            "Athearn Genesis HO caboose",
            "Walthers HO caboose",
            "Atlas HO caboose"
        },
        ["N_Scale"] = new[]
        {
            "Kato N scale locomotive",
            "Atlas N scale locomotive",
            "Micro-Trains N scale",
            "Broadway Limited N scale",
            "Athearn N scale"
        },
        ["O_Scale"] = new[]
        {
            "Lionel O gauge locomotive",
            "MTH O scale locomotive",
            "Atlas O scale",
            "Williams O gauge"
        },
        ["Brass_Models"] = new[]
        {
            "brass HO locomotive",
            "Overland Models brass",
            "Key Imports brass",
            "Sunset Models brass"
        }
    };

    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        // Null when no activity is current, in which case the status calls below do nothing.
        using var activity = Activity.Current?.Source.StartActivity("MarketDataIngestion", ActivityKind.Internal);
        var sw = Stopwatch.StartNew();

        try
        {
            _logger.LogInformation("Market data ingestion job started");

            var totalRecords = 0;
            var totalSearches = 0;
            var totalErrors = 0;

            foreach (var category in SearchCategories)
            {
                _logger.LogInformation("Processing category: {Category} ({Count} searches)",
                    category.Key, category.Value.Length);

                foreach (var searchTerm in category.Value)
                {
                    // The break leaves only the inner loop. Each later category still logs its
                    // header and then breaks at its first term, so a cancelled run ends normally,
                    // records metrics and sets status Ok.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        _logger.LogWarning("Market data ingestion cancelled");
                        break;
                    }

                    try
                    {
                        // Returns the number of new rows saved, not the number of listings
                        // fetched.
                        var records = await IngestSearchTermAsync(searchTerm, category.Key, cancellationToken);
                        totalRecords += records;
                        totalSearches++;

                        // The two-second delay follows only a successful term; a failed term goes
                        // straight to the next one. Cancellation during the delay escapes to the
                        // outer catch.
                        _logger.LogDebug("Ingested {Count} records for '{SearchTerm}'", records, searchTerm);

                        // Small delay to respect eBay rate limits
                        await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
                    {
                        // The filter lets cancellation of this job's token pass to the outer
                        // catch. Every other exception, including an OperationCanceledException
                        // from elsewhere, is counted as a failed term.
                        totalErrors++;
                        _logger.LogWarning(ex, "Error ingesting data for '{SearchTerm}'", searchTerm);
                    }
                }
            }

            _recordsIngested.Add(totalRecords);
            _searchesPerformed.Add(totalSearches);
            _errors.Add(totalErrors);
            _executionDuration.Record(sw.Elapsed.TotalMilliseconds);
            // Set to Ok even when some terms failed; failures show only in the errors counter and
            // the log.
            activity?.SetStatus(ActivityStatusCode.Ok);

            _logger.LogInformation(
                "Market data ingestion completed: Searches={Searches}, Records={Records}, Errors={Errors}, Duration={Duration:F1}s",
                totalSearches, totalRecords, totalErrors, sw.Elapsed.TotalSeconds);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            _executionDuration.Record(sw.Elapsed.TotalMilliseconds);
            _logger.LogWarning("Market data ingestion job cancelled");
            throw;
        }
        catch (Exception ex)
        {
            // Handles failures outside the per-term try, and counts each as one error.
            _errors.Add(1);
            _executionDuration.Record(sw.Elapsed.TotalMilliseconds);
            activity?.SetStatus(ActivityStatusCode.Error, ex.Message);
            _logger.LogError(ex, "Fatal error in market data ingestion job");
            throw;
        }
    }

    /// <summary>
    /// Reads only the first page of 50 results per term. For example, 50 listings with 48 priced
    /// and 10 already stored give a return value of 38.
    /// </summary>
    private async Task<int> IngestSearchTermAsync(string searchTerm, string category, CancellationToken cancellationToken)
    {
        // Fetch data from eBay
        var context = new IngestionContext
        {
            Query = searchTerm,
            PageNumber = 1,
            PageSize = 50
        };

        var rawBatch = await _ebaySoldListingsIngestor.FetchDataAsync(context, cancellationToken);
        
        // An empty fetch skips normalization and touches no database.
        if (rawBatch.RecordCount == 0)
            return 0;

        // Listed once so Count and the conversion below share the same records.
        var records = await _ebaySoldListingsIngestor.NormalizeAsync(rawBatch, cancellationToken);
        var recordList = records.ToList();

        if (recordList.Count == 0)
            return 0;

        // Convert records to MarketPriceHistory entities for AI training
        var marketPrices = recordList
            .Where(r => r.CurrentPrice > 0)
            .Select(r => CreateMarketPriceHistory(r, category))
            .ToList();

        // Dedupe by checking for existing source item IDs
        var sourceIds = marketPrices.Select(p => p.SourceItemId).Where(s => s != null).ToList();
        // Limits the lookup to ids from this batch; EF Core turns Contains on a local list into an
        // IN query.
        var existingSourceIds = await _context.MarketPriceHistories
            .Where(m => sourceIds.Contains(m.SourceItemId))
            .Select(m => m.SourceItemId)
            .ToListAsync(cancellationToken);

        // Rows with no source item id are always kept, because they cannot be matched against
        // stored ones.
        var newRecords = marketPrices
            .Where(m => m.SourceItemId == null || !existingSourceIds.Contains(m.SourceItemId))
            .ToList();

        // SaveChangesAsync is skipped when nothing is new.
        if (newRecords.Count > 0)
        {
            _context.MarketPriceHistories.AddRange(newRecords);
            await _context.SaveChangesAsync(cancellationToken);
        }

        return newRecords.Count;
    }

    /// <summary>
    /// Only records with a positive price reach this method, so CurrentPrice has a value here. The
    /// type always comes from the category, because ParseType receives null.
    /// </summary>
    private static MarketPriceHistory CreateMarketPriceHistory(ProductDataRecord record, string category)
    {
        // Parse scale from category
        var scale = ParseScale(category, record.Scale);

        // Parse product type from category  
        var productType = ParseType(category, null);

        // Convert decimal price to cents
        var priceInCents = (int)(record.CurrentPrice!.Value * 100);

        // The int cast truncates the cents, so 19.999 becomes 1999. That amount is passed for both
        // price arguments.
        var marketPrice = MarketPriceHistory.Create(
            "eBay",
            record.ProductName ?? "Unknown",
            priceInCents,
            record.Currency ?? "USD",
            priceInCents, // same price for single item
            1.0m);

        // Set source-specific details
        marketPrice.SetSourceDetails(
            siteId: null,
            itemId: record.ExternalId ?? Guid.NewGuid().ToString(),
            url: record.SourceUrl);

        // Set item identification
        string? condition = null;
        // The == true test covers both a null attribute map and a missing key; in either case
        // condition stays null.
        if (record.ExtendedAttributes?.TryGetValue("condition", out var condObj) == true)
        {
            condition = condObj?.ToString();
        }

        marketPrice.SetItemIdentification(
            scale: scale,
            type: productType,
            manufacturer: record.ManufacturerName,
            modelNumber: record.CatalogNumber,
            sku: record.UpcBarcode,
            roadName: record.RoadName,
            roadNumber: record.RoadNumber);

        // Stores the raw condition text next to its normalized form.
        marketPrice.SetCondition(condition, MarketPriceHistory.NormalizeCondition(condition));

        // A record with no price date is stamped with the run's UTC time.
        marketPrice.SetDates(record.PriceAsOf ?? DateTime.UtcNow, null);
        marketPrice.SetLocation("US", null);

        return marketPrice;
    }

    /// <summary>
    /// A scale on the record wins. Otherwise the category key decides: "HO_Cabooses" gives "HO",
    /// "N_Scale" gives "N", and "Brass_Models" falls through the prefix checks to "HO".
    /// </summary>
    private static string ParseScale(string category, string? productScale)
    {
        if (!string.IsNullOrEmpty(productScale)) return productScale;

        if (category.StartsWith("HO_")) return "HO";
        if (category.StartsWith("N_")) return "N";
        if (category.StartsWith("O_")) return "O";
        if (category.Contains("Brass")) return "HO"; // Most brass is HO

        return "Unknown";
    }

    /// <summary>
    /// Matches substrings of the category key, so "HO_Cabooses" gives "Caboose". "N_Scale",
    /// "O_Scale" and "Brass_Models" match nothing and give "Unknown", even for locomotive searches.
    /// </summary>
    private static string ParseType(string category, string? productCategory)
    {
        if (!string.IsNullOrEmpty(productCategory))
            return productCategory;

        if (category.Contains("Locomotive")) return "Locomotive";
        if (category.Contains("FreightCar")) return "FreightCar";
        if (category.Contains("PassengerCar")) return "PassengerCar";
        if (category.Contains("Caboose")) return "Caboose";

        return "Unknown";
    }
}
