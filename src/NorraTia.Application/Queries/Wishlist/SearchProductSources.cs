/*
 * Finds where a product can be bought. It builds one search string from the request, fetches
 * current listings through the eBay browse service, and filters and sorts those listings. It then
 * appends search links for a fixed retailer list and summarizes prices and conditions.
 * SearchProductSourcesQuery carries the criteria and options, and SearchProductSourcesQueryHandler
 * keeps the retailer list in a static field shared by all its instances. A failed eBay call is
 * logged and recorded in Errors rather than thrown, so links and statistics are still returned;
 * the only Failure result is for empty criteria.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Wishlist;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;
using System.Diagnostics;

namespace NorraTia.Application.Queries.Wishlist;

/// <summary>
/// Query to search for a product across multiple sources (eBay, retailers, etc.)
/// </summary>
public class SearchProductSourcesQuery : IQuery<Result<SearchProductSourcesResultDto>>
{
    /// <summary>
    /// Product name to search for
    /// </summary>
    public string? ProductName { get; set; }

    /// <summary>
    /// Manufacturer name
    /// </summary>
    public string? Manufacturer { get; set; }

    /// <summary>
    /// Model number (helps narrow search)
    /// </summary>
    public string? ModelNumber { get; set; }

    /// <summary>
    /// Scale filter (HO, N, O, S, etc.)
    /// </summary>
    public string? Scale { get; set; }

    /// <summary>
    /// Maximum price filter (optional)
    /// </summary>
    public decimal? MaxPrice { get; set; }

    /// <summary>
    /// Minimum price filter (optional)
    /// </summary>
    public decimal? MinPrice { get; set; }

    /// <summary>
    /// Maximum results per source (default: 10)
    /// </summary>
    public int MaxResultsPerSource { get; set; } = 10;

    /// <summary>
    /// Include eBay used listings? (default: true)
    /// </summary>
    public bool IncludeUsedListings { get; set; } = true;

    /// <summary>
    /// Include eBay new listings? (default: true)
    /// </summary>
    public bool IncludeNewListings { get; set; } = true;

    /// <summary>
    /// Include known retailer search links? (default: true)
    /// </summary>
    public bool IncludeKnownRetailers { get; set; } = true;
}

public class SearchProductSourcesQueryHandler : IQueryHandler<SearchProductSourcesQuery, Result<SearchProductSourcesResultDto>>
{
    private readonly IEbayBrowseApiService _ebayBrowseApiService;
    private readonly ILogger<SearchProductSourcesQueryHandler> _logger;

    // Known model railroad retailers
    private static readonly List<KnownRetailerDto> KnownRetailers = new()
    {
        new KnownRetailerDto
        {
            // HandleAsync replaces the {query} placeholder in each SearchUrlTemplate with the
            // escaped search string. A template without that placeholder would produce a link that
            // ignores the search.
            Name = "ModelTrainStuff",
            WebsiteUrl = "https://www.modeltrainstuff.com",
            SearchUrlTemplate = "https://www.modeltrainstuff.com/search?q={query}",
            Description = "Wide selection across all scales",
            SpecializedIn = new[] { "HO", "N", "O", "All Manufacturers" },
            HasOnlineInventory = true,
            OffersPreorders = true
        },
        new KnownRetailerDto
        {
            Name = "Trainz",
            WebsiteUrl = "https://www.trainz.com",
            SearchUrlTemplate = "https://www.trainz.com/search?q={query}",
            Description = "New and used trains, consignment service",
            SpecializedIn = new[] { "HO", "N", "O", "G", "Used Market" },
            HasOnlineInventory = true,
            OffersPreorders = false
        },
        new KnownRetailerDto
        {
            Name = "TrainWorld",
            WebsiteUrl = "https://www.trainworld.com",
            SearchUrlTemplate = "https://www.trainworld.com/catalogsearch/result/?q={query}",
            Description = "Large retailer with competitive pricing",
            SpecializedIn = new[] { "HO", "N", "O", "All Manufacturers" },
            HasOnlineInventory = true,
            OffersPreorders = true
        },
        new KnownRetailerDto
        {
            Name = "Lombard Hobbies",
            WebsiteUrl = "https://www.lombardhobby.com",
            SearchUrlTemplate = "https://www.lombardhobby.com/shop/search?q={query}",
            Description = "Excellent customer service, preorder specialists",
            SpecializedIn = new[] { "HO", "N", "Atlas", "Kato", "ScaleTrains" },
            HasOnlineInventory = true,
            OffersPreorders = true
        },
        new KnownRetailerDto
        {
            Name = "Blue Ridge Hobbies",
            WebsiteUrl = "https://www.blueridgehobbies.com",
            SearchUrlTemplate = "https://www.blueridgehobbies.com/catalogsearch/result/?q={query}",
            Description = "Family-owned hobby shop with large inventory",
            SpecializedIn = new[] { "HO", "N", "Athearn", "Walthers" },
            HasOnlineInventory = true,
            OffersPreorders = true
        },
        new KnownRetailerDto
        {
            Name = "Walthers",
            WebsiteUrl = "https://www.walthers.com",
            SearchUrlTemplate = "https://www.walthers.com/exec/search?q={query}",
            Description = "Major distributor with 200K+ SKUs",
            SpecializedIn = new[] { "HO", "N", "O", "All Scales", "Distributor" },
            HasOnlineInventory = true,
            OffersPreorders = true
        },
        new KnownRetailerDto
        {
            Name = "eBay Model Trains",
            WebsiteUrl = "https://www.ebay.com/b/Model-Railroads-Trains/180250/bn_1854653",
            SearchUrlTemplate = "https://www.ebay.com/sch/i.html?_nkw={query}&_sacat=180250",
            Description = "2M+ listings, new and used",
            SpecializedIn = new[] { "All Scales", "Used", "Rare Items", "Collectibles" },
            HasOnlineInventory = true,
            OffersPreorders = false
        },
        new KnownRetailerDto
        {
            Name = "Amazon Model Trains",
            WebsiteUrl = "https://www.amazon.com/s?k=model+trains",
            SearchUrlTemplate = "https://www.amazon.com/s?k={query}+model+train",
            Description = "Fast shipping with Prime",
            SpecializedIn = new[] { "HO", "N", "Starter Sets", "Accessories" },
            HasOnlineInventory = true,
            OffersPreorders = true
        }
    };

    public SearchProductSourcesQueryHandler(
        IEbayBrowseApiService ebayBrowseApiService,
        ILogger<SearchProductSourcesQueryHandler> logger)
    {
        _ebayBrowseApiService = ebayBrowseApiService;
        _logger = logger;
    }

    public async Task<Result<SearchProductSourcesResultDto>> HandleAsync(
        SearchProductSourcesQuery request,
        CancellationToken cancellationToken)
    {
        // The stopwatch stops after the statistics are computed. SearchDuration therefore covers
        // query building, the eBay call, filtering, link building and the statistics, but not the
        // final field assignments.
        var stopwatch = Stopwatch.StartNew();
        var result = new SearchProductSourcesResultDto();

        var allSources = new List<ProductSourceDto>();
        var sourcesSearched = new List<string>();
        var errors = new List<string>();

        // Build search query string
        var queryParts = new List<string>();
        // Parts join in a fixed order (manufacturer, model number, product name, scale), separated
        // by single spaces. For example, Manufacturer "M1", ProductName "GP38" and Scale "HO" give
        // "M1 GP38 HO". Blank or whitespace-only fields are left out.
        if (!string.IsNullOrWhiteSpace(request.Manufacturer))
            queryParts.Add(request.Manufacturer);
        if (!string.IsNullOrWhiteSpace(request.ModelNumber))
            queryParts.Add(request.ModelNumber);
        if (!string.IsNullOrWhiteSpace(request.ProductName))
            queryParts.Add(request.ProductName);
        if (!string.IsNullOrWhiteSpace(request.Scale))
            queryParts.Add(request.Scale);

        var searchQuery = string.Join(" ", queryParts);

        // When every field is blank, the joined string is empty and the handler stops before any
        // source is called.
        if (string.IsNullOrWhiteSpace(searchQuery))
        {
            return Result<SearchProductSourcesResultDto>.Failure("No search criteria provided");
        }

        result.SearchQuery = searchQuery;

        _logger.LogInformation("Searching product sources for: {Query}", searchQuery);

        // Search using eBay Browse API
        try
        {
            // The source is recorded before the call, so it counts as searched even if the call
            // throws. The Success formula below compares this list with the errors list.
            sourcesSearched.Add("eBay Browse API");
            var browseResults = await _ebayBrowseApiService.SearchCurrentListingsAsync(
                searchQuery,
                request.MaxResultsPerSource,
                cancellationToken);

            if (browseResults.Any())
            {
                allSources.AddRange(browseResults);
                _logger.LogInformation("eBay Browse API returned {Count} current listings", browseResults.Count);
            }
            else
            {
                _logger.LogInformation("eBay Browse API returned 0 results for '{Query}'", searchQuery);
            }
        }
        catch (Exception ex)
        {
            // Any exception is caught here, including cancellation. Its message goes into Errors,
            // and the handler continues with no results from this source.
            _logger.LogError(ex, "eBay Browse API search failed");
            errors.Add($"eBay Browse API: {ex.Message}");
        }

        // Apply price filters
        if (request.MinPrice.HasValue)
        {
            // Both bounds are inclusive: MinPrice 20 with MaxPrice 50 keeps listings priced from
            // 20 to 50. These filters touch only eBay listings, because the retailer links, priced
            // 0, are appended afterwards.
            allSources = allSources.Where(s => s.Price >= request.MinPrice.Value).ToList();
        }

        if (request.MaxPrice.HasValue)
        {
            allSources = allSources.Where(s => s.Price <= request.MaxPrice.Value).ToList();
        }

        // Filter by condition type
        if (!request.IncludeUsedListings)
        {
            // A listing is kept only when Condition is non-null and does not contain "Used" in any
            // case; "Pre-owned" is removed by its exact check. For a null Condition the
            // null-conditional gives null, which is not equal to false, so listings without a
            // condition are dropped as well.
            allSources = allSources.Where(s =>
                s.Condition != "Used" &&
                s.Condition != "Pre-owned" &&
                s.Condition?.Contains("Used", StringComparison.OrdinalIgnoreCase) == false).ToList();
        }

        if (!request.IncludeNewListings)
        {
            // New listings are removed by the same pattern, and null conditions are dropped here
            // too. Because the test is a substring match, a condition such as "Like New" also
            // counts as new and is removed.
            allSources = allSources.Where(s =>
                s.Condition != "New" &&
                s.Condition?.Contains("New", StringComparison.OrdinalIgnoreCase) == false).ToList();
        }

        // Sort by price (lowest first), then by seller rating
        allSources = allSources
            .OrderBy(s => s.Price)
            .ThenByDescending(s => s.SellerRating ?? 0)
            .ToList();

        // Add known retailer search links (optional - these are just links to search, not scraped results)
        if (request.IncludeKnownRetailers)
        {
            // The listings are already ordered cheapest first, with equal prices ordered by higher
            // seller rating and a missing rating treated as 0. Links added here follow all the
            // listings, in the retailer list's order. The query is percent-encoded once for every
            // template: "M1 GP38 HO" becomes "M1%20GP38%20HO".
            var encodedQuery = Uri.EscapeDataString(searchQuery);

            foreach (var retailer in KnownRetailers)
            {
                // A retailer with a null or empty template is skipped instead of producing a link
                // without a search.
                if (string.IsNullOrEmpty(retailer.SearchUrlTemplate))
                    continue;

                var searchUrl = retailer.SearchUrlTemplate.Replace("{query}", encodedQuery);

                // Price 0 marks the entry as a link rather than a listing. That keeps it out of
                // the price statistics and out of TotalListingsFound.
                allSources.Add(new ProductSourceDto
                {
                    SourceName = retailer.Name,
                    SourceType = "Retailer",
                    ProductUrl = searchUrl,
                    Title = $"Search {retailer.Name}",
                    Price = 0, // No price - this is just a search link
                    Currency = "USD",
                    InStock = true,
                    IsAffiliate = false,
                    FetchedAt = DateTime.UtcNow,
                    RelevanceScore = 50 // Medium relevance
                });
            }
        }

        // Calculate statistics based on pricing guidance
        var pricedSources = allSources.Where(s => s.Price > 0).ToList();
        // Only entries with a positive price count, so retailer links and any zero-priced listings
        // are excluded. With none left, the three price fields keep their defaults. For example,
        // prices 10, 20 and 25 average 18.333…, which is stored as 18.33.
        if (pricedSources.Any())
        {
            result.LowestPrice = pricedSources.Min(s => s.Price);
            result.HighestPrice = pricedSources.Max(s => s.Price);
            result.AveragePrice = Math.Round(pricedSources.Average(s => s.Price), 2);
        }

        // Count new vs used
        result.NewListingsCount = allSources.Count(s =>
            s.Condition?.Contains("New", StringComparison.OrdinalIgnoreCase) == true);
        // Counts use substring matches, so a condition such as "Used - like new" is counted in
        // both NewListingsCount and UsedListingsCount.
        result.UsedListingsCount = allSources.Count(s =>
            s.Condition?.Contains("Used", StringComparison.OrdinalIgnoreCase) == true ||
            s.Condition?.Contains("Pre-owned", StringComparison.OrdinalIgnoreCase) == true ||
            s.Condition?.Contains("Refurbished", StringComparison.OrdinalIgnoreCase) == true);

        stopwatch.Stop();

        // Success is true when any entry exists (links included) or when at least one source did
        // not fail. If the single eBay source fails, errors and searched are both 1, so Success
        // depends on whether retailer links were added. The outer Result is successful either way.
        result.Success = allSources.Any() || errors.Count < sourcesSearched.Count;
        result.TotalSourcesSearched = sourcesSearched.Count;
        // This counts priced entries only, while Sources also holds the retailer links.
        result.TotalListingsFound = pricedSources.Count;
        result.Sources = allSources;
        result.SourcesSearched = sourcesSearched;
        result.Errors = errors;
        result.SearchedAt = DateTime.UtcNow;
        result.SearchDuration = stopwatch.Elapsed;

        _logger.LogInformation(
            "Product source search completed in {Duration}ms. Found {Count} listings from {Sources} sources",
            stopwatch.ElapsedMilliseconds,
            result.TotalListingsFound,
            result.TotalSourcesSearched);

        return Result<SearchProductSourcesResultDto>.Success(result);
    }
}
