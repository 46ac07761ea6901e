/*
 * Drives the eBay product-source search and item lookup through a fake handler that answers only
 * URLs registered in a dictionary, returns 404 for any other, and logs method, URL and
 * Authorization header. The search test runs two queries to check listing mapping, price and
 * condition totals and the used-listing filter. The other tests check that missing credentials
 * stop the search before any request, and that lookup by item page URL finds or misses an item.
 */
using System.Net;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using NorraTia.Application.DataPipeline.Configuration;
using NorraTia.Application.Queries.Wishlist;
using NorraTia.Infrastructure.Services;

namespace NorraTia.Tests.Infrastructure;

/// <summary>
/// The product-source search through the eBay Browse API client, eBay answered by the test's own
/// handler.
/// </summary>
public class EbayBrowseApiServiceTests
{
    private sealed class Handler(Dictionary<string, string> answers) : HttpMessageHandler, IHttpClientFactory
    {
        public readonly List<string> Requested = [];

        public HttpClient CreateClient(string name) => new(this, disposeHandler: false);

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The raw URL text is the dictionary key, so registered URLs must match the encoding
            // the service sends, such as %20 in the query.
            var url = request.RequestUri!.OriginalString;
            Requested.Add($"{request.Method} {url} {request.Headers.Authorization}");
            return Task.FromResult(answers.TryGetValue(url, out var json)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
        }
    }

    private const string TokenUrl = "https://api.ebay.com/identity/v1/oauth2/token";

    /// <summary>
    /// Defaults supply both credentials; an empty one is passed to reach the unconfigured path.
    /// </summary>
    private static EbayBrowseApiService Create(Handler handler, string appId = "app", string certId = "cert") =>
        new(handler, Options.Create(new EbaySettings { AppId = appId, CertId = certId }), NullLogger<EbayBrowseApiService>.Instance);

    [Fact]
    public async Task SearchProductSources_lists_live_ebay_listings_under_an_application_token_and_filters_used_ones()
    {
        // The search URL joins manufacturer, product name and scale with encoded spaces and takes
        // the limit from MaxResultsPerSource; its answer comes from a JSON file copied to the test
        // output.
        var handler = new Handler(new()
        {
            [TokenUrl] = """{"access_token":"app-token","expires_in":7200,"token_type":"Application Access Token"}""",
            ["https://api.ebay.com/buy/browse/v1/item_summary/search?q=Atlas%20GP38%20HO&limit=5"] =
                File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "Ebay", "item-summary-search.json"))
        });
        var query = new SearchProductSourcesQueryHandler(Create(handler), NullLogger<SearchProductSourcesQueryHandler>.Instance);

        var all = await query.HandleAsync(new SearchProductSourcesQuery { Manufacturer = "Atlas", ProductName = "GP38", Scale = "HO", MaxResultsPerSource = 5, IncludeKnownRetailers = false }, default);
        // The same search with used listings excluded.
        var newOnly = await query.HandleAsync(new SearchProductSourcesQuery { Manufacturer = "Atlas", ProductName = "GP38", Scale = "HO", MaxResultsPerSource = 5, IncludeKnownRetailers = false, IncludeUsedListings = false }, default);

        var listings = all.Value!.Sources;
        // An auction at 74.50 plus 12.95 shipping and a fixed-price listing at 189.99 with free
        // shipping.
        Assert.Equal(new[] { ("Auction", 74.50m, 12.95m), ("FixedPrice", 189.99m, 0m) }, listings.Select(s => (s.SourceType, s.Price, s.ShippingCost!.Value)));
        Assert.Equal((4.98m, 4123, "https://www.ebay.com/itm/256123456789"), (listings[1].SellerRating!.Value, listings[1].SellerFeedbackCount!.Value, listings[1].ProductUrl));
        // The price range spans both listings, and the counts split them into one new and one
        // used.
        Assert.Equal((74.50m, 189.99m, 1, 1), (all.Value.LowestPrice!.Value, all.Value.HighestPrice!.Value, all.Value.NewListingsCount, all.Value.UsedListingsCount));
        // With used listings excluded, only one listing remains.
        Assert.Equal("Atlas HO GP38-2 Conrail #8040 DCC Sound", Assert.Single(newOnly.Value!.Sources).Title);
        // One application token serves both searches.
        Assert.Equal(1, handler.Requested.Count(r => r.StartsWith($"POST {TokenUrl} Basic")));
        // Every search request carries that token as a bearer token.
        Assert.All(handler.Requested.Where(r => r.StartsWith("GET")), r => Assert.EndsWith("Bearer app-token", r));
    }

    [Fact]
    public async Task Without_credentials_the_search_refuses_before_any_call_and_reports_the_error()
    {
        var handler = new Handler([]);
        // An empty cert id leaves the eBay client unconfigured.
        var query = new SearchProductSourcesQueryHandler(Create(handler, certId: ""), NullLogger<SearchProductSourcesQueryHandler>.Instance);

        var result = await query.HandleAsync(new SearchProductSourcesQuery { ProductName = "GP38", IncludeKnownRetailers = false }, default);

        // The query itself returns a value; the failure is reported inside it as Success false
        // with one error.
        Assert.False(result.Value!.Success);
        Assert.Contains("not configured", Assert.Single(result.Value.Errors));
        Assert.Empty(handler.Requested);
    }

    [Fact]
    public async Task GetItemByUrl_looks_up_the_legacy_item_id_and_gives_null_for_an_unknown_item()
    {
        var handler = new Handler(new()
        {
            [TokenUrl] = """{"access_token":"app-token","expires_in":7200}""",
            ["https://api.ebay.com/buy/browse/v1/item/get_item_by_legacy_id?legacy_item_id=256123456789"] = """
                {"itemId":"v1|256123456789|0","title":"Atlas HO GP38-2 Conrail #8040","price":{"value":"189.99","currency":"USD"},"condition":"New",
                 "itemWebUrl":"https://www.ebay.com/itm/256123456789","estimatedAvailabilities":[{"estimatedAvailabilityStatus":"IN_STOCK","estimatedAvailableQuantity":3}]}
                """
        });
        var service = Create(handler);

        // The item id is the last path segment; the slug and query string are ignored.
        var item = await service.GetItemByUrlAsync("https://www.ebay.com/itm/Atlas-HO-GP38-2-Conrail/256123456789?hash=item3b9");
        // Its lookup URL is not registered, so the fake answers 404 and the service gives null.
        var unknown = await service.GetItemByUrlAsync("https://www.ebay.com/itm/111111111111");
        // A search page URL, not an item page, also gives null.
        var notAnItem = await service.GetItemByUrlAsync("https://www.ebay.com/sch/i.html?_nkw=gp38");

        // Price, available quantity and the in-stock flag come from the get_item_by_legacy_id
        // answer.
        Assert.Equal((189.99m, 3, true), (item!.Price, item.QuantityAvailable!.Value, item.InStock));
        Assert.Null(unknown);
        Assert.Null(notAnItem);
    }
}
