/*
 * Produces wishlist recommendations for an organization by turning its stored rolling stock into a
 * preference profile, searching eBay listings with queries built from that profile, and asking an
 * Azure OpenAI chat deployment to choose among the listings found. HandleAsync drives the whole
 * path: it loads up to 100 items, lets command criteria replace the analyzed scale, manufacturers
 * and road names, runs at most six searches, then deduplicates and filters the results before
 * handing them to RankProductsWithAI. That method builds the prompt, has CallOpenAIAsync fetch and
 * parse a JSON array, and ties each pick back to a listing; if anything there throws, it ranks
 * listings by seller rating instead. Each early exit still returns a successful result with an
 * empty recommendation list.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Common.Exceptions;
using NorraTia.Application.DTOs.Wishlist;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Services;
using NorraTia.SharedKernel;
using Azure.AI.OpenAI;
using OpenAI.Chat;

namespace NorraTia.Application.Commands.Wishlist;

/// <summary>
/// Handler for generating REAL product recommendations by:
/// 1. Analyzing user's collection patterns
/// 2. Searching eBay for actual products matching their collection
/// 3. Using AI to create recommendations based on real products only
/// </summary>
public class GenerateRealProductRecommendationsCommandHandler :
    ICommandHandler<GenerateRealProductRecommendationsCommand, Result<GenerateWishlistRecommendationsResultDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly IEbayBrowseApiService _ebayBrowseApiService;
    private readonly AzureOpenAIClient _openAIClient;
    private readonly IConfiguration _configuration;
    private readonly ILogger<GenerateRealProductRecommendationsCommandHandler> _logger;
    /// <summary>
    /// Chat deployment name, read once at construction with a fallback when the configuration key
    /// is absent; CallOpenAIAsync uses it both to get the chat client and to build the request
    /// options.
    /// </summary>
    private readonly string _deploymentName;

    public GenerateRealProductRecommendationsCommandHandler(
        IApplicationDbContext context,
        IEbayBrowseApiService ebayBrowseApiService,
        AzureOpenAIClient openAIClient,
        IConfiguration configuration,
        ILogger<GenerateRealProductRecommendationsCommandHandler> logger)
    {
        _context = context;
        _ebayBrowseApiService = ebayBrowseApiService;
        _openAIClient = openAIClient;
        _configuration = configuration;
        _logger = logger;
        _deploymentName = configuration["AzureOpenAI:DeploymentName"] ?? "gpt-4o";
    }

    /// <summary>
    /// Runs the steps strictly in order, because each one feeds the next: the analysis shapes the
    /// queries, the queries yield the listings, and only the filtered listings reach the AI. Null
    /// or empty preference lists count as not given.
    /// </summary>
    public async Task<Result<GenerateWishlistRecommendationsResultDto>> HandleAsync(
        GenerateRealProductRecommendationsCommand command,
        CancellationToken cancellationToken = default)
    {
        // Step 1: Get collection items to analyze
        var collectionItems = await _context.RollingStocks
            .Where(r => r.OrganizationId == command.OrganizationId && r.DeletedAt == null)
            .Select(r => new CollectionItemSummary
            {
                Type = r.Type.ToString(),
                RoadName = r.RoadName,
                Scale = r.Scale,
                Manufacturer = r.Manufacturer,
                ReportingMark = r.ReportingMark
            })
            .Take(100)
            .ToListAsync(cancellationToken);

        // Check if we have enough data to analyze
        var hasUserCriteria = !string.IsNullOrEmpty(command.Scale) ||
                              (command.PreferredManufacturers?.Any() ?? false) ||
                              (command.PreferredRoadNames?.Any() ?? false);

        // With nothing stored and no scale, manufacturer or road name supplied, there is nothing
        // to build queries from, so the handler stops before any eBay call.
        if (!collectionItems.Any() && !hasUserCriteria)
        {
            _logger.LogInformation("No collection items and no user criteria provided, returning empty results");
            return Result<GenerateWishlistRecommendationsResultDto>.Success(
                new GenerateWishlistRecommendationsResultDto
                {
                    Recommendations = new List<WishlistRecommendationDto>(),
                    TotalCollectionItems = 0,
                    GeneratedAt = DateTime.UtcNow
                });
        }

        _logger.LogInformation(
            "Analyzing collection of {Count} items for real product recommendations (user criteria provided: {HasCriteria})",
            collectionItems.Count,
            hasUserCriteria);

        // Step 2: Analyze collection to understand preferences
        var analyzer = new CollectionPatternAnalyzer();
        var analysis = analyzer.Analyze(collectionItems);

        // Override analysis results with user-specified criteria if provided
        if (!string.IsNullOrEmpty(command.Scale))
        {
            // Each override replaces the analyzed value outright rather than merging with it, so
            // one preferred road name narrows every road-based query and the prompt's road list to
            // that single name.
            analysis.PrimaryScale = command.Scale;
        }

        if (command.PreferredManufacturers?.Any() == true)
        {
            analysis.TopManufacturers = command.PreferredManufacturers;
        }

        if (command.PreferredRoadNames?.Any() == true)
        {
            analysis.TopRoadNames = command.PreferredRoadNames;
        }

        _logger.LogInformation(
            "Collection analysis (with overrides): Scale={Scale}, Top Roads={Roads}, Manufacturers={Manufacturers}",
            analysis.PrimaryScale,
            string.Join(", ", analysis.TopRoadNames.Take(5)),
            string.Join(", ", analysis.TopManufacturers.Take(5)));

        // Step 3: Search eBay for products matching collection patterns
        var searchQueries = BuildSearchQueries(analysis, command);
        var realProducts = new List<ProductSourceDto>();
        var searchedQueries = new List<string>();

        // Only the first six of the up to ten built queries run, each asking for 10 listings, so
        // at most 60 listings are gathered before deduplication. A query that returns nothing is
        // not recorded in searchedQueries.
        foreach (var query in searchQueries.Take(6)) // Limit to 6 eBay searches for comprehensive coverage
        {
            try
            {
                var products = await _ebayBrowseApiService.SearchCurrentListingsAsync(query, 10, cancellationToken);
                if (products.Any())
                {
                    realProducts.AddRange(products);
                    searchedQueries.Add(query);
                    _logger.LogInformation("eBay search '{Query}' returned {Count} products", query, products.Count);
                }
            }
            catch (Exception ex)
            {
                // A failed search is logged and skipped so the remaining queries still run. The
                // 100 ms pause after every query, failed or not, spaces out the calls; since it
                // gets the cancellation token, cancelling during the pause ends the handler with
                // an exception.
                _logger.LogWarning(ex, "eBay search failed for query: {Query}", query);
            }

            // Rate limiting delay
            await Task.Delay(100, cancellationToken);
        }

        // Step 4: Deduplicate and filter
        if (!realProducts.Any())
        {
            _logger.LogWarning("No real products found from eBay searches");
            return Result<GenerateWishlistRecommendationsResultDto>.Success(
                new GenerateWishlistRecommendationsResultDto
                {
                    Recommendations = new List<WishlistRecommendationDto>(),
                    TotalCollectionItems = collectionItems.Count,
                    GeneratedAt = DateTime.UtcNow
                });
        }

        // A listing returned by several queries shares one ProductUrl; grouping keeps its first
        // copy, so the list stays in search order, which decides which listings fall inside the 50
        // later sent to the AI.
        realProducts = realProducts
            .GroupBy(p => p.ProductUrl)
            .Select(g => g.First())
            .ToList();

        // Apply filters from command
        if (command.MaxPricePerItem.HasValue)
        {
            // The cap is inclusive: with MaxPricePerItem 50, a listing priced exactly 50.00 stays.
            realProducts = realProducts
                .Where(p => p.Price <= command.MaxPricePerItem.Value)
                .ToList();
            _logger.LogInformation("Filtered to {Count} products under ${Max}",
                realProducts.Count, command.MaxPricePerItem.Value);
        }

        // An unrecognized MinCondition leaves the list unchanged; the ranking rules are in
        // FilterByCondition.
        if (!string.IsNullOrEmpty(command.MinCondition))
        {
            // Filter by condition (NEW > LIKE_NEW > VERY_GOOD > GOOD)
            realProducts = FilterByCondition(realProducts, command.MinCondition);
        }

        // The filters can empty a non-empty search result, so this second check keeps the AI call
        // from running with no products.
        if (!realProducts.Any())
        {
            _logger.LogWarning("No products remaining after applying filters");
            return Result<GenerateWishlistRecommendationsResultDto>.Success(
                new GenerateWishlistRecommendationsResultDto
                {
                    Recommendations = new List<WishlistRecommendationDto>(),
                    TotalCollectionItems = collectionItems.Count,
                    GeneratedAt = DateTime.UtcNow
                });
        }

        _logger.LogInformation("Found {Count} unique real products from eBay after filtering", realProducts.Count);

        // Step 5: Use AI to rank and select the best matches from real products
        var recommendations = await RankProductsWithAI(
            realProducts,
            analysis,
            command,
            cancellationToken);

        return Result<GenerateWishlistRecommendationsResultDto>.Success(
            new GenerateWishlistRecommendationsResultDto
            {
                Recommendations = recommendations,
                TotalCollectionItems = collectionItems.Count,
                GeneratedAt = DateTime.UtcNow
            });
    }

    /// <summary>
    /// Sends at most the first 50 listings to the model, numbered from 1, along with the profile,
    /// the focus and item-type wording, and the budget. Returns at most MaxRecommendations items,
    /// from the model when its call and parsing succeed, otherwise from a rating-based fallback.
    /// </summary>
    private async Task<List<WishlistRecommendationDto>> RankProductsWithAI(
        List<ProductSourceDto> realProducts,
        CollectionAnalysisResult analysis,
        GenerateRealProductRecommendationsCommand command,
        CancellationToken cancellationToken)
    {
        // Limit to top 50 products to avoid token overflow and reduce costs
        var productsToRank = realProducts.Take(50).Select((p, index) => new
        {
            ProductId = index + 1,
            Title = p.Title,
            Price = p.Price,
            Condition = p.Condition,
            SellerRating = p.SellerRating,
            ProductUrl = p.ProductUrl
        }).ToList();

        // Build focus-specific prompt sections
        var focusPrompt = command.Focus switch
        {
            RecommendationFocus.CompleteConsists =>
                "Focus on cars that would complete consists for existing locomotives. Look for matching road names and eras.",
            RecommendationFocus.ExpandRailroads =>
                "Focus on items from railroads NOT in their current collection to help them expand into new territories.",
            RecommendationFocus.RareCollectibles =>
                "Focus on rare, limited edition, or collectible items that would add significant value to the collection.",
            RecommendationFocus.BestValue =>
                "Focus on items with the best value - good quality at reasonable prices, strong seller ratings.",
            _ => "Focus on filling gaps in their collection - item types they have few of or road names they're underrepresented in."
        };

        var typePrompt = command.ItemType switch
        {
            RecommendationItemType.LocomotivesOnly => "Only recommend locomotives, NO freight or passenger cars.",
            RecommendationItemType.RollingStockOnly => "Only recommend rolling stock (freight cars, passenger cars), NO locomotives.",
            _ => "Consider both locomotives and rolling stock."
        };

        // Doubled braces in this verbatim interpolated string come out as single braces, so the
        // model sees a literal JSON example. The budget line becomes empty when no price cap is
        // set, and the profile and example scale fall back to HO when no primary scale is known.
        var prompt = $@"You are helping a model railroad collector choose items to add to their wishlist.

COLLECTOR'S PROFILE:
- Scale: {analysis.PrimaryScale ?? "HO"}
- Top Railroads: {string.Join(", ", analysis.TopRoadNames)}
- Preferred Manufacturers: {string.Join(", ", analysis.TopManufacturers)}
- Collection Size: {analysis.TotalItems} items
- Current Item Types: {string.Join(", ", analysis.ItemTypeBreakdown.Select(kv => $"{kv.Key}:{kv.Value}"))}

USER'S FOCUS: {focusPrompt}

ITEM TYPE PREFERENCE: {typePrompt}

{(command.MaxPricePerItem.HasValue ? $"BUDGET: Maximum ${command.MaxPricePerItem.Value} per item" : "")}

AVAILABLE REAL PRODUCTS (currently for sale on eBay):
{JsonSerializer.Serialize(productsToRank, new JsonSerializerOptions { WriteIndented = true })}

Select the TOP {command.MaxRecommendations} products that would best complement this collector's collection based on their focus area.

Prioritize:
1. Match the user's FOCUS area: {command.Focus}
2. Products matching their top railroads ({string.Join(", ", analysis.TopRoadNames.Take(3))})
3. Products in their scale ({analysis.PrimaryScale})
4. Products from preferred manufacturers if possible
5. Good seller ratings (above 95%)
6. {(command.MaxPricePerItem.HasValue ? $"Stay within ${command.MaxPricePerItem.Value} budget" : "Reasonable prices for the item type")}

Return ONLY a JSON array (no markdown, no explanation) with this exact format:
[
  {{
    ""ProductId"": 1,
    ""Name"": ""Exact product title from the list"",
    ""Manufacturer"": ""Extract manufacturer from title or say Unknown"",
    ""ModelNumber"": null,
    ""Scale"": ""{analysis.PrimaryScale ?? "HO"}"",
    ""EstimatedPrice"": 149.99,
    ""Reason"": ""Why this fits their collection (mention road name match, missing car type, etc.)"",
    ""ConfidenceScore"": 85,
    ""ProductUrl"": ""url from the product""
  }}
]

IMPORTANT: Only select from the provided product list. Use exact prices and titles from the list.";

        try
        {
            var recommendations = await CallOpenAIAsync(prompt, cancellationToken);

            // Map product URLs back to verified products
            foreach (var rec in recommendations)
            {
                // The model's ProductId is not used for matching; a pick is tied to a listing by
                // exact URL or exact title, searched across all filtered listings. A match gets
                // the listing's URL and image and is marked verified; a pick matching neither
                // keeps whatever the model returned for those fields.
                var matchingProduct = realProducts.FirstOrDefault(p =>
                    p.ProductUrl == rec.ProductUrl ||
                    p.Title == rec.Name);

                if (matchingProduct != null)
                {
                    rec.ProductUrl = matchingProduct.ProductUrl;
                    rec.ImageUrl = matchingProduct.ImageUrl;
                    rec.IsVerified = true;
                }
            }

            // Return requested number of items
            return recommendations.Take(command.MaxRecommendations).ToList();
        }
        catch (Exception ex)
        {
            // Any exception from the call, JSON parsing included, lands here. The fallback sorts
            // every filtered listing, not just the first 50, by seller rating with a missing
            // rating counted as 0, then by lower price; ratings 99 and 99 at prices 40 and 25 put
            // the 25 listing first. Each gets a fixed confidence of 70.
            _logger.LogError(ex, "AI ranking failed, returning top products by seller rating");

            // Fallback: return top products by seller rating
            return realProducts
                .OrderByDescending(p => p.SellerRating ?? 0)
                .ThenBy(p => p.Price)
                .Take(command.MaxRecommendations)
                .Select(p => new WishlistRecommendationDto
                {
                    Name = p.Title,
                    Manufacturer = ExtractManufacturer(p.Title),
                    ModelNumber = null,
                    Scale = analysis.PrimaryScale ?? "HO",
                    EstimatedPrice = p.Price,
                    Reason = $"Matches your collection patterns. Seller rating: {p.SellerRating}%",
                    ConfidenceScore = 70,
                    ProductUrl = p.ProductUrl,
                    ImageUrl = p.ImageUrl,
                    IsVerified = true
                })
                .ToList();
        }
    }

    /// <summary>
    /// Returns the first name from the fixed array that appears anywhere in the title, ignoring
    /// case, so array order decides ties: a title containing both "Atlas" and "Kato" yields "Kato"
    /// because Kato comes earlier in the array. Returns "Unknown" when none match.
    /// </summary>
    private string ExtractManufacturer(string title)
    {
        var knownManufacturers = new[] { "Athearn", "Walthers", "Kato", "Broadway Limited",
            "ScaleTrains", "Atlas", "Bachmann", "Rapido", "MTH", "Lionel" };

        foreach (var mfg in knownManufacturers)
        {
            if (title.Contains(mfg, StringComparison.OrdinalIgnoreCase))
                return mfg;
        }

        return "Unknown";
    }

    /// <summary>
    /// Sends a system message plus the prompt as one chat completion and parses the reply as a list
    /// of recommendations. Exceptions are not caught here; RankProductsWithAI depends on them to
    /// switch to its fallback.
    /// </summary>
    private async Task<List<WishlistRecommendationDto>> CallOpenAIAsync(
        string prompt,
        CancellationToken cancellationToken)
    {
        var chatClient = _openAIClient.GetChatClient(_deploymentName);

        var messages = new List<ChatMessage>
        {
            new SystemChatMessage("You are a model railroad expert helping collectors expand their collections with REAL, currently available products. Return only valid JSON arrays."),
            new UserChatMessage(prompt)
        };

        var options = AzureOpenAIHelper.CreateChatOptions(
            deploymentName: _deploymentName,
            temperature: 0.2f, // Lower temperature for more consistent, factual responses
            maxTokens: 6000);

        _logger.LogInformation("Calling Azure OpenAI SDK for product ranking");

        var response = await chatClient.CompleteChatAsync(messages, options, cancellationToken);
        // Only the first content part of the reply is read as its text.
        var content = response.Value.Content[0].Text;

        if (string.IsNullOrWhiteSpace(content))
        {
            return new List<WishlistRecommendationDto>();
        }

        // Parse JSON response
        content = content.Trim();
        // Strips a markdown code fence around the JSON: a reply "```json\n[...]\n```" loses its
        // 7-character opening marker here and its 3-character closing marker below, and the final
        // Trim leaves "[...]". A bare "```" opening is removed by the next check.
        if (content.StartsWith("```json"))
        {
            content = content.Substring(7);
        }
        if (content.StartsWith("```"))
        {
            content = content.Substring(3);
        }
        if (content.EndsWith("```"))
        {
            content = content.Substring(0, content.Length - 3);
        }
        content = content.Trim();

        var jsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        // Property names are matched to the DTO case-insensitively. Malformed JSON throws, which
        // the caller catches; a literal null reply deserializes to null and is turned into an
        // empty list below.
        var recommendations = JsonSerializer.Deserialize<List<WishlistRecommendationDto>>(content, jsonOptions);

        _logger.LogInformation("Azure OpenAI returned {Count} ranked recommendations", recommendations?.Count ?? 0);
        return recommendations ?? new List<WishlistRecommendationDto>();
    }

    /// <summary>
    /// Builds queries as scale, the word "scale", then a focus-specific term, with HO when no scale
    /// is known. Example: focus FillGaps, road names Santa Fe and Conrail, manufacturers Kato and
    /// Atlas, RollingStockOnly gives four focus queries plus "HO scale freight car" and "HO scale
    /// passenger car", six in all. Duplicates are removed with case-sensitive comparison, then at
    /// most ten are kept.
    /// </summary>
    private List<string> BuildSearchQueries(CollectionAnalysisResult analysis, GenerateRealProductRecommendationsCommand command)
    {
        var queries = new List<string>();

        // Base scale
        var scale = analysis.PrimaryScale ?? "HO";

        // Build queries based on focus area
        switch (command.Focus)
        {
            case RecommendationFocus.CompleteConsists:
                // Search for specific road names in their collection
                foreach (var roadName in analysis.TopRoadNames.Take(3))
                {
                    // With LocomotivesOnly this focus adds no queries, leaving only the two
                    // locomotive queries appended below.
                    if (command.ItemType != RecommendationItemType.LocomotivesOnly)
                    {
                        queries.Add($"{scale} scale {roadName} freight car");
                        queries.Add($"{scale} scale {roadName} boxcar");
                    }
                }
                break;

            case RecommendationFocus.ExpandRailroads:
                // Search for railroads NOT in their collection
                var topRailroads = new[] { "Santa Fe", "Union Pacific", "Burlington Northern", "Norfolk Southern", "CSX", "BNSF" };
                // Keeps the fixed railroads absent from the top road names, ignoring case, in
                // array order; with top roads Union Pacific and CSX this picks Santa Fe,
                // Burlington Northern and Norfolk Southern, giving six queries.
                foreach (var railroad in topRailroads.Except(analysis.TopRoadNames, StringComparer.OrdinalIgnoreCase).Take(3))
                {
                    queries.Add($"{scale} scale {railroad} locomotive");
                    queries.Add($"{scale} scale {railroad} freight car");
                }
                break;

            case RecommendationFocus.RareCollectibles:
                queries.Add($"{scale} scale brass locomotive");
                queries.Add($"{scale} scale limited edition");
                queries.Add($"{scale} scale collector series");
                break;

            case RecommendationFocus.BestValue:
                // Common budget options
                queries.Add($"{scale} scale Athearn");
                queries.Add($"{scale} scale Atlas");
                queries.Add($"{scale} scale lot");
                break;

            // Handles FillGaps and any other Focus value; with no road names or manufacturers in
            // the analysis this branch adds nothing.
            default:
                // FillGaps - standard matching
                foreach (var road in analysis.TopRoadNames.Take(2))
                {
                    queries.Add($"{scale} scale {road}");
                }
                foreach (var mfg in analysis.TopManufacturers.Take(2))
                {
                    queries.Add($"{scale} scale {mfg}");
                }
                break;
        }

        // Add item type filters
        if (command.ItemType == RecommendationItemType.LocomotivesOnly)
        {
            // These item-type queries are appended after the focus queries, so when a focus branch
            // already produced six they fall beyond the six searches HandleAsync runs.
            queries.Add($"{scale} scale locomotive diesel");
            queries.Add($"{scale} scale locomotive steam");
        }
        else if (command.ItemType == RecommendationItemType.RollingStockOnly)
        {
            queries.Add($"{scale} scale freight car");
            queries.Add($"{scale} scale passenger car");
        }

        return queries.Distinct().Take(10).ToList();
    }

    /// <summary>
    /// Ranks conditions from 1 (best) to 4, with several spellings sharing a rank, and keeps
    /// listings at least as good as the minimum. With minCondition "VERY_GOOD" (rank 3), "Like New"
    /// (rank 2) stays, "GOOD" (rank 4) is dropped, and a missing condition is dropped.
    /// </summary>
    private List<ProductSourceDto> FilterByCondition(List<ProductSourceDto> products, string minCondition)
    {
        var conditionRank = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { "NEW", 1 },
            { "Brand New", 1 },
            { "LIKE_NEW", 2 },
            { "Like New", 2 },
            { "Excellent", 2 },
            { "VERY_GOOD", 3 },
            { "Very Good", 3 },
            { "GOOD", 4 }
        };

        if (!conditionRank.TryGetValue(minCondition, out var minRank))
            return products; // Unknown condition, don't filter

        return products.Where(p =>
        {
            if (string.IsNullOrEmpty(p.Condition))
                return false; // No condition specified, exclude it

            // A listing whose condition is not in the table is kept, because the TryGetValue
            // failure short-circuits to true; for example a "Used" listing survives any minimum.
            return !conditionRank.TryGetValue(p.Condition, out var rank) || rank <= minRank;
        }).ToList();
    }
}
