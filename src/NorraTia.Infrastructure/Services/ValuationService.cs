/*
 * Computes an estimated value for one rolling stock item and records how it was reached.
 * CalculateValueAsync first aggregates sold marketplace listings of the same scale and type from
 * the last year, scored by field similarity and adjusted for condition. Three or more comparables
 * decide the value alone. One or two are blended 60/40 with an AI estimate or a rule-based figure.
 * With none, the value comes from the AI estimate, a 50/50 AI and rule-based blend, or the
 * rule-based figure alone. The AI estimate comes from an Azure OpenAI chat call whose prompt can
 * carry eBay sold-listing statistics fetched over RapidAPI. Each valuation adds Valuation and
 * ValuationHistory records and eBay comparables, updates the item, and saves everything in one
 * SaveChangesAsync on the shared TenantDbContext; on error, only entries this call added or
 * modified are rolled back.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using OpenAI.Chat;
using ChatMessage = OpenAI.Chat.ChatMessage;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Service for calculating rolling stock valuations based on purchase price and market comparables
/// </summary>
public class ValuationService : IValuationService
{
    private readonly ILogger<ValuationService> _logger;
    private readonly TenantDbContext _context;
    /// <summary>
    /// Optional; when null, the AI step returns null at once, so valuations fall back to market
    /// data or the rule-based figure.
    /// </summary>
    private readonly Azure.AI.OpenAI.AzureOpenAIClient? _openAIClient;
    /// <summary>
    /// Supplies the HTTP client for the RapidAPI eBay request; a fresh client is taken from the
    /// factory on each lookup.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Source of the AI deployment name and of the RapidAPI key, host and base URL read during eBay
    /// lookups.
    /// </summary>
    private readonly IConfiguration _configuration;
    private readonly IProductLookupService? _productLookupService;
    /// <summary>
    /// Deployment passed both to GetChatClient and to the JSON chat options, so one value drives
    /// both.
    /// </summary>
    private readonly string _deploymentName;

    private static readonly Guid SystemOrganizationId = Guid.Parse("00000000-0000-0000-0000-000000000001");
    
    // Condition multipliers relative to Good condition
    private static readonly Dictionary<ItemCondition, decimal> ConditionMultipliers = new()
    {
        { ItemCondition.Mint, 1.3m },
        { ItemCondition.Excellent, 1.15m },
        { ItemCondition.Good, 1.0m },
        { ItemCondition.Fair, 0.75m },
        { ItemCondition.Poor, 0.5m },
        { ItemCondition.Broken, 0.3m }
    };

    /// <summary>
    /// The AI client and product lookup service are optional parameters, so the service can be
    /// built without them; logger, context, configuration and HTTP factory are required.
    /// </summary>
    public ValuationService(
        ILogger<ValuationService> logger, 
        TenantDbContext context,
        IConfiguration configuration,
        IHttpClientFactory httpClientFactory,
        Azure.AI.OpenAI.AzureOpenAIClient? openAIClient = null,
        IProductLookupService? productLookupService = null)
    {
        _logger = logger;
        _context = context;
        _configuration = configuration;
        _httpClientFactory = httpClientFactory;
        _openAIClient = openAIClient;
        _productLookupService = productLookupService;
        // Falls back to "gpt-4o" when the setting is absent; it is read once here, so a later
        // configuration change does not reach an existing instance.
        _deploymentName = configuration["AzureOpenAI:DeploymentName"] ?? "gpt-4o";
    }

    /// <summary>
    /// Calculate value using this hierarchy:
    /// 1. BEST: Search marketplace for comparable sales (actual market prices)
    /// 2. GOOD: Blend market data + AI analysis
    /// 3. FALLBACK: Algorithm (condition/age/type multipliers)
    /// </summary>
    public async Task<decimal?> CalculateValueAsync(Guid rollingStockId, CancellationToken cancellationToken = default)
    {
        // Changes the caller already had pending in the shared context are left alone on failure.
        var pendingBefore = _context.ChangeTracker.Entries()
            .Where(e => e.State is EntityState.Added or EntityState.Modified)
            .Select(e => e.Entity).ToHashSet(ReferenceEqualityComparer.Instance);
        // Everything from loading the item to saving runs inside this try. A failure in the entity
        // constructors, in StoreEbayComparablesAsync or in SaveChangesAsync therefore ends in the
        // rollback below and a null result, never an exception to the caller.
        try
        {
            // The item is loaded as a tracked entity, so the SetValuation call near the end is
            // persisted by the same SaveChangesAsync.
            var item = await _context.Set<RollingStock>()
                .FirstOrDefaultAsync(rs => rs.Id == rollingStockId, cancellationToken);

            // A missing id yields null without writing anything; callers can tell this apart from
            // a failed calculation only through the log level.
            if (item == null)
            {
                _logger.LogWarning("Rolling stock {Id} not found", rollingStockId);
                return null;
            }

            // ===== PRIORITY 1: Search marketplace for comparable sales =====
            var marketResult = await CalculateMarketBasedValueAsync(item, cancellationToken);
            
            // Every branch below assigns all three. valuationSource is the exact string that both
            // enum mappings after the branches switch on.
            decimal finalValue;
            string valuationSource;
            string? notes;
            
            // Three or more comparables use the market figure unchanged. For example, with four
            // comparables the stored value is the relevance-weighted average from
            // CalculateMarketBasedValueAsync.
            if (marketResult is { ComparableCount: >= 3 })
            {
                // Strong market data — use market-based valuation directly
                finalValue = marketResult.Value.EstimatedValue;
                valuationSource = "MarketComparison";
                // This notes text is stored on both the Valuation and the ValuationHistory record,
                // so its format is what users see in history.
                notes = $"Market-based: {marketResult.Value.ComparableCount} comparables, " +
                        $"range ${marketResult.Value.LowPrice:F2}-${marketResult.Value.HighPrice:F2}, " +
                        $"confidence {marketResult.Value.Confidence:P0}";
                
                _logger.LogInformation("📊 Market valuation for {ReportingMark}: ${Value:F2} ({Count} comps, {Confidence:P0} confidence)",
                    item.ReportingMark, finalValue, marketResult.Value.ComparableCount, marketResult.Value.Confidence);
            }
            else if (marketResult is { ComparableCount: >= 1 })
            {
                // Some market data — blend with AI + algorithmic
                var aiResult = await GetAIValuationAsync(item, cancellationToken);
                decimal secondaryValue;
                string secondarySource;

                // The AI estimate counts only when it is positive and its confidence is at least
                // 0.5. A null result (no client, a request or parse failure) fails both tests and
                // selects the rule-based figure.
                if (aiResult is { EstimatedValue: > 0, Confidence: >= 0.5m })
                {
                    secondaryValue = aiResult.EstimatedValue;
                    secondarySource = "AI";
                }
                else
                {
                    secondaryValue = CalculateAlgorithmicValue(item);
                    secondarySource = "algorithm";
                }

                // 60% market / 40% secondary blend (market data reflects real activity)
                finalValue = Math.Round(marketResult.Value.EstimatedValue * 0.6m + secondaryValue * 0.4m, 2);
                // Produces "BlendedMarketAI" or "BlendedMarketalgorithm", with the lower-case
                // suffix taken from secondarySource; the switches below match these strings
                // exactly. Example: market 100.00 and AI 150.00 give 100 * 0.6 + 150 * 0.4 =
                // 120.00.
                valuationSource = $"BlendedMarket{secondarySource}";
                notes = $"Blended: market=${marketResult.Value.EstimatedValue:F2} ({marketResult.Value.ComparableCount} comps), " +
                        $"{secondarySource}=${secondaryValue:F2}, weighted 60/40";

                _logger.LogInformation("📊 Blended valuation for {ReportingMark}: ${Value:F2} (market: ${Market:F2}, {Source}: ${Secondary:F2})",
                    item.ReportingMark, finalValue, marketResult.Value.EstimatedValue, secondarySource, secondaryValue);
            }
            else
            {
                // No market data — fall back to AI or algorithm (original flow)
                var aiResult = await GetAIValuationAsync(item, cancellationToken);

                // Same acceptance test as in the blended branch: a positive estimate with
                // confidence of at least 0.5.
                if (aiResult is { EstimatedValue: > 0, Confidence: >= 0.5m })
                {
                    finalValue = aiResult.EstimatedValue;
                    valuationSource = "AIValuation";
                    notes = $"AI-based: ${aiResult.EstimatedValue:F2} (range: ${aiResult.LowRange:F2}-${aiResult.HighRange:F2}, " +
                            $"confidence: {aiResult.Confidence:P0}). {aiResult.Reasoning}";
                    
                    _logger.LogInformation("🤖 AI valuation for {ReportingMark}: ${Value:F2} ({Confidence:P0} confidence)",
                        item.ReportingMark, finalValue, aiResult.Confidence);
                }
                else if (aiResult is { EstimatedValue: > 0 })
                {
                    // Reached when the AI returned a positive estimate with confidence below 0.5.
                    // Example: AI 80.00 and rule-based 120.00 give 40 + 60 = 100.00.
                    var algoValue = CalculateAlgorithmicValue(item);
                    finalValue = Math.Round(aiResult.EstimatedValue * 0.5m + algoValue * 0.5m, 2);
                    valuationSource = "BlendedAIAlgorithm";
                    notes = $"Blended: AI=${aiResult.EstimatedValue:F2} (low confidence: {aiResult.Confidence:P0}), " +
                            $"algorithm=${algoValue:F2}, weighted 50/50";

                    _logger.LogInformation("🤖📊 Blended AI+Algorithm valuation for {ReportingMark}: ${Value:F2}",
                        item.ReportingMark, finalValue);
                }
                else
                {
                    // Reached when there are no market comparables and no positive AI estimate,
                    // which includes the case where no AI client was injected.
                    finalValue = CalculateAlgorithmicValue(item);
                    valuationSource = "Algorithm";
                    // The notes recompute the base value and condition factor from the item rather
                    // than reusing finalValue's parts.
                    notes = BuildAlgorithmicNotes(item, finalValue);

                    _logger.LogInformation("🔢 Algorithmic valuation for {ReportingMark}: ${Value:F2} (no market/AI data)",
                        item.ReportingMark, finalValue);
                }
            }

            // Create valuation record in domain service (DDD pattern)
            var valuationSourceEnum = valuationSource switch
            {
                "MarketComparison" => ValuationSource.Market,
                "BlendedMarketAI" => ValuationSource.Market,
                "BlendedMarketalgorithm" => ValuationSource.Market,
                "AIValuation" => ValuationSource.AI,
                "BlendedAIAlgorithm" => ValuationSource.AI,
                _ => ValuationSource.Market
            };
            // The switch above must list every string built in the branches; any string it does
            // not list falls to the default arm. The record takes the item's organization, so it
            // belongs to the item's tenant even though comparables were searched with filters
            // lifted.
            var valuation = new Domain.Entities.Valuation(
                item.OrganizationId,
                item.Id,
                finalValue,
                valuationSourceEnum,
                valuationDate: DateTime.UtcNow,
                notes: notes
            );
            // This only adds the record to the change tracker. Nothing is written until the single
            // SaveChangesAsync at the end, so a later failure leaves no partial valuation in the
            // database.
            _context.Set<Domain.Entities.Valuation>().Add(valuation);

            // Map valuation method for history
            var valuationMethod = valuationSource switch
            {
                "MarketComparison" => ValuationMethod.Market,
                "BlendedMarketalgorithm" => ValuationMethod.Market,
                _ => ValuationMethod.Algorithmic
            };
            // The history entry has the same value and source enum as the Valuation; its method
            // comes from the second string switch just above.
            var history = Domain.Entities.ValuationHistory.Create(
                item.OrganizationId,
                item.Id,
                finalValue,
                valuationMethod,
                valuationSourceEnum);

            // Store market comparable data on valuation history
            if (marketResult != null)
            {
                // Market statistics are attached whenever at least one comparable was found,
                // including the blended case, so history keeps low, high, median and count even
                // when market data did not decide the value alone.
                history.UpdateMarketData(
                    marketResult.Value.LowPrice,
                    marketResult.Value.HighPrice,
                    marketResult.Value.MedianPrice,
                    marketResult.Value.ComparableCount);
                
                // This is the market-data confidence from CalculateMarketBasedValueAsync, not the
                // AI confidence.
                history.SetConfidenceScore(marketResult.Value.Confidence);
            }

            history.AddNotes(notes);
            // The history must be tracked here because StoreEbayComparablesAsync links each
            // comparable to this history's Id.
            _context.Set<Domain.Entities.ValuationHistory>().Add(history);

            // ===== Store eBay sold items as comparables =====
            var ebayResult = await GetRealTimeEbayPricesAsync(item, cancellationToken);
            // A null result (no key, failed request, no search terms) skips storage, because the
            // null-conditional comparison is false when ebayResult is null.
            if (ebayResult?.SoldItems.Count > 0)
            {
                await StoreEbayComparablesAsync(history, item, ebayResult, cancellationToken);
            }

            // Update rolling stock estimated value using DDD validated method
            item.SetValuation(finalValue);

            // One save writes the valuation, the history, new market price records, the
            // comparables and the item's new value together.
            await _context.SaveChangesAsync(cancellationToken);

            return finalValue;
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation, is logged and turned into a null result.
            _logger.LogError(ex, "Error calculating value for rolling stock {Id}", rollingStockId);
            // Only entries added or modified during this call are undone; the snapshot taken
            // before the try keeps the caller's own pending changes intact. ToList materializes
            // the set before any state is changed.
            foreach (var entry in _context.ChangeTracker.Entries()
                .Where(e => e.State is EntityState.Added or EntityState.Modified && !pendingBefore.Contains(e.Entity)).ToList())
            {
                if (entry.State == EntityState.Added)
                {
                    // Detaching an added entity drops it, so a later save by the caller does not
                    // insert half a valuation.
                    entry.State = EntityState.Detached;
                }
                else
                {
                    // Modified entities, such as the item after SetValuation, get their original
                    // values back and become Unchanged, so the shared context no longer carries
                    // the new value.
                    entry.CurrentValues.SetValues(entry.OriginalValues);
                    entry.State = EntityState.Unchanged;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Calculate valuation by searching for comparable marketplace sales.
    /// Uses: scale, type, manufacturer, model/catalog number, road name, reporting mark, condition.
    /// Returns aggregated market statistics or null if insufficient data.
    /// </summary>
    private async Task<MarketValuationResult?> CalculateMarketBasedValueAsync(
        RollingStock item, CancellationToken cancellationToken)
    {
        // Returns null when there are no sales, when no sale reaches the relevance threshold, or
        // on any error; CalculateValueAsync treats null the same as zero comparables.
        try
        {
            // Search for comparable sold items (last 12 months, higher relevance)
            var oneYearAgo = DateTime.UtcNow.AddYears(-1);
            
            // IgnoreQueryFilters lifts the context's global query filters, so sales outside them
            // are included. Only sales from the last year with a positive price and a linked item
            // of the same scale and type are fetched. Condition prefers the listing's own value
            // and falls back to the item's.
            var soldItems = await _context.Set<MarketplaceListing>()
                .IgnoreQueryFilters()
                .Include(ml => ml.RollingStock)
                .Where(ml => ml.Status == ListingStatus.Sold
                    && ml.SoldAt >= oneYearAgo
                    && ml.SalePriceCents.HasValue
                    && ml.SalePriceCents > 0
                    && ml.RollingStock != null)
                // Filter by same scale (HO, N, O, G) — most important factor
                .Where(ml => ml.RollingStock!.Scale == item.Scale)
                // Filter by same type (Locomotive, Boxcar, etc.)
                .Where(ml => (int)ml.RollingStock!.Type == (int)item.Type)
                .Select(ml => new
                {
                    ml.SalePriceCents,
                    ml.SoldAt,
                    Manufacturer = ml.RollingStock!.Manufacturer,
                    ModelNumber = ml.RollingStock!.ModelNumber,
                    RoadName = ml.RollingStock!.RoadName,
                    ReportingMark = ml.RollingStock!.ReportingMark,
                    Condition = ml.Condition ?? ml.RollingStock!.Condition
                })
                .ToListAsync(cancellationToken);

            // Past this check, each sale is scored by field similarity and priced in dollars from
            // cents, then adjusted to the item's condition. Scores below 0.3 are dropped, and the
            // best 10 are kept, newer sales first on equal scores.
            if (soldItems.Count == 0)
            {
                _logger.LogDebug("No marketplace sales found for {Scale} {Type}", item.Scale, item.Type);
                return null;
            }

            // Score and filter comparables
            var scoredComparables = soldItems
                .Select(sale => new
                {
                    Sale = sale,
                    Score = CalculateComparableScore(item, sale.Manufacturer, sale.ModelNumber, 
                        sale.RoadName, sale.ReportingMark),
                    AdjustedPrice = AdjustPriceForCondition(
                        (decimal)sale.SalePriceCents!.Value / 100m, 
                        sale.Condition, 
                        item.Condition)
                })
                .Where(x => x.Score >= 0.3m) // Minimum relevance threshold
                .OrderByDescending(x => x.Score)
                .ThenByDescending(x => x.Sale.SoldAt) // More recent sales preferred
                .Take(10) // Limit to top 10 comparables
                .ToList();

            if (scoredComparables.Count == 0)
            {
                _logger.LogDebug("No matching comparables found for {ReportingMark}", item.ReportingMark);
                return null;
            }

            // Calculate weighted average using relevance scores
            var totalWeight = scoredComparables.Sum(x => x.Score);
            // Prices are weighted by relevance. Example: scores 0.9 at 100.00 and 0.3 at 40.00
            // give (90 + 12) / 1.2 = 85.00. Every kept score is at least 0.3, so totalWeight
            // cannot be zero.
            var weightedAvgPrice = scoredComparables.Sum(x => x.AdjustedPrice * x.Score) / totalWeight;

            // Calculate price range and median
            var prices = scoredComparables.Select(x => x.AdjustedPrice).ToList();
            // Low, high and median use the condition-adjusted prices, not the raw sale prices.
            var lowPrice = prices.Min();
            var highPrice = prices.Max();
            // For an even count this takes the upper middle value. Example: 10, 20, 30, 40 gives
            // index 2, which is 30.
            var medianPrice = prices.OrderBy(p => p).ElementAt(prices.Count / 2);

            // Calculate confidence based on:
            // - Number of comparables (more = better)
            // - Average match score (higher = better)
            // - Recency of data
            var avgScore = scoredComparables.Average(x => x.Score);
            // Example: three comparables averaging 0.7 give 3 / 5 * 0.7 / 0.7 * 0.8 = 0.48.
            // Math.Min keeps the result at or below 1.0 when there are many strong matches.
            var confidence = Math.Min(1.0m, 
                (scoredComparables.Count / 5.0m) * // Max confidence with 5+ comparables
                (avgScore / 0.7m) * // Normalize to typical match score
                0.8m); // Cap at 80% for market data alone

            _logger.LogDebug(
                "Market data for {ReportingMark}: {Count} comps, avg=${Avg:F2}, range ${Low:F2}-${High:F2}, confidence={Conf:P0}",
                item.ReportingMark, scoredComparables.Count, weightedAvgPrice, lowPrice, highPrice, confidence);

            // EstimatedValue is rounded to cents; the range and median stay unrounded.
            return new MarketValuationResult
            {
                EstimatedValue = Math.Round(weightedAvgPrice, 2),
                ComparableCount = scoredComparables.Count,
                LowPrice = lowPrice,
                HighPrice = highPrice,
                MedianPrice = medianPrice,
                Confidence = confidence
            };
        }
        catch (Exception ex)
        {
            // Errors are logged as warnings and mapped to null, so the valuation continues with
            // the AI estimate or the rule-based figure.
            _logger.LogWarning(ex, "Error calculating market-based value for {ReportingMark}", item.ReportingMark);
            return null;
        }
    }

    /// <summary>
    /// Adjust sale price to account for different conditions
    /// </summary>
    private decimal AdjustPriceForCondition(decimal salePrice, ItemCondition saleCondition, ItemCondition targetCondition)
    {
        // Conditions missing from the table count as 1.0, the Good baseline. All table values are
        // positive, so the division below cannot fail. Example: a 130.00 sale in Mint (1.3) valued
        // for a Fair item (0.75) gives 130 / 1.3 = 100, then 100 * 0.75 = 75.00.
        var saleConditionMult = ConditionMultipliers.GetValueOrDefault(saleCondition, 1.0m);
        var targetConditionMult = ConditionMultipliers.GetValueOrDefault(targetCondition, 1.0m);
        
        // Normalize to a common baseline, then scale to target condition
        var normalizedPrice = salePrice / saleConditionMult;
        return normalizedPrice * targetConditionMult;
    }

    /// <summary>
    /// Score how closely a comparable matches the item being valued
    /// </summary>
    private decimal CalculateComparableScore(RollingStock item, string? manufacturer, string? modelNumber, 
        string? roadName, string? reportingMark)
    {
        // Four fields add up independently, each compared case-insensitively and skipped when
        // blank on either side. Model number scores 0.4 for an exact match or 0.2 for containment
        // either way. Manufacturer scores 0.3 exact or 0.15 when the sale's text contains the
        // item's. Road name scores 0.2 or 0.1 the same way, and an exact reporting mark adds 0.1.
        // The largest possible sum is exactly 1.0. Example: same model and manufacturer plus a
        // road name containing the item's gives 0.8.
        decimal score = 0.0m;

        // Model number match
        if (!string.IsNullOrWhiteSpace(modelNumber) && !string.IsNullOrWhiteSpace(item.ModelNumber) 
            && modelNumber.Equals(item.ModelNumber, StringComparison.OrdinalIgnoreCase))
        {
            score += 0.4m;
        }
        else if (!string.IsNullOrWhiteSpace(modelNumber) && !string.IsNullOrWhiteSpace(item.ModelNumber))
        {
            // Containment is tested in both directions only for model number; manufacturer and
            // road name only test whether the sale's text contains the item's.
            if (modelNumber.Contains(item.ModelNumber, StringComparison.OrdinalIgnoreCase) ||
                item.ModelNumber.Contains(modelNumber, StringComparison.OrdinalIgnoreCase))
            {
                score += 0.2m;
            }
        }

        // Manufacturer match
        if (!string.IsNullOrWhiteSpace(manufacturer) && !string.IsNullOrWhiteSpace(item.Manufacturer)
            && manufacturer.Equals(item.Manufacturer, StringComparison.OrdinalIgnoreCase))
        {
            score += 0.3m;
        }
        else if (!string.IsNullOrWhiteSpace(manufacturer) && !string.IsNullOrWhiteSpace(item.Manufacturer)
            && manufacturer.Contains(item.Manufacturer, StringComparison.OrdinalIgnoreCase))
        {
            score += 0.15m;
        }

        // Road name match
        if (!string.IsNullOrWhiteSpace(roadName) && !string.IsNullOrWhiteSpace(item.RoadName)
            && roadName.Equals(item.RoadName, StringComparison.OrdinalIgnoreCase))
        {
            score += 0.2m;
        }
        else if (!string.IsNullOrWhiteSpace(roadName) && !string.IsNullOrWhiteSpace(item.RoadName)
            && roadName.Contains(item.RoadName, StringComparison.OrdinalIgnoreCase))
        {
            score += 0.1m;
        }

        // Reporting mark match
        if (!string.IsNullOrWhiteSpace(reportingMark) && !string.IsNullOrWhiteSpace(item.ReportingMark)
            && reportingMark.Equals(item.ReportingMark, StringComparison.OrdinalIgnoreCase))
        {
            score += 0.1m;
        }

        // Cap at 1.0
        return Math.Min(score, 1.0m);
    }

    /// <summary>
    /// Fallback algorithmic valuation when no market data or AI is available
    /// </summary>
    private decimal CalculateAlgorithmicValue(RollingStock item)
    {
        // Use purchase price as base, or estimate by type/scale if not available
        var baseValue = item.PurchasePrice ?? EstimateBaseValue(item);

        // Condition multiplier
        var condition = ConditionMultipliers.GetValueOrDefault(item.Condition, 0.8m);

        // Age adjustment (older pieces gain collectible value)
        var ageMultiplier = 1.0m;

        // The base is the purchase price, or EstimateBaseValue when there is none. Conditions
        // absent from the table use 0.8. The age is the current UTC year minus YearManufactured.
        if (item.YearManufactured.HasValue)
        {
            var age = DateTime.UtcNow.Year - item.YearManufactured.Value;
            // The arms are checked top to bottom, so a manufacture year in the future gives a
            // negative age and lands in the first arm. Example: age 40 gives 1.2.
            ageMultiplier = age switch
            {
                <= 10 => 1.0m,      // Current production
                <= 30 => 0.95m,     // Modern era
                <= 50 => 1.2m,      // Vintage
                > 50 => 1.5m        // Antique (collectible)
            };
        }

        // Quality tier adjustment (based on manufacturer)
        var qualityMultiplier = 1.0m;
        if (!string.IsNullOrWhiteSpace(item.Manufacturer))
        {
            // The text is upper-cased, which matches the upper-case keywords below.
            var manufacturerUpper = item.Manufacturer.ToUpperInvariant();
            // The keywords match as substrings anywhere in the name, and the first group that
            // matches wins. Names matching no group keep 1.0, the same as the third group.
            if (manufacturerUpper.Contains("BRASS") || manufacturerUpper.Contains("OVERLAND") || manufacturerUpper.Contains("KEY"))
                qualityMultiplier = 1.25m; // Brass/high-end
            else if (manufacturerUpper.Contains("LIMITED") || manufacturerUpper.Contains("CUSTOM") || manufacturerUpper.Contains("PROTO"))
                qualityMultiplier = 1.15m; // Limited edition
            else if (manufacturerUpper.Contains("ATHEARN") || manufacturerUpper.Contains("BACHMANN") || manufacturerUpper.Contains("WALTHERS"))
                qualityMultiplier = 1.0m; // Standard quality
        }

        // Example: purchase 100.00, Excellent (1.15), age 40 (1.2) and a name containing KEY
        // (1.25) give 100 * 1.15 * 1.2 * 1.25 = 172.50.
        var finalValue = baseValue * condition * ageMultiplier * qualityMultiplier;
        return Math.Round(finalValue, 2);
    }

    /// <summary>
    /// Recomputes the base value and condition factor the same way CalculateAlgorithmicValue does.
    /// EstimateBaseValue uses fixed dollar amounts by type and scale: an HO locomotive is 150, an N
    /// boxcar 35, a caboose in an unlisted scale 25, and any other type 50.
    /// </summary>
    private string BuildAlgorithmicNotes(RollingStock item, decimal finalValue)
    {
        var baseValue = item.PurchasePrice ?? EstimateBaseValue(item);
        var condition = ConditionMultipliers.GetValueOrDefault(item.Condition, 0.8m);

        return $"Algorithmic: base=${baseValue:F2}, condition={condition:F2}x (no market comps available)";
    }

    /// <summary>
    /// Each id is valued in turn, with one call awaited before the next, because all calls share
    /// one DbContext and it does not support concurrent operations. Each call saves on its own, so
    /// earlier results persist if a later one fails, and a failed or missing id maps to null. A
    /// repeated id is valued again, which adds another record, and the later result overwrites the
    /// key.
    /// </summary>
    public async Task<Dictionary<Guid, decimal?>> CalculateBulkValuesAsync(
        IEnumerable<Guid> rollingStockIds,
        CancellationToken cancellationToken = default)
    {
        var results = new Dictionary<Guid, decimal?>();

        foreach (var id in rollingStockIds)
        {
            results[id] = await CalculateValueAsync(id, cancellationToken);
        }

        return results;
    }

    /// <summary>
    /// Builds a display list only: nothing is added to the context or saved. Any error yields an
    /// empty list.
    /// </summary>
    public async Task<List<MarketComparable>> GetComparablesAsync(
        Guid rollingStockId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var item = await _context.Set<RollingStock>()
                .FirstOrDefaultAsync(rs => rs.Id == rollingStockId, cancellationToken);

            if (item == null)
            {
                return new List<MarketComparable>();
            }

            // Sold and active matches are collected into this one list, then ranked together by
            // score at the end.
            var comparables = new List<MarketComparable>();

            // ===== Search marketplace for sold items (higher weight — real transactions) =====
            var oneYearAgo = DateTime.UtcNow.AddYears(-1);
            
            // The 20 most recent qualifying sales are taken before scoring, so a better but older
            // match outside those 20 is never considered.
            var soldMatches = await _context.Set<MarketplaceListing>()
                .IgnoreQueryFilters()
                .Include(ml => ml.RollingStock)
                .Where(ml => ml.Status == ListingStatus.Sold
                    && ml.SoldAt >= oneYearAgo
                    && ml.SalePriceCents.HasValue
                    && ml.SalePriceCents > 0
                    && ml.RollingStock != null)
                .Where(ml => ml.RollingStock!.Scale == item.Scale)
                .Where(ml => (int)ml.RollingStock!.Type == (int)item.Type)
                .OrderByDescending(ml => ml.SoldAt)
                .Take(20) // Check more, then filter by score
                .Select(ml => new
                {
                    ml.Title,
                    ml.SalePriceCents,
                    ml.SoldAt,
                    Manufacturer = ml.RollingStock!.Manufacturer,
                    ModelNumber = ml.RollingStock!.ModelNumber,
                    RoadName = ml.RollingStock!.RoadName,
                    ReportingMark = ml.RollingStock!.ReportingMark,
                    Condition = ml.Condition ?? ml.RollingStock!.Condition
                })
                .ToListAsync(cancellationToken);

            foreach (var match in soldMatches)
            {
                var matchScore = CalculateComparableScore(item, match.Manufacturer, 
                    match.ModelNumber, match.RoadName, match.ReportingMark);
                
                // The threshold here is 0.2, lower than the 0.3 used for valuation, so the display
                // can include weaker matches such as a model-number containment alone.
                if (matchScore >= 0.2m)
                {
                    // SoldAt is nullable in the projection, and the current time fills the date if
                    // it is missing. Url stays null for marketplace entries.
                    comparables.Add(new MarketComparable
                    {
                        Source = "NorraTia Marketplace (Sold)",
                        Title = match.Title,
                        Price = match.SalePriceCents!.Value / 100m,
                        Date = match.SoldAt ?? DateTime.UtcNow,
                        Condition = match.Condition.ToString(),
                        Url = null,
                        MatchScore = matchScore
                    });
                }
            }

            // ===== Also search ACTIVE listings for competitive pricing data =====
            var activeMatches = await _context.Set<MarketplaceListing>()
                .IgnoreQueryFilters()
                .Include(ml => ml.RollingStock)
                .Where(ml => ml.Status == ListingStatus.Available
                    && ml.RollingStock != null)
                .Where(ml => ml.RollingStock!.Scale == item.Scale)
                .Where(ml => (int)ml.RollingStock!.Type == (int)item.Type)
                .OrderByDescending(ml => ml.CreatedAt)
                .Take(10)
                .Select(ml => new
                {
                    ml.Title,
                    ml.AskingPriceCents,
                    ml.CreatedAt,
                    Manufacturer = ml.RollingStock!.Manufacturer,
                    ModelNumber = ml.RollingStock!.ModelNumber,
                    RoadName = ml.RollingStock!.RoadName,
                    ReportingMark = ml.RollingStock!.ReportingMark,
                    Condition = ml.Condition ?? ml.RollingStock!.Condition
                })
                .ToListAsync(cancellationToken);

            // Active listings contribute their asking price and creation date; only the newest 10
            // of the same scale and type are scored.
            foreach (var match in activeMatches)
            {
                var matchScore = CalculateComparableScore(item, match.Manufacturer,
                    match.ModelNumber, match.RoadName, match.ReportingMark);

                if (matchScore >= 0.2m)
                {
                    // Asking-price matches keep 80% of their score, for example 0.5 becomes 0.4,
                    // so at equal relevance a sold listing ranks higher.
                    comparables.Add(new MarketComparable
                    {
                        Source = "NorraTia Marketplace (Active Listing)",
                        Title = match.Title,
                        Price = match.AskingPriceCents / 100m,
                        Date = match.CreatedAt,
                        Condition = match.Condition.ToString(),
                        Url = null,
                        MatchScore = matchScore * 0.8m // Slight discount — asking ≠ sold price
                    });
                }
            }

            // The logged counts are the fetched rows before the score filter, not the number of
            // entries added.
            _logger.LogDebug(
                "Found {SoldCount} sold + {ActiveCount} active comparables for {ReportingMark}",
                soldMatches.Count, activeMatches.Count, item.ReportingMark);

            // Return top 15 comparables
            return comparables
                .OrderByDescending(r => r.MatchScore)
                .Take(15)
                .ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting comparables for rolling stock {Id}", rollingStockId);
            return new List<MarketComparable>();
        }
    }

    /// <summary>
    /// Estimate base value by type and scale when no purchase price available
    /// </summary>
    private decimal EstimateBaseValue(RollingStock item)
    {
        // Base values by type and scale (in USD)
        return item.Type switch
        {
            RollingStockType.Locomotive => item.Scale switch
            {
                "HO" => 150m,
                "N" => 100m,
                "O" => 300m,
                "G" => 500m,
                _ => 100m
            },
            RollingStockType.Boxcar => item.Scale switch
            {
                "HO" => 50m,
                "N" => 35m,
                "O" => 100m,
                "G" => 150m,
                _ => 40m
            },
            RollingStockType.Caboose => item.Scale switch
            {
                "HO" => 30m,
                "N" => 20m,
                "O" => 60m,
                "G" => 100m,
                _ => 25m
            },
            _ => 50m
        };
    }

    private decimal CalculateMatchScore(RollingStock item, string? roadName, string? manufacturer, string? modelNumber)
    {
        decimal score = 0.0m;

        // Exact road name match
        if (item.RoadName == roadName)
        {
            score += 0.4m;
        }
        else if ((item.RoadName?.Contains(roadName ?? string.Empty) ?? false)
            || (roadName?.Contains(item.RoadName ?? string.Empty) ?? false))
        {
            score += 0.2m;
        }

        // Manufacturer match
        if (item.Manufacturer == manufacturer)
        {
            score += 0.3m;
        }
        else if (item.Manufacturer?.Contains(manufacturer ?? "") ?? false)
        {
            score += 0.15m;
        }

        // Model number match
        if (item.ModelNumber == modelNumber)
        {
            score += 0.3m;
        }
        else if (item.ModelNumber?.Contains(modelNumber ?? "") ?? false)
        {
            score += 0.15m;
        }

        return Math.Min(score, 1.0m);
    }


    /// <summary>
    /// Get AI-powered valuation using GPT-4o with real-time market data
    /// </summary>
    private async Task<AIValuationResult?> GetAIValuationAsync(RollingStock item, CancellationToken cancellationToken)
    {
        // Returns null without any network call when no client was injected, so callers move on to
        // market data or the rule-based figure.
        if (_openAIClient == null)
        {
            _logger.LogDebug("Azure OpenAI client not configured, skipping AI valuation");
            return null;
        }

        // The eBay lookup runs first. Its result only decides which prompt is built, and a null
        // result gives the plain prompt.
        try
        {
            // Fetch real-time eBay pricing if API is configured
            var ebayResult = await GetRealTimeEbayPricesAsync(item, cancellationToken);
            
            var chatClient = _openAIClient.GetChatClient(_deploymentName);

            // Build prompt with real-time market data if available
            var prompt = ebayResult != null 
                ? BuildValuationPromptWithMarketData(item, ebayResult)
                : BuildValuationPrompt(item);

            // The system message fixes the JSON field names; AIValuationResult is read from those
            // names below with case-insensitive property matching.
            var messages = new List<ChatMessage>
            {
                new SystemChatMessage(@"You are an expert model railroad appraiser with 30+ years experience.
You have extensive knowledge of market values for all scales (HO, N, O, G, Z), manufacturers (Athearn, Bachmann, Kato, Broadway Limited, Rapido, etc.), and eras.
You provide accurate valuations based on:
- Current market conditions (2024-2025)
- Manufacturer reputation and quality
- Rarity and production runs
- Condition and completeness
- Special features (DCC, sound, weathering)

Return your response as valid JSON with this exact structure:
{
  ""estimatedValue"": 0.00,
  ""lowRange"": 0.00,
  ""highRange"": 0.00,
  ""confidence"": 0.0,
  ""reasoning"": ""explanation of valuation"",
  ""comparables"": [
    {""description"": ""similar item"", ""price"": 0.00, ""source"": ""market knowledge""}
  ]
}

Be conservative in your estimates. If you're uncertain, provide a wider range and lower confidence."),
                new UserChatMessage(prompt)
            };

            // Options come from a shared helper with temperature 0.3 and a 1024 output token
            // limit.
            var options = Application.Common.AzureOpenAIHelper.CreateJsonChatOptions(_deploymentName, temperature: 0.3f, maxOutputTokens: 1024);

            var response = await chatClient.CompleteChatAsync(messages, options, cancellationToken);
            // Only the first content part is read; an empty content list throws, and the catch
            // below turns that into null.
            var jsonResponse = response.Value.Content[0].Text;

            _logger.LogDebug("GPT-4o valuation response: {Response}", jsonResponse);

            // Parse JSON response
            var result = JsonSerializer.Deserialize<AIValuationResult>(jsonResponse, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            // A result with a zero or negative value is still returned, just not logged; callers
            // check EstimatedValue and Confidence themselves.
            if (result != null && result.EstimatedValue > 0)
            {
                _logger.LogInformation(
                    "🤖 AI valuation for {Manufacturer} {ModelNumber}: ${Value:F2} (range: ${Low:F2}-${High:F2}, confidence: {Conf:P0})",
                    item.Manufacturer,
                    item.ModelNumber,
                    result.EstimatedValue,
                    result.LowRange,
                    result.HighRange,
                    result.Confidence);
            }

            return result;
        }
        catch (Exception ex)
        {
            // Request failures, deserialization failures and eBay errors that escape the lookup
            // all become null.
            _logger.LogError(ex, "Error getting AI valuation for rolling stock {Id}", item.Id);
            return null;
        }
    }

    /// <summary>
    /// Build detailed prompt for AI valuation
    /// </summary>
    private string BuildValuationPrompt(RollingStock item)
    {
        // Each detail line is added only when its field has a value, so the prompt never contains
        // an empty label.
        var details = new List<string>();

        if (!string.IsNullOrWhiteSpace(item.Scale))
            details.Add($"Scale: {item.Scale}");
        
        if (!string.IsNullOrWhiteSpace(item.Manufacturer))
            details.Add($"Manufacturer: {item.Manufacturer}");
        
        if (!string.IsNullOrWhiteSpace(item.ModelNumber))
            details.Add($"Model/Catalog Number: {item.ModelNumber}");
        
        if (!string.IsNullOrWhiteSpace(item.RoadName))
            details.Add($"Road Name: {item.RoadName}");
        
        if (!string.IsNullOrWhiteSpace(item.ReportingMark))
            details.Add($"Reporting Mark: {item.ReportingMark}");
        
        if (item.Type != RollingStockType.Locomotive)
            details.Add($"Type: {item.Type}");
        
        if (item.Condition != ItemCondition.Mint)
            details.Add($"Condition: {item.Condition}");
        
        if (item.YearManufactured.HasValue)
            details.Add($"Year Manufactured: {item.YearManufactured}");

        // The purchase price is written with a dollar sign and two decimals, and the purchase date
        // as year-month-day.
        if (item.PurchasePrice.HasValue)
            details.Add($"Original Purchase Price: ${item.PurchasePrice:F2}");

        if (item.PurchaseDate.HasValue)
            details.Add($"Purchase Date: {item.PurchaseDate:yyyy-MM-dd}");

        // The detail lines are joined with newline characters into this verbatim template, which
        // ends by asking for USD.
        return $@"Please provide a market valuation for this model railroad item:

{string.Join("\n", details)}

Consider:
1. Current secondary market prices (eBay sold listings, train shows, hobby shops)
2. Manufacturer quality tier (brass vs. plastic, premium vs. entry-level)
3. Rarity (limited run, discontinued, common production)
4. Condition impact on value
5. Collectibility and demand

Provide your estimate in USD.";
    }

    /// <summary>
    /// Get real-time eBay sold listing prices from RapidAPI
    /// </summary>
    private async Task<EbayPricingResult?> GetRealTimeEbayPricesAsync(
        RollingStock item, 
        CancellationToken cancellationToken)
    {
        // Returns null without calling out when no API key is set, or when the item has no scale,
        // manufacturer, model number or road name. It also returns null on a non-success status,
        // on success=false, or on any exception.
        try
        {
            var apiKey = _configuration["RapidAPI:ApiKey"];
            // The host and base URL have defaults; only the API key is required.
            var ebayHost = _configuration["RapidAPI:EbaySoldListings:Host"] 
                ?? "ebay-average-selling-price.p.rapidapi.com";
            var ebayBaseUrl = _configuration["RapidAPI:EbaySoldListings:BaseUrl"]
                ?? "https://ebay-average-selling-price.p.rapidapi.com";

            if (string.IsNullOrEmpty(apiKey))
            {
                _logger.LogDebug("RapidAPI key not configured, skipping real-time eBay pricing");
                return null;
            }

            // Build search query from item details
            var searchParts = new List<string>();
            if (!string.IsNullOrWhiteSpace(item.Scale)) 
                searchParts.Add(item.Scale);
            if (!string.IsNullOrWhiteSpace(item.Manufacturer)) 
                searchParts.Add(item.Manufacturer);
            if (!string.IsNullOrWhiteSpace(item.ModelNumber)) 
                searchParts.Add(item.ModelNumber);
            if (!string.IsNullOrWhiteSpace(item.RoadName)) 
                searchParts.Add(item.RoadName);
            
            // Example: scale HO, manufacturer Athearn and road name Santa Fe give "HO Athearn
            // Santa Fe", and " model train" is appended below.
            var keywords = string.Join(" ", searchParts.Where(p => !string.IsNullOrWhiteSpace(p)));
            if (string.IsNullOrWhiteSpace(keywords))
            {
                _logger.LogDebug("Insufficient data to search eBay for item {Id}", item.Id);
                return null;
            }
            
            // Add "model train" to improve search accuracy
            keywords += " model train";

            // The RapidAPI headers are set on the request, not on the client, so the shared
            // factory client stays unchanged.
            var httpClient = _httpClientFactory.CreateClient();
            
            // Use specific search parameters - IMPORTANT: exclude parts/lots
            var body = JsonSerializer.Serialize(new
            {
                keywords = keywords,
                excluded_keywords = "broken damaged parts only repair lot",
                max_search_results = "50",
                category_id = "180250", // Model Trains & Railroads category
                remove_outliers = "true",
                site_id = "0" // EBAY-US
            });

            // Service layer endpoint: /findCompletedItems (not /search)
            var apiUrl = $"{ebayBaseUrl}/findCompletedItems";

            // The body asks for up to 50 results in one fixed category on the US site, with
            // outlier removal and excluded words; every value is sent as a string.
            var request = new HttpRequestMessage(HttpMethod.Post, apiUrl);
            request.Headers.Add("x-rapidapi-key", apiKey);
            request.Headers.Add("x-rapidapi-host", ebayHost);
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");

            _logger.LogInformation("🔍 Fetching real-time eBay prices: {Keywords}", keywords);
            var response = await httpClient.SendAsync(request, cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("RapidAPI eBay request failed: {StatusCode}", response.StatusCode);
                return null;
            }

            // The raw body is logged at debug level before parsing; invalid JSON throws and ends
            // in the catch.
            var jsonResponse = await response.Content.ReadAsStringAsync(cancellationToken);
            _logger.LogDebug("eBay API response: {Response}", jsonResponse);

            // Parse RapidAPI eBay response (service layer format)
            using var doc = JsonDocument.Parse(jsonResponse);
            var root = doc.RootElement;

            var result = new EbayPricingResult
            {
                SearchKeywords = keywords,
                FetchedAt = DateTime.UtcNow,
                SoldItems = new List<EbaySoldItem>()
            };

            // Check success flag
            if (root.TryGetProperty("success", out var success) && !success.GetBoolean())
            {
                // A missing success property does not count as failure; only an explicit false
                // returns null. A non-boolean value makes GetBoolean throw, and the catch turns
                // that into null.
                _logger.LogWarning("eBay API returned success=false");
                return null;
            }

            // Service layer response format
            if (root.TryGetProperty("average_price", out var avgPrice) && avgPrice.ValueKind == JsonValueKind.Number)
                result.AveragePrice = avgPrice.GetDecimal();
            // Each statistic is set only when it is present and numeric; absent ones keep the
            // defaults of EbayPricingResult.
            if (root.TryGetProperty("median_price", out var medianPrice) && medianPrice.ValueKind == JsonValueKind.Number)
                result.MedianPrice = medianPrice.GetDecimal();
            if (root.TryGetProperty("min_price", out var minPrice) && minPrice.ValueKind == JsonValueKind.Number)
                result.LowestPrice = minPrice.GetDecimal();
            // After the prices, ItemCount prefers total_results and falls back to a numeric
            // results property.
            if (root.TryGetProperty("max_price", out var maxPrice) && maxPrice.ValueKind == JsonValueKind.Number)
                result.HighestPrice = maxPrice.GetDecimal();
            
            // Service layer uses total_results
            if (root.TryGetProperty("total_results", out var totalResults) && totalResults.ValueKind == JsonValueKind.Number)
                result.ItemCount = totalResults.GetInt32();
            else if (root.TryGetProperty("results", out var results) && results.ValueKind == JsonValueKind.Number)
                result.ItemCount = results.GetInt32();

            // Parse sold items - service layer uses "products" array
            if (root.TryGetProperty("products", out var products))
            {
                // Only the first 10 products are read. EnumerateArray throws if products is not an
                // array, which the catch handles.
                foreach (var item_elem in products.EnumerateArray().Take(10))
                {
                    var soldItem = new EbaySoldItem();
                    
                    // The title defaults to an empty string when the JSON value is null.
                    if (item_elem.TryGetProperty("title", out var title))
                        soldItem.Title = title.GetString() ?? "";
                    // Service layer uses "sale_price" not "sold_price"
                    if (item_elem.TryGetProperty("sale_price", out var price) && price.ValueKind == JsonValueKind.Number)
                        soldItem.Price = price.GetDecimal();
                    // Service layer uses "date_sold"
                    if (item_elem.TryGetProperty("date_sold", out var soldDate))
                        soldItem.SoldDate = DateTime.TryParse(soldDate.GetString(), out var dt) ? dt : null;
                    // An unparseable date_sold leaves SoldDate null instead of failing the item;
                    // condition and link are copied as given.
                    if (item_elem.TryGetProperty("condition", out var condition))
                        soldItem.Condition = condition.GetString();
                    // Service layer uses "link"
                    if (item_elem.TryGetProperty("link", out var itemUrl))
                        soldItem.Url = itemUrl.GetString();

                    // Items without a positive numeric sale_price are dropped, so every kept item
                    // has Price > 0.
                    if (soldItem.Price > 0)
                        result.SoldItems.Add(soldItem);
                }
            }

            // This is logging only; the result is returned even when every count and price is
            // zero.
            if (result.ItemCount > 0 || result.AveragePrice > 0)
            {
                _logger.LogInformation(
                    "📊 eBay real-time pricing: ${Avg:F2} avg (${Low:F2}-${High:F2}), {Count} sold items",
                    result.AveragePrice, result.LowestPrice, result.HighestPrice, result.ItemCount);
            }

            // SoldItems holds at most 10 entries, each with a positive price.
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fetching real-time eBay prices for rolling stock {Id}", item.Id);
            return null;
        }
    }

    /// <summary>
    /// Build valuation prompt with real-time eBay market data
    /// </summary>
    private string BuildValuationPromptWithMarketData(RollingStock item, EbayPricingResult ebayData)
    {
        // The market section is added only when the result reports sold items or a positive
        // average; otherwise the plain prompt is returned.
        var basePrompt = BuildValuationPrompt(item);

        if (ebayData != null && (ebayData.ItemCount > 0 || ebayData.AveragePrice > 0))
        {
            var marketSection = $@"

**REAL-TIME MARKET DATA FROM EBAY (fetched {ebayData.FetchedAt:yyyy-MM-dd HH:mm} UTC):**
Search: ""{ebayData.SearchKeywords}""
- Average Sold Price: ${ebayData.AveragePrice:F2}
- Price Range: ${ebayData.LowestPrice:F2} - ${ebayData.HighestPrice:F2}
- Number of Sold Items: {ebayData.ItemCount}
";

            if (ebayData.SoldItems.Count > 0)
            {
                marketSection += "\nRecent Sales:\n";
                // At most five individual sales are listed, each with its condition and date when
                // present.
                foreach (var sold in ebayData.SoldItems.Take(5))
                {
                    marketSection += $"- {sold.Title}: ${sold.Price:F2}";
                    if (!string.IsNullOrEmpty(sold.Condition)) 
                        marketSection += $" ({sold.Condition})";
                    if (sold.SoldDate.HasValue) 
                        marketSection += $" - {sold.SoldDate:MMM dd, yyyy}";
                    marketSection += "\n";
                }
            }

            marketSection += "\r\nUSE THIS REAL-TIME DATA as your primary reference for pricing. Adjust based on the specific item's condition and features.";
            
            return basePrompt + marketSection;
        }

        return basePrompt;
    }

    /// <summary>
    /// Store eBay sold listings as comparable records for a valuation.
    /// Creates MarketPriceHistory entries and ValuationComparable links.
    /// </summary>
    private async Task StoreEbayComparablesAsync(
        ValuationHistory valuationHistory,
        RollingStock item,
        EbayPricingResult ebayResult,
        CancellationToken cancellationToken)
    {
        // comparableIndex counts every sold item processed, whether its market record is new or
        // reused, and is the number the final log reports.
        var comparableIndex = 0;

        foreach (var soldItem in ebayResult.SoldItems)
        {
            comparableIndex++;

            // Check if we already have this eBay listing stored (avoid duplicates)
            MarketPriceHistory? existingRecord = null;
            // Duplicates are found by URL against stored rows, with query filters lifted; a sold
            // item without a URL always gets a new record.
            if (!string.IsNullOrEmpty(soldItem.Url))
            {
                existingRecord = await _context.Set<MarketPriceHistory>()
                    .IgnoreQueryFilters()
                    .FirstOrDefaultAsync(m => m.SourceUrl == soldItem.Url, cancellationToken);
            }

            MarketPriceHistory marketRecord;
            if (existingRecord != null)
            {
                // Reuse existing market data record
                marketRecord = existingRecord;
            }
            else
            {
                // Create new market data record
                var priceInCents = (int)(soldItem.Price * 100);
                // The price becomes whole cents by truncation, so 12.345 becomes 1234. A price too
                // large for int throws OverflowException, which fails the whole valuation. USD is
                // assumed for both the original and the converted amount.
                marketRecord = MarketPriceHistory.Create(
                    source: "eBay",
                    productTitle: soldItem.Title,
                    salePriceOriginalCents: priceInCents,
                    currency: "USD",
                    salePriceUsdCents: priceInCents
                );

                marketRecord.SetSourceDetails(
                    siteId: 0,
                    itemId: null,
                    url: soldItem.Url);

                // The identification fields are copied from the item being valued, not parsed from
                // the eBay title.
                marketRecord.SetItemIdentification(
                    scale: item.Scale,
                    type: item.Type.ToString(),
                    manufacturer: item.Manufacturer,
                    modelNumber: item.ModelNumber,
                    sku: null,
                    roadName: item.RoadName,
                    roadNumber: item.RoadNumber);

                var mappedCondition = NormalizeEbayCondition(soldItem.Condition);
                // Both the raw eBay condition text and the mapped enum are kept.
                marketRecord.SetCondition(soldItem.Condition, mappedCondition);

                marketRecord.SetDates(
                    soldAt: soldItem.SoldDate,
                    listedAt: null);

                // New records are only tracked here; they are written together with the rest by
                // the caller's SaveChangesAsync.
                _context.Set<MarketPriceHistory>().Add(marketRecord);
            }

            // Calculate title similarity as relevance score
            var titleSimilarity = CalculateTitleSimilarity(
                item.Manufacturer, item.ModelNumber, item.RoadName, soldItem.Title);

            // Calculate condition adjustment percentage
            var conditionAdj = CalculateConditionAdjustment(
                NormalizeEbayCondition(soldItem.Condition), item.Condition);

            // Calculate adjusted price
            var adjustedPriceCents = ValuationComparable.CalculateAdjustedPrice(
                marketRecord.SalePriceUsdCents,
                conditionAdj,
                decimal.Zero, // rarity
                decimal.Zero, // completeness
                decimal.Zero);

            // The comparable links the item's organization, this history and the market record, so
            // a reused record is linked again rather than copied. The adjusted price applies only
            // the condition adjustment, with the other adjustments passed as zero.
            var comparable = ValuationComparable.Create(
                item.OrganizationId,
                valuationHistory.Id,
                marketRecord.Id,
                titleSimilarity,
                adjustedPriceCents,
                matchMethod: "Auto");
            
            comparable.SetConditionAdjustment(conditionAdj);
            
            // Comparables below 0.7 title similarity are still stored, but Include is not called
            // for them.
            if (titleSimilarity >= 0.7m)
                comparable.Include();
            
            _context.Set<ValuationComparable>().Add(comparable);
        }

        _logger.LogInformation(
            "📊 Stored {Count} eBay comparables for valuation {ValuationId}",
            comparableIndex, valuationHistory.Id);
    }

    /// <summary>
    /// Map eBay condition strings to our ItemCondition enum
    /// </summary>
    private static ItemCondition NormalizeEbayCondition(string? ebayCondition)
    {
        // Blank input maps to Good. The tests run in the order shown on the lower-cased text, and
        // the first keyword found decides; text that matches none, such as "used", also maps to
        // Good.
        if (string.IsNullOrWhiteSpace(ebayCondition))
            return ItemCondition.Good; // Default for unknown

        var conditionLower = ebayCondition.ToLowerInvariant();
        
        if (conditionLower.Contains("new") || conditionLower.Contains("sealed") || conditionLower.Contains("mint"))
            return ItemCondition.Mint;
        if (conditionLower.Contains("like new") || conditionLower.Contains("excellent"))
            return ItemCondition.Excellent;
        if (conditionLower.Contains("very good") || conditionLower.Contains("good"))
            return ItemCondition.Good;
        if (conditionLower.Contains("acceptable") || conditionLower.Contains("fair"))
            return ItemCondition.Fair;
        if (conditionLower.Contains("parts") || conditionLower.Contains("not working"))
            return ItemCondition.Broken;
        
        return ItemCondition.Good; // Default
    }

    /// <summary>
    /// Calculate how similar a listing title is to the item we're valuing.
    /// Uses substring matching on manufacturer + model + road name.
    /// </summary>
    private static decimal CalculateTitleSimilarity(
        string? manufacturer, string? modelNumber, string? roadName, string? title)
    {
        // Blank titles score 0. Each non-blank field counts as one criterion and adds its weight
        // when the lower-cased title contains it: manufacturer 0.4, model number 0.4, road name
        // 0.2. The sum is divided by 0.33 per criterion and capped at 1.0. Example: manufacturer
        // and model both present and found give 0.8 / 0.66, about 1.21, capped to 1.0. Only road
        // name given and found gives 0.2 / 0.33, about 0.61. With no criteria, the neutral 0.5 is
        // returned.
        if (string.IsNullOrWhiteSpace(title))
            return 0.0m;

        var titleLower = title.ToLowerInvariant();
        decimal score = 0.0m;
        var criteriaCount = 0;

        if (!string.IsNullOrWhiteSpace(manufacturer))
        {
            criteriaCount++;
            if (titleLower.Contains(manufacturer.ToLowerInvariant()))
                score += 0.4m;
        }
        if (!string.IsNullOrWhiteSpace(modelNumber))
        {
            criteriaCount++;
            if (titleLower.Contains(modelNumber.ToLowerInvariant()))
                score += 0.4m;
        }
        if (!string.IsNullOrWhiteSpace(roadName))
        {
            criteriaCount++;
            if (titleLower.Contains(roadName.ToLowerInvariant()))
                score += 0.2m;
        }

        if (criteriaCount == 0)
            return 0.5m; // No criteria to match against - neutral

        // Normalize to 0-1 range
        return Math.Min(score / (criteriaCount * 0.33m), 1.0m);
    }

    /// <summary>
    /// Calculate condition adjustment percentage between comparable and target condition
    /// Positive = comparable is in worse condition → upward adjustment needed
    /// Negative = comparable is in better condition → downward adjustment needed
    /// </summary>
    private static decimal CalculateConditionAdjustment(
        ItemCondition comparableCondition, ItemCondition targetCondition)
    {
        // Conditions missing from the table count as 1.0, and every table value is positive, so
        // the division never fails. Example: comparable Fair (0.75) and target Excellent (1.15)
        // give (1.15 / 0.75 - 1) * 100, about +53.33.
        var compMult = ConditionMultipliers.GetValueOrDefault(comparableCondition, 1.0m);
        var targetMult = ConditionMultipliers.GetValueOrDefault(targetCondition, 1.0m);
        
        // Return percentage difference: (target/comparable - 1) * 100
        // e.g., comparable=Mint(1.3), target=Good(1.0) → (1.0/1.3 - 1) * 100 = -23%
        // This means we need to adjust down by 23% since comparable was worth more
        return ((targetMult / compMult) - 1.0m) * 100m;
    }
}
