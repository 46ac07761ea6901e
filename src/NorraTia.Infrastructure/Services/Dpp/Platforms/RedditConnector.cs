/*
 * Wraps two Reddit HTTP APIs for one stored connection: the ads API for ads, campaigns, ad groups,
 * reports and interests, and the OAuth API for posts and subreddit search. Each public method gets
 * a current bearer token through the OAuth service and sets it on a new named HttpClient.
 * Account-scoped ads calls also look up the connection's ad account id. The request then goes out,
 * and any non-success status becomes an HttpRequestException that carries the body. Where a result
 * is expected, it is read by hand from a JsonElement. Money crosses the boundary in micro-units,
 * multiplied by 1_000_000 going out and divided coming back, and the class keeps no state between
 * calls besides the injected services.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using NorraTia.Application.DTOs.Dpp;
using NorraTia.Application.Interfaces.Dpp;
using Microsoft.Extensions.Logging;

namespace NorraTia.Infrastructure.Services.Dpp.Platforms;

/// <summary>
/// Reddit API connector for posts and ads
/// </summary>
public class RedditConnector : IRedditConnector
{
    /// <summary>
    /// Account-scoped ads endpoints are built as AdsBaseUrl/accounts/{accountId}/..., while the
    /// interests list sits directly under this root.
    /// </summary>
    private const string AdsBaseUrl = "https://ads-api.reddit.com/api/v2.0";
    /// <summary>
    /// Post submission, post lookup, post deletion and subreddit search go to this host through the
    /// client from CreateOAuthClientAsync.
    /// </summary>
    private const string OAuthBaseUrl = "https://oauth.reddit.com";

    /// <summary>
    /// Account-scoped ads calls use this service twice, once for a valid access token and once for
    /// the connection record that holds the ad account id; post and search calls only need the
    /// token.
    /// </summary>
    private readonly IDppOAuthService _oauthService;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<RedditConnector> _logger;

    /// <summary>
    /// Only stores the dependencies; no token or connection lookup happens until a method is
    /// called.
    /// </summary>
    public RedditConnector(
        IDppOAuthService oauthService,
        IHttpClientFactory httpClientFactory,
        ILogger<RedditConnector> logger)
    {
        _oauthService = oauthService;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    #region Ads

    /// <summary>
    /// Lists the ads of the connection's ad account with a single GET; no paging fields are read,
    /// so the result is whatever that one response contains.
    /// </summary>
    public async Task<List<RedditAdResponse>> GetAdsAsync(
        Guid connectionId,
        CancellationToken ct = default)
    {
        // The client is built before the account lookup, so a token is already fetched when
        // GetAccountIdAsync then throws for a connection without an ad account.
        var client = await CreateAdsClientAsync(connectionId, ct);
        var accountId = await GetAccountIdAsync(connectionId, ct);

        var url = $"{AdsBaseUrl}/accounts/{accountId}/ads";
        var response = await client.GetAsync(url, ct);
        await EnsureSuccessAsync(response, ct);

        // ReadFromJsonAsync needs a JSON body, so an empty or non-JSON success body throws
        // JsonException here instead of returning an empty list.
        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var ads = new List<RedditAdResponse>();

        // A response with no "data" property yields an empty list instead of throwing.
        if (json.TryGetProperty("data", out var data))
        {
            // EnumerateArray throws InvalidOperationException if data exists but is not an array,
            // and each element must carry an id for ParseAdResponse to succeed.
            foreach (var item in data.EnumerateArray())
            {
                ads.Add(ParseAdResponse(item));
            }
        }

        return ads;
    }

    /// <summary>
    /// Fetches a single ad; adId is placed into the path exactly as given.
    /// </summary>
    public async Task<RedditAdResponse> GetAdAsync(
        Guid connectionId,
        string adId,
        CancellationToken ct = default)
    {
        var client = await CreateAdsClientAsync(connectionId, ct);
        var accountId = await GetAccountIdAsync(connectionId, ct);

        var url = $"{AdsBaseUrl}/accounts/{accountId}/ads/{adId}";
        var response = await client.GetAsync(url, ct);
        await EnsureSuccessAsync(response, ct);

        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        // The single-ad response must contain "data"; if it does not, GetProperty throws.
        return ParseAdResponse(json.GetProperty("data"));
    }

    /// <summary>
    /// Requests an AD-level report for one ad and collapses every returned data point into one
    /// totals object through ParseMetricsResponse; Granularity is written into the query as its
    /// string form.
    /// </summary>
    public async Task<RedditMetricsResponse> GetMetricsAsync(
        Guid connectionId,
        string adId,
        RedditMetricsRequest request,
        CancellationToken ct = default)
    {
        var client = await CreateAdsClientAsync(connectionId, ct);
        var accountId = await GetAccountIdAsync(connectionId, ct);

        // Dates are formatted as yyyy-MM-dd with no time part, and the ad id is placed into the
        // query string as given.
        var url = $"{AdsBaseUrl}/accounts/{accountId}/reports?" +
            $"entity=AD&" +
            $"id={adId}&" +
            $"starts_at={request.StartDate:yyyy-MM-dd}&" +
            $"ends_at={request.EndDate:yyyy-MM-dd}&" +
            $"granularity={request.Granularity}";

        var response = await client.GetAsync(url, ct);
        await EnsureSuccessAsync(response, ct);

        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        return ParseMetricsResponse(json);
    }

    /// <summary>
    /// Creates a campaign and returns the id assigned in the response. The date formats treat T and
    /// Z as literal characters, so start and end are written in their own clock time with a Z
    /// suffix; nothing here converts them to UTC first.
    /// </summary>
    public async Task<string> CreateCampaignAsync(
        Guid connectionId,
        RedditCampaignRequest request,
        CancellationToken ct = default)
    {
        var client = await CreateAdsClientAsync(connectionId, ct);
        var accountId = await GetAccountIdAsync(connectionId, ct);

        // Budget goes out in micro-units, so a TotalBudget of 12.5 becomes 12_500_000, and the
        // cast to long drops any fraction finer than one micro-unit. A missing budget or end date
        // is still written, as null, because Serialize is called without options and keeps null
        // properties.
        var payload = new
        {
            name = request.Name,
            objective = request.Objective,
            configured_status = request.Status,
            total_budget_micro = request.TotalBudget.HasValue
                ? (long)(request.TotalBudget.Value * 1_000_000)
                : (long?)null,
            start_time = request.StartDate.ToString("yyyy-MM-ddTHH:mm:ssZ"),
            end_time = request.EndDate?.ToString("yyyy-MM-ddTHH:mm:ssZ")
        };

        // The anonymous type's property names are already snake_case and no naming policy is
        // passed, so the keys go out exactly as written.
        var content = new StringContent(
            JsonSerializer.Serialize(payload),
            Encoding.UTF8,
            "application/json");

        var url = $"{AdsBaseUrl}/accounts/{accountId}/campaigns";
        var response = await client.PostAsync(url, content, ct);
        await EnsureSuccessAsync(response, ct);

        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        // The new campaign id is read from data.id, and a response without it throws.
        var campaignId = json.GetProperty("data").GetProperty("id").GetString()!;

        _logger.LogInformation("Created Reddit campaign {CampaignId}", campaignId);
        return campaignId;
    }

    /// <summary>
    /// Changes name, status and budget of an existing campaign with PUT; the response body is never
    /// read, so success means only that the status check passed.
    /// </summary>
    public async Task UpdateCampaignAsync(
        Guid connectionId,
        string campaignId,
        RedditCampaignRequest request,
        CancellationToken ct = default)
    {
        var client = await CreateAdsClientAsync(connectionId, ct);
        var accountId = await GetAccountIdAsync(connectionId, ct);

        // Objective and schedule are not included in the update payload, and a null budget is sent
        // as null.
        var payload = new
        {
            name = request.Name,
            configured_status = request.Status,
            total_budget_micro = request.TotalBudget.HasValue
                ? (long)(request.TotalBudget.Value * 1_000_000)
                : (long?)null
        };

        var content = new StringContent(
            JsonSerializer.Serialize(payload),
            Encoding.UTF8,
            "application/json");

        var url = $"{AdsBaseUrl}/accounts/{accountId}/campaigns/{campaignId}";
        var response = await client.PutAsync(url, content, ct);
        await EnsureSuccessAsync(response, ct);

        _logger.LogInformation("Updated Reddit campaign {CampaignId}", campaignId);
    }

    /// <summary>
    /// Reads one campaign. A missing daily_budget_micro yields 0, and a present one is converted
    /// from micro-units, so 5_000_000 becomes 5.
    /// </summary>
    public async Task<RedditCampaignResponse> GetCampaignAsync(
        Guid connectionId,
        string campaignId,
        CancellationToken ct = default)
    {
        var client = await CreateAdsClientAsync(connectionId, ct);
        var accountId = await GetAccountIdAsync(connectionId, ct);

        var url = $"{AdsBaseUrl}/accounts/{accountId}/campaigns/{campaignId}";
        var response = await client.GetAsync(url, ct);
        await EnsureSuccessAsync(response, ct);

        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        // GetProperty throws KeyNotFoundException when the reply has no data, so an unexpected
        // shape surfaces as an exception rather than an empty campaign; the same holds for id
        // below.
        var data = json.GetProperty("data");

        return new RedditCampaignResponse
        {
            Id = data.GetProperty("id").GetString()!,
            Name = data.TryGetProperty("name", out var name) ? name.GetString()! : string.Empty,
            Status = data.TryGetProperty("configured_status", out var status) ? status.GetString()! : string.Empty,
            DailyBudget = data.TryGetProperty("daily_budget_micro", out var daily)
                ? daily.GetInt64() / 1_000_000m
                : 0
        };
    }

    /// <summary>
    /// Creates an ad group and returns its id. The bid is converted to micro-units the same way as
    /// the campaign budget, so a Bid of 0.75 is sent as bid_micro 750_000.
    /// </summary>
    public async Task<string> CreateAdGroupAsync(
        Guid connectionId,
        RedditAdGroupRequest request,
        CancellationToken ct = default)
    {
        var client = await CreateAdsClientAsync(connectionId, ct);
        var accountId = await GetAccountIdAsync(connectionId, ct);

        // A null Targeting sends targeting as null; otherwise SerializeTargeting produces a
        // dictionary that serializes as a JSON object holding only the populated entries.
        var payload = new
        {
            campaign_id = request.CampaignId,
            name = request.Name,
            configured_status = request.Status,
            bid_micro = (long)(request.Bid * 1_000_000),
            targeting = request.Targeting != null ? SerializeTargeting(request.Targeting) : null
        };

        var content = new StringContent(
            JsonSerializer.Serialize(payload),
            Encoding.UTF8,
            "application/json");

        var url = $"{AdsBaseUrl}/accounts/{accountId}/ad_groups";
        var response = await client.PostAsync(url, content, ct);
        await EnsureSuccessAsync(response, ct);

        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var adGroupId = json.GetProperty("data").GetProperty("id").GetString()!;

        _logger.LogInformation("Created Reddit ad group {AdGroupId}", adGroupId);
        return adGroupId;
    }

    /// <summary>
    /// Reads one ad group; id is required, while campaign_id, name and configured_status fall back
    /// to empty strings when absent.
    /// </summary>
    public async Task<RedditAdGroupResponse> GetAdGroupAsync(
        Guid connectionId,
        string adGroupId,
        CancellationToken ct = default)
    {
        var client = await CreateAdsClientAsync(connectionId, ct);
        var accountId = await GetAccountIdAsync(connectionId, ct);

        var url = $"{AdsBaseUrl}/accounts/{accountId}/ad_groups/{adGroupId}";
        var response = await client.GetAsync(url, ct);
        await EnsureSuccessAsync(response, ct);

        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var data = json.GetProperty("data");

        return new RedditAdGroupResponse
        {
            Id = data.GetProperty("id").GetString()!,
            CampaignId = data.TryGetProperty("campaign_id", out var campaign)
                ? campaign.GetString()!
                : string.Empty,
            Name = data.TryGetProperty("name", out var name) ? name.GetString()! : string.Empty,
            Status = data.TryGetProperty("configured_status", out var status)
                ? status.GetString()!
                : string.Empty
        };
    }

    /// <summary>
    /// Creates a standard ad inside an ad group. Every request field is written, including nulls
    /// for an unset thumbnail or video URL, because the payload is an anonymous type serialized
    /// with default options.
    /// </summary>
    public async Task<string> CreateAdAsync(
        Guid connectionId,
        RedditAdRequest request,
        CancellationToken ct = default)
    {
        var client = await CreateAdsClientAsync(connectionId, ct);
        var accountId = await GetAccountIdAsync(connectionId, ct);

        var payload = new
        {
            ad_group_id = request.AdGroupId,
            name = request.Name,
            headline = request.Headline,
            body = request.Body,
            click_url = request.ClickUrl,
            thumbnail_url = request.ThumbnailUrl,
            video_url = request.VideoUrl,
            configured_status = request.Status
        };

        var content = new StringContent(
            JsonSerializer.Serialize(payload),
            Encoding.UTF8,
            "application/json");

        var url = $"{AdsBaseUrl}/accounts/{accountId}/ads";
        var response = await client.PostAsync(url, content, ct);
        await EnsureSuccessAsync(response, ct);

        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var adId = json.GetProperty("data").GetProperty("id").GetString()!;

        _logger.LogInformation("Created Reddit ad {AdId}", adId);
        return adId;
    }

    /// <summary>
    /// Sends a PUT to the same path that GetAdAsync reads and DeleteAdAsync removes; like the
    /// campaign update, no response body is read.
    /// </summary>
    public async Task UpdateAdAsync(
        Guid connectionId,
        string adId,
        RedditAdRequest request,
        CancellationToken ct = default)
    {
        var client = await CreateAdsClientAsync(connectionId, ct);
        var accountId = await GetAccountIdAsync(connectionId, ct);

        // Only these four fields are sent on update. Ad group, URLs and media set at creation are
        // not part of this payload.
        var payload = new
        {
            name = request.Name,
            headline = request.Headline,
            body = request.Body,
            configured_status = request.Status
        };

        var content = new StringContent(
            JsonSerializer.Serialize(payload),
            Encoding.UTF8,
            "application/json");

        var url = $"{AdsBaseUrl}/accounts/{accountId}/ads/{adId}";
        var response = await client.PutAsync(url, content, ct);
        await EnsureSuccessAsync(response, ct);

        _logger.LogInformation("Updated Reddit ad {AdId}", adId);
    }

    /// <summary>
    /// Removes an ad with DELETE. A failing status throws from EnsureSuccessAsync before the log
    /// call, so the log line only records deletions the API accepted.
    /// </summary>
    public async Task DeleteAdAsync(
        Guid connectionId,
        string adId,
        CancellationToken ct = default)
    {
        var client = await CreateAdsClientAsync(connectionId, ct);
        var accountId = await GetAccountIdAsync(connectionId, ct);

        var url = $"{AdsBaseUrl}/accounts/{accountId}/ads/{adId}";
        var response = await client.DeleteAsync(url, ct);
        await EnsureSuccessAsync(response, ct);

        _logger.LogInformation("Deleted Reddit ad {AdId}", adId);
    }

    #endregion

    #region Posts

    /// <summary>
    /// Submits a post to request.Subreddit as a form-encoded request and returns the name of the
    /// new item.
    /// </summary>
    public async Task<string> SubmitPostAsync(
        Guid connectionId,
        RedditPostRequest request,
        CancellationToken ct = default)
    {
        var client = await CreateOAuthClientAsync(connectionId, ct);

        // Booleans are lowered because bool.ToString gives "True" and "False", so the form carries
        // "true" or "false". api_type=json is the field that the response parse below relies on,
        // reading the result from json.data.
        var formData = new Dictionary<string, string>
        {
            ["api_type"] = "json",
            ["sr"] = request.Subreddit,
            ["title"] = request.Title,
            ["kind"] = request.Kind,
            ["nsfw"] = request.Nsfw.ToString().ToLower(),
            ["spoiler"] = request.Spoiler.ToString().ToLower()
        };

        // Optional fields are added only when non-empty, so an empty Text, Url or FlairId is left
        // out of the form instead of being sent blank.
        if (!string.IsNullOrEmpty(request.Text))
            formData["text"] = request.Text;

        if (!string.IsNullOrEmpty(request.Url))
            formData["url"] = request.Url;

        if (!string.IsNullOrEmpty(request.FlairId))
            formData["flair_id"] = request.FlairId;

        // FormUrlEncodedContent percent-encodes both keys and values, so titles and text with
        // spaces or symbols need no escaping beforehand.
        var content = new FormUrlEncodedContent(formData);
        var url = $"{OAuthBaseUrl}/api/submit";

        var response = await client.PostAsync(url, content, ct);
        await EnsureSuccessAsync(response, ct);

        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        // The id returned is the "name" field nested under json.data, which is the value
        // GetPostAsync and DeletePostAsync later take as postId.
        var postId = json.GetProperty("json").GetProperty("data").GetProperty("name").GetString()!;

        _logger.LogInformation("Submitted Reddit post {PostId} to r/{Subreddit}", postId, request.Subreddit);
        return postId;
    }

    /// <summary>
    /// Looks up a post by the id SubmitPostAsync returned and maps only the first entry of the
    /// returned children array.
    /// </summary>
    public async Task<RedditPostResponse> GetPostAsync(
        Guid connectionId,
        string postId,
        CancellationToken ct = default)
    {
        var client = await CreateOAuthClientAsync(connectionId, ct);

        var url = $"{OAuthBaseUrl}/api/info?id={postId}";
        var response = await client.GetAsync(url, ct);
        await EnsureSuccessAsync(response, ct);

        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var children = json.GetProperty("data").GetProperty("children");

        // An empty children array means the id matched nothing. That case throws rather than
        // returning an empty response.
        if (children.GetArrayLength() > 0)
        {
            // name and created_utc are required and throw when missing, while the other fields
            // fall back. upvote_ratio is scaled to a whole percent and truncated, so 0.75 becomes
            // 75, and created_utc is read as whole Unix seconds before being turned into a UTC
            // DateTime.
            var post = children[0].GetProperty("data");
            return new RedditPostResponse
            {
                Id = post.GetProperty("name").GetString()!,
                Title = post.TryGetProperty("title", out var title) ? title.GetString()! : string.Empty,
                Subreddit = post.TryGetProperty("subreddit", out var sub) ? sub.GetString()! : string.Empty,
                Url = post.TryGetProperty("url", out var postUrl) ? postUrl.GetString() : null,
                Score = post.TryGetProperty("score", out var score) ? score.GetInt32() : 0,
                UpvoteRatio = post.TryGetProperty("upvote_ratio", out var ratio)
                    ? (int)(ratio.GetDouble() * 100)
                    : 0,
                NumComments = post.TryGetProperty("num_comments", out var comments) ? comments.GetInt32() : 0,
                CreatedUtc = DateTimeOffset.FromUnixTimeSeconds(post.GetProperty("created_utc").GetInt64()).UtcDateTime
            };
        }

        throw new InvalidOperationException($"Post {postId} not found");
    }

    /// <summary>
    /// Deletes a post with a form POST rather than an HTTP DELETE, and the id is the only field
    /// sent.
    /// </summary>
    public async Task DeletePostAsync(
        Guid connectionId,
        string postId,
        CancellationToken ct = default)
    {
        var client = await CreateOAuthClientAsync(connectionId, ct);

        // Deletion takes the same id string that SubmitPostAsync returns.
        var content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["id"] = postId
        });

        var url = $"{OAuthBaseUrl}/api/del";
        var response = await client.PostAsync(url, content, ct);
        await EnsureSuccessAsync(response, ct);

        _logger.LogInformation("Deleted Reddit post {PostId}", postId);
    }

    #endregion

    #region Audience & Communities

    /// <summary>
    /// Interests are read at the API root, so no account id lookup is needed for this call.
    /// </summary>
    public async Task<List<RedditInterest>> GetInterestsAsync(
        Guid connectionId,
        CancellationToken ct = default)
    {
        var client = await CreateAdsClientAsync(connectionId, ct);

        var url = $"{AdsBaseUrl}/interests";
        var response = await client.GetAsync(url, ct);
        await EnsureSuccessAsync(response, ct);

        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var interests = new List<RedditInterest>();

        if (json.TryGetProperty("data", out var data))
        {
            foreach (var item in data.EnumerateArray())
            {
                // Only id is required per interest; name and category fall back to empty strings,
                // and a reply without data returns an empty list.
                interests.Add(new RedditInterest
                {
                    Id = item.GetProperty("id").GetString()!,
                    Name = item.TryGetProperty("name", out var name) ? name.GetString()! : string.Empty,
                    Category = item.TryGetProperty("category", out var cat) ? cat.GetString()! : string.Empty
                });
            }
        }

        return interests;
    }

    /// <summary>
    /// Searches subreddits by text and maps each entry of the subreddits array. A reply without
    /// that array returns an empty list.
    /// </summary>
    public async Task<List<RedditCommunity>> SearchCommunitiesAsync(
        Guid connectionId,
        string query,
        CancellationToken ct = default)
    {
        var client = await CreateOAuthClientAsync(connectionId, ct);

        // The query is escaped so that spaces and reserved characters survive in the URL.
        var url = $"{OAuthBaseUrl}/api/search_subreddits?query={Uri.EscapeDataString(query)}";
        var response = await client.GetAsync(url, ct);
        await EnsureSuccessAsync(response, ct);

        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var communities = new List<RedditCommunity>();

        if (json.TryGetProperty("subreddits", out var subreddits))
        {
            foreach (var item in subreddits.EnumerateArray())
            {
                // A missing display_name falls back to name, and subscriber_count is read as
                // Int32, so a count outside that range throws.
                communities.Add(new RedditCommunity
                {
                    Name = item.GetProperty("name").GetString()!,
                    DisplayName = item.TryGetProperty("display_name", out var display)
                        ? display.GetString()!
                        : item.GetProperty("name").GetString()!,
                    Subscribers = item.TryGetProperty("subscriber_count", out var subs) ? subs.GetInt32() : 0,
                    IconUrl = item.TryGetProperty("icon_img", out var icon) ? icon.GetString() : null
                });
            }
        }

        return communities;
    }

    #endregion

    #region Carousel Ads

    /// <summary>
    /// Creates a carousel ad in which each card becomes its own JSON object inside carousel_cards.
    /// Card entries whose value is null are dropped, so a card with only a headline and click URL
    /// serializes as those two keys, while empty strings stay. request.Cards must be non-null
    /// because Select runs on it directly.
    /// </summary>
    public async Task<string> CreateCarouselAdAsync(
        Guid connectionId,
        RedditCarouselAdRequest request,
        CancellationToken ct = default)
    {
        var client = await CreateAdsClientAsync(connectionId, ct);
        var accountId = await GetAccountIdAsync(connectionId, ct);

        // Build carousel payload per Reddit Ads API
        var cards = request.Cards.Select(card => new Dictionary<string, object?>
        {
            ["thumbnail_url"] = card.ThumbnailUrl,
            ["video_url"] = card.VideoUrl,
            ["headline"] = card.Headline,
            ["body"] = card.Body,
            ["click_url"] = card.ClickUrl
        }.Where(kvp => kvp.Value != null).ToDictionary(k => k.Key, v => v.Value)).ToList();

        // Unlike the card dictionaries, this top-level dictionary keeps null values, so a missing
        // Headline or Status still goes out as null.
        var payload = new Dictionary<string, object?>
        {
            ["ad_group_id"] = request.AdGroupId,
            ["name"] = request.Name,
            ["headline"] = request.Headline,
            ["creative_type"] = "CAROUSEL",
            ["carousel_cards"] = cards,
            ["configured_status"] = request.Status
        };

        // call_to_action is added only when it is non-empty. Unlike the anonymous-type payloads,
        // this dictionary never sends it as null.
        if (!string.IsNullOrEmpty(request.CallToAction))
        {
            payload["call_to_action"] = request.CallToAction;
        }

        // PostAsJsonAsync serializes with the System.Text.Json web defaults, unlike the manual
        // Serialize calls elsewhere. The keys here are explicit strings, so their casing is
        // unaffected.
        var response = await client.PostAsJsonAsync(
            $"{AdsBaseUrl}/accounts/{accountId}/ads",
            payload,
            ct);
        await EnsureSuccessAsync(response, ct);

        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var adId = json.GetProperty("data").GetProperty("id").GetString()!;

        _logger.LogInformation(
            "Created Reddit carousel ad {AdId} with {CardCount} cards",
            adId, request.Cards.Count);
        return adId;
    }

    /// <summary>
    /// Creates a conversation ad through the same ads endpoint as CreateAdAsync and the carousel.
    /// It differs from them in the creative_type value and the fields it sends.
    /// </summary>
    public async Task<string> CreateConversationAdAsync(
        Guid connectionId,
        RedditConversationAdRequest request,
        CancellationToken ct = default)
    {
        var client = await CreateAdsClientAsync(connectionId, ct);
        var accountId = await GetAccountIdAsync(connectionId, ct);

        var payload = new Dictionary<string, object?>
        {
            ["ad_group_id"] = request.AdGroupId,
            ["name"] = request.Name,
            ["headline"] = request.Headline,
            ["body"] = request.Body,
            ["click_url"] = request.ClickUrl,
            ["creative_type"] = "CONVERSATION",
            ["configured_status"] = request.Status
        };

        // thumbnail_url is included only when it is set. The other fields are sent even when they
        // are null.
        if (!string.IsNullOrEmpty(request.ThumbnailUrl))
        {
            payload["thumbnail_url"] = request.ThumbnailUrl;
        }

        var response = await client.PostAsJsonAsync(
            $"{AdsBaseUrl}/accounts/{accountId}/ads",
            payload,
            ct);
        await EnsureSuccessAsync(response, ct);

        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var adId = json.GetProperty("data").GetProperty("id").GetString()!;

        _logger.LogInformation("Created Reddit conversation ad {AdId}", adId);
        return adId;
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Each call takes a fresh client from the named "RedditAds" factory registration and sets the
    /// bearer token on it. The header therefore reflects the token that was valid at the time of
    /// this call.
    /// </summary>
    private async Task<HttpClient> CreateAdsClientAsync(Guid connectionId, CancellationToken ct)
    {
        var accessToken = await _oauthService.GetValidAccessTokenAsync(connectionId, ct);
        var client = _httpClientFactory.CreateClient("RedditAds");
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        // ParseAdd appends to the User-Agent header. Because CreateClient returns a new HttpClient
        // on every call, the value is added once per client and does not pile up.
        client.DefaultRequestHeaders.UserAgent.ParseAdd("NorraTia/1.0");
        return client;
    }

    /// <summary>
    /// This is the same as the ads client, but it uses the "Reddit" registration for the post and
    /// community endpoints under OAuthBaseUrl.
    /// </summary>
    private async Task<HttpClient> CreateOAuthClientAsync(Guid connectionId, CancellationToken ct)
    {
        var accessToken = await _oauthService.GetValidAccessTokenAsync(connectionId, ct);
        var client = _httpClientFactory.CreateClient("Reddit");
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        client.DefaultRequestHeaders.UserAgent.ParseAdd("NorraTia/1.0");
        return client;
    }

    /// <summary>
    /// The ad account id comes from the stored connection. It throws when the connection or its
    /// ExternalAccountId is null, so every ads call fails before any request is sent.
    /// </summary>
    private async Task<string> GetAccountIdAsync(Guid connectionId, CancellationToken ct)
    {
        // The connection is fetched again on every ads call, and this class caches nothing.
        var connection = await _oauthService.GetConnectionAsync(connectionId, ct);
        return connection?.ExternalAccountId ?? throw new InvalidOperationException("No Reddit ad account configured");
    }

    /// <summary>
    /// The error body is read and put into the exception message, so callers see the API's own
    /// explanation along with the status code.
    /// </summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken ct)
    {
        // IsSuccessStatusCode is true for 200 through 299, and every other status throws here.
        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync(ct);
            throw new HttpRequestException($"Reddit API error: {response.StatusCode} - {error}");
        }
    }

    /// <summary>
    /// Only id is required. The other string fields fall back to empty and the thumbnail falls back
    /// to null, so a sparse ad object still parses.
    /// </summary>
    private static RedditAdResponse ParseAdResponse(JsonElement data)
    {
        return new RedditAdResponse
        {
            Id = data.GetProperty("id").GetString()!,
            AdGroupId = data.TryGetProperty("ad_group_id", out var groupId) ? groupId.GetString()! : string.Empty,
            Name = data.TryGetProperty("name", out var name) ? name.GetString()! : string.Empty,
            Headline = data.TryGetProperty("headline", out var headline) ? headline.GetString()! : string.Empty,
            Status = data.TryGetProperty("configured_status", out var status) ? status.GetString()! : string.Empty,
            ThumbnailUrl = data.TryGetProperty("thumbnail_url", out var thumb) ? thumb.GetString() : null
        };
    }

    /// <summary>
    /// Sums all data points into one response that starts at zero. A reply without data returns
    /// zero totals and leaves Ctr and Ecpm at their defaults. CTR is a percentage, so 45 clicks
    /// over 3_000 impressions gives 1.5, and the cast to decimal before dividing keeps the fraction
    /// that integer division would lose.
    /// </summary>
    private static RedditMetricsResponse ParseMetricsResponse(JsonElement json)
    {
        var result = new RedditMetricsResponse();

        if (json.TryGetProperty("data", out var data))
        {
            foreach (var point in data.EnumerateArray())
            {
                // A missing metric adds 0 rather than throwing. Impressions, clicks and video
                // views are read as Int64, while conversions is read as Int32 and throws for
                // values outside that range.
                result.Impressions += point.TryGetProperty("impressions", out var imp) ? imp.GetInt64() : 0;
                result.Clicks += point.TryGetProperty("clicks", out var clicks) ? clicks.GetInt64() : 0;
                // Spend arrives in micro-units and is divided by 1_000_000 in decimal, so
                // 2_350_000 micro becomes 2.35. Each data point is summed, so the result covers
                // the whole date range whatever the granularity.
                result.Spend += point.TryGetProperty("spend_micro", out var spend) ? spend.GetInt64() / 1_000_000m : 0;
                result.Conversions += point.TryGetProperty("conversions", out var conv) ? conv.GetInt32() : 0;
                result.VideoViews += point.TryGetProperty("video_views", out var views) ? views.GetInt64() : 0;
            }

            // Calculate derived metrics
            if (result.Impressions > 0)
                result.Ctr = (decimal)result.Clicks / result.Impressions * 100;

            // eCPM is spend per thousand impressions, so 2.35 spent over 3_000 impressions gives
            // about 0.783. It uses the same zero-impression guard as CTR.
            if (result.Impressions > 0)
                result.Ecpm = result.Spend / result.Impressions * 1000;
        }

        return result;
    }

    /// <summary>
    /// Returns the dictionary typed as object so it can fill the targeting slot of the anonymous
    /// payload in CreateAdGroupAsync.
    /// </summary>
    private static object SerializeTargeting(RedditTargeting targeting)
    {
        var payload = new Dictionary<string, object>();

        // Each targeting list is included only when it has at least one entry, so a null or empty
        // list omits its key entirely. A targeting object with nothing set serializes as {}.
        if (targeting.GeoLocations?.Count > 0)
            payload["geo_locations"] = targeting.GeoLocations;

        if (targeting.Interests?.Count > 0)
            payload["interests"] = targeting.Interests;

        if (targeting.Communities?.Count > 0)
            payload["communities"] = targeting.Communities;

        if (targeting.DeviceTypes?.Count > 0)
            payload["device_types"] = targeting.DeviceTypes;

        // ExpansionEnabled is a string and is copied as text, so the JSON value is a string rather
        // than true or false.
        if (!string.IsNullOrEmpty(targeting.ExpansionEnabled))
            payload["expansion_enabled"] = targeting.ExpansionEnabled;

        return payload;
    }

    #endregion
}
