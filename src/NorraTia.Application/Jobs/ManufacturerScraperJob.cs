/*
 * Runs every registered IManufacturerScraper in turn and writes the products it returns into the
 * model catalog. ExecuteAsync resolves the scrapers from one service scope, then opens a fresh
 * scope and database context for each scraper. For each scraper it checks health, looks up or
 * creates the manufacturer row through GetOrCreateManufacturerAsync, and hands each scraped item
 * to UpsertProductAsync, which matches on manufacturer id plus SKU to update an existing product
 * or add a new one. Changes are saved every 100 products and again when the scraper finishes. A
 * failing scraper is logged and counted without stopping the run, and the totals feed
 * OpenTelemetry instruments; the job also throws when no scraper completed and at least one
 * failed.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.Metrics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DataPipeline.Scrapers;
using NorraTia.Domain.Entities.Model;

namespace NorraTia.Application.Jobs;

/// <summary>
/// Scheduled job that scrapes product data from all registered manufacturer scrapers.
/// Scrapes websites like Athearn, Walthers, and updates the product catalog.
/// </summary>
public class ManufacturerScraperJob : IScheduledJob
{
    /// <summary>
    /// Root provider kept so ExecuteAsync can create its own scopes at run time; the job holds no
    /// database context between runs.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<ManufacturerScraperJob> _logger;

    // OpenTelemetry metrics
    private readonly Counter<int> _productsScraped;
    private readonly Counter<int> _newProducts;
    private readonly Counter<int> _manufacturersProcessed;
    /// <summary>
    /// Gets the run's errorCount, which covers unhealthy skips and failed scrapers. A fatal error
    /// adds one more, so a run where all 3 scrapers fail adds 3 and then 1 from the outer catch.
    /// </summary>
    private readonly Counter<int> _errors;
    private readonly Histogram<double> _executionDuration;

    public string JobName => "manufacturer-scraper";
    public string CronExpression => "30 1 * * *"; // Daily at 1:30 AM (before MarketDataIngestionJob)
    public TimeSpan? Interval => null;
    public TimeSpan ExpectedDuration => TimeSpan.FromMinutes(30);
    public bool IsEnabled => true;
    public string Description => "Scrapes manufacturer websites (Athearn, Walthers) for product catalog updates";

    public ManufacturerScraperJob(
        IServiceProvider serviceProvider,
        IMeterFactory meterFactory,
        ILogger<ManufacturerScraperJob> logger)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;

        // MarketDataIngestionJob creates a meter with the same name; the instruments are kept
        // apart by their manufacturer.scraper prefix.
        var meter = meterFactory.Create("NorraTia.Jobs");
        _productsScraped = meter.CreateCounter<int>("manufacturer.scraper.products", "products", "Total products scraped");
        _newProducts = meter.CreateCounter<int>("manufacturer.scraper.new_products", "products", "New products added");
        _manufacturersProcessed = meter.CreateCounter<int>("manufacturer.scraper.manufacturers", "manufacturers", "Manufacturers processed");
        _errors = meter.CreateCounter<int>("manufacturer.scraper.errors", "errors", "Scraping errors");
        _executionDuration = meter.CreateHistogram<double>("manufacturer.scraper.duration", "ms", "Scraping duration");
    }

    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        // Starts a child of whatever activity is current, from that activity's source; with no
        // current activity this is null and every later status call is skipped by the
        // null-conditional.
        using var activity = Activity.Current?.Source.StartActivity("ManufacturerScraper", ActivityKind.Internal);
        // Timed across the whole run, so the cancel and fatal paths below record the duration too.
        var sw = Stopwatch.StartNew();

        try
        {
            _logger.LogInformation("Manufacturer scraper job started");

            var totalProducts = 0;
            var totalNew = 0;
            var manufacturersProcessed = 0;
            var errorCount = 0;

            // One scope resolves the scrapers for this run; each scraper gets its own database
            // context, so anything tracked but unsaved when a scraper fails is not carried into
            // the next scraper's SaveChangesAsync.
            using var scope = _serviceProvider.CreateScope();
            // Materialized once so Count, the name list in the log and the loop all use the same
            // instances without resolving them again.
            var scrapers = scope.ServiceProvider.GetServices<IManufacturerScraper>().ToList();

            // Returns without recording any metric, setting activity status or throwing.
            if (scrapers.Count == 0)
            {
                _logger.LogWarning("No manufacturer scrapers registered");
                return;
            }

            _logger.LogInformation("Found {Count} registered scrapers: {Scrapers}",
                scrapers.Count, string.Join(", ", scrapers.Select(s => s.ManufacturerName)));

            foreach (var scraper in scrapers)
            {
                try
                {
                    // Checked before each scraper, so cancellation stops the run between scrapers;
                    // the filtered catch below rethrows it instead of counting it as a scraper
                    // error.
                    cancellationToken.ThrowIfCancellationRequested();

                    // Disposed at the end of every iteration, including after continue or an
                    // exception, so a failed scraper's tracked changes go with its context.
                    using var dbScope = _serviceProvider.CreateScope();
                    var dbContext = dbScope.ServiceProvider.GetRequiredService<IApplicationDbContext>();

                    _logger.LogInformation("Running scraper: {Manufacturer}", scraper.ManufacturerName);

                    // Check scraper health first
                    var health = await scraper.CheckHealthAsync(cancellationToken);
                    // An unhealthy scraper counts as an error but not as processed, so it helps
                    // trigger the all-failed exception at the end.
                    if (!health.IsHealthy)
                    {
                        _logger.LogWarning("Scraper {Manufacturer} is unhealthy: {Message}. Skipping.",
                            scraper.ManufacturerName, health.ErrorMessage);
                        errorCount++;
                        continue;
                    }

                    // Get or create manufacturer record
                    var manufacturer = await GetOrCreateManufacturerAsync(
                        dbContext, scraper.ManufacturerName, scraper.ManufacturerWebsite, cancellationToken);

                    // Per-scraper counts, merged into the run totals only after the final save
                    // succeeds.
                    var scraperProductCount = 0;
                    var scraperNewCount = 0;

                    // Scrape products (no filters)
                    var products = await scraper.ScrapeProductsAsync(null, null, cancellationToken);

                    // Each item costs one database lookup in UpsertProductAsync before it is
                    // tracked.
                    foreach (var scraped in products)
                    {
                        scraperProductCount++;

                        var wasNew = await UpsertProductAsync(dbContext, manufacturer.Id, scraped, cancellationToken);
                        if (wasNew) scraperNewCount++;

                        // Periodic save every 100 products
                        if (scraperProductCount % 100 == 0)
                        {
                            // Batches writes. For 250 products, saves happen at 100 and 200, and
                            // the last 50 are written by the final save below. Batches already
                            // saved stay committed if the scraper later fails.
                            await dbContext.SaveChangesAsync(cancellationToken);
                            _logger.LogDebug("Processed {Count} products from {Manufacturer}",
                                scraperProductCount, scraper.ManufacturerName);
                        }
                    }

                    // Final save for this scraper
                    await dbContext.SaveChangesAsync(cancellationToken);

                    // Reached only after the final save, so a scraper that fails midway adds
                    // nothing to the totals even if some of its batches were written.
                    totalProducts += scraperProductCount;
                    totalNew += scraperNewCount;
                    manufacturersProcessed++;

                    _logger.LogInformation("Completed {Manufacturer}: {Total} products ({New} new)",
                        scraper.ManufacturerName, scraperProductCount, scraperNewCount);
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    // The filter matches only cancellation of this job's token. Any other
                    // OperationCanceledException, such as one from a timed-out call, falls to the
                    // general catch and counts as a scraper error.
                    throw; // Re-throw cancellation
                }
                catch (Exception ex)
                {
                    // Logged and counted, and the loop moves on to the next scraper.
                    _logger.LogError(ex, "Error running scraper {Manufacturer}", scraper.ManufacturerName);
                    errorCount++;
                }
            }

            // Record metrics
            _productsScraped.Add(totalProducts);
            _newProducts.Add(totalNew);
            _manufacturersProcessed.Add(manufacturersProcessed);
            _errors.Add(errorCount);
            _executionDuration.Record(sw.Elapsed.TotalMilliseconds);

            // Marked Error when any scraper failed, even if others completed.
            if (errorCount > 0)
                activity?.SetStatus(ActivityStatusCode.Error, $"{errorCount} scraper(s) failed");
            else
                activity?.SetStatus(ActivityStatusCode.Ok);

            _logger.LogInformation(
                "Manufacturer scraper job completed: {Manufacturers} manufacturers, {Products} products ({New} new), {Errors} errors, Duration={Duration:F1}s",
                manufacturersProcessed, totalProducts, totalNew, errorCount, sw.Elapsed.TotalSeconds);

            // Throw if all scrapers failed
            if (manufacturersProcessed == 0 && errorCount > 0)
            {
                // For example, 2 unhealthy and 1 failing scraper give errorCount 3 with nothing
                // processed, so the run throws "All 3 manufacturer scrapers failed". The catch
                // below then records it again as a fatal error.
                throw new InvalidOperationException($"All {errorCount} manufacturer scrapers failed");
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only the duration is recorded on cancellation; the run's counters are not.
            _executionDuration.Record(sw.Elapsed.TotalMilliseconds);
            _logger.LogWarning("Manufacturer scraper job cancelled");
            throw;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Reached by unexpected failures and by the all-failed exception above.
            _errors.Add(1);
            _executionDuration.Record(sw.Elapsed.TotalMilliseconds);
            activity?.SetStatus(ActivityStatusCode.Error, ex.Message);
            _logger.LogError(ex, "Fatal error in manufacturer scraper job");
            throw;
        }
    }

    /// <summary>
    /// Get or create a manufacturer record in the database.
    /// </summary>
    private async Task<ModelManufacturer> GetOrCreateManufacturerAsync(
        IApplicationDbContext dbContext,
        string name,
        string? websiteUrl,
        CancellationToken cancellationToken)
    {
        // Ignores global query filters, so a row they would hide is found and reused instead of a
        // second manufacturer being created with the same name.
        var manufacturer = await dbContext.ModelManufacturers
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(m => m.Name == name, cancellationToken);

        if (manufacturer != null)
            return manufacturer;

        // Create new manufacturer
        manufacturer = ModelManufacturer.Create(name);
        // Only the website is set; the first two details stay null.
        manufacturer.SetDetails(null, null, websiteUrl);
        dbContext.ModelManufacturers.Add(manufacturer);
        // Saved at once, so the manufacturer row is committed before any product that refers to
        // it.
        await dbContext.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Created manufacturer: {Name}", name);
        return manufacturer;
    }

    /// <summary>
    /// Upsert a scraped product into the database.
    /// Returns true if a new product was created.
    /// </summary>
    private async Task<bool> UpsertProductAsync(
        IApplicationDbContext dbContext,
        Guid manufacturerId,
        ManufacturerProduct scraped,
        CancellationToken cancellationToken)
    {
        // Check for existing product by SKU + manufacturer
        var existing = await dbContext.ModelProducts
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(p => p.ManufacturerId == manufacturerId && p.Sku == scraped.Sku, cancellationToken);

        // The found entity is already tracked by the context, so changing it is enough; the
        // caller's save writes the changes.
        if (existing != null)
        {
            // Update existing product
            existing.SetRoadInfo(scraped.RoadName, scraped.RoadNumber, scraped.Era);
            existing.SetPricing(scraped.Msrp, scraped.ReleaseDate, scraped.IsCurrentlyAvailable);
            existing.SetImages(scraped.ImageUrl, scraped.ProductUrl);
            // The features text is rebuilt from the scraped data each run, replacing whatever was
            // stored.
            existing.SetFeatures(BuildFeaturesString(scraped));
            return false;
        }

        // Create new product
        var product = ModelProduct.Create(
            manufacturerId,
            scraped.Name,
            scraped.Sku,
            scraped.ProductType,
            scraped.Scale);

        // A new product gets the same setters as an update, so both paths store the same fields.
        product.SetRoadInfo(scraped.RoadName, scraped.RoadNumber, scraped.Era);
        product.SetPricing(scraped.Msrp, scraped.ReleaseDate, scraped.IsCurrentlyAvailable);
        product.SetImages(scraped.ImageUrl, scraped.ProductUrl);
        product.SetFeatures(BuildFeaturesString(scraped));

        // Only tracked here; the caller's periodic or final save writes it.
        dbContext.ModelProducts.Add(product);
        return true;
    }

    /// <summary>
    /// Comma-joins the flags, the era and the free-text features. For example, DCC true, sound
    /// null, era "Transition" and features "LED" give "DCC, Era: Transition, LED". A null flag
    /// counts as absent, and with nothing to list the result is null.
    /// </summary>
    private static string? BuildFeaturesString(ManufacturerProduct product)
    {
        var features = new System.Collections.Generic.List<string>();
        if (product.DccEquipped == true) features.Add("DCC");
        if (product.SoundEquipped == true) features.Add("Sound");
        if (!string.IsNullOrEmpty(product.Era))
            features.Add($"Era: {product.Era}");
        if (!string.IsNullOrEmpty(product.Features))
            features.Add(product.Features);

        return features.Count > 0 ? string.Join(", ", features) : null;
    }
}
