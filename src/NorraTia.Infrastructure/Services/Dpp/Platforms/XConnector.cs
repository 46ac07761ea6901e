/*
 * Wraps the X REST API for one stored account connection. Each public method gets an HttpClient
 * carrying that connection's bearer token, sends one or more requests, and turns the JSON reply
 * into response DTOs or returned ids. Reads go through ParseUserResponse and ParsePostResponse,
 * and ParsePostListResponseAsync adds author usernames taken from the reply's includes block.
 * Timeline and mentions first call GetUserAsync to learn the account's own id, and threads chain
 * CreatePostAsync calls in list order. Ad calls post to the ads root, except the carousel, which
 * posts to the tweets endpoint; on failure they throw HttpRequestException with the reply body in
 * the message.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using NorraTia.Application.DTOs.Dpp;
using NorraTia.Application.Interfaces.Dpp;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services.Dpp.Platforms;

/// <summary>
/// X (formerly Twitter) API connector for posting and monitoring content.
/// Uses X API v2 with OAuth 2.0.
/// </summary>
public class XConnector : IXConnector
{
    private readonly TenantDbContext _dbContext;
    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Source of the bearer token for a connection id; it is asked again on every
    /// GetAuthenticatedClientAsync call, so each public method makes at least one token lookup.
    /// </summary>
    private readonly IDppOAuthService _oAuthService;
    private readonly ILogger<XConnector> _logger;

    /// <summary>
    /// Root for the user, post, search and carousel calls; media upload uses its own absolute URL
    /// instead.
    /// </summary>
    private const string BaseUrl = "https://api.twitter.com/2";
    /// <summary>
    /// Root for campaign and promoted-tweet calls; the trailing path segment becomes part of every
    /// ads URL built from it.
    /// </summary>
    private const string AdsBaseUrl = "https://ads-api.twitter.com/12";

    public XConnector(
        TenantDbContext dbContext,
        IHttpClientFactory httpClientFactory,
        IDppOAuthService oAuthService,
        ILogger<XConnector> logger)
    {
        _dbContext = dbContext;
        _httpClientFactory = httpClientFactory;
        _oAuthService = oAuthService;
        _logger = logger;
    }

    #region User

    /// <summary>
    /// Returns the profile of the account whose token the connection holds. A non-2xx status throws
    /// HttpRequestException, and a success reply without a data property throws
    /// KeyNotFoundException from GetProperty.
    /// </summary>
    public async Task<XUserResponse> GetUserAsync(Guid connectionId, CancellationToken ct = default)
    {
        var client = await GetAuthenticatedClientAsync(connectionId, ct);

        var response = await client.GetAsync(
            $"{BaseUrl}/users/me?user.fields=created_at,description,profile_image_url,public_metrics,verified",
            ct);
        response.EnsureSuccessStatusCode();

        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var data = json.GetProperty("data");

        return ParseUserResponse(data);
    }

    /// <summary>
    /// Parses the same way as GetUserAsync but for another account looked up by handle; the
    /// username is placed into the path as given.
    /// </summary>
    public async Task<XUserResponse> GetUserByUsernameAsync(Guid connectionId, string username, CancellationToken ct = default)
    {
        var client = await GetAuthenticatedClientAsync(connectionId, ct);

        var response = await client.GetAsync(
            $"{BaseUrl}/users/by/username/{username}?user.fields=created_at,description,profile_image_url,public_metrics,verified",
            ct);
        response.EnsureSuccessStatusCode();

        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var data = json.GetProperty("data");

        return ParseUserResponse(data);
    }

    #endregion

    #region Posts

    /// <summary>
    /// Builds the body as a dictionary so only the optional parts present on the request are
    /// serialized, and returns the new post's id from data.id.
    /// </summary>
    public async Task<string> CreatePostAsync(Guid connectionId, XPostRequest request, CancellationToken ct = default)
    {
        var client = await GetAuthenticatedClientAsync(connectionId, ct);

        var body = new Dictionary<string, object>
        {
            ["text"] = request.Text
        };

        // Add reply reference
        if (!string.IsNullOrEmpty(request.ReplyToPostId))
        {
            // The anonymous object produces the nested reply object with its snake_case property
            // name, because the serializer writes names exactly as spelled.
            body["reply"] = new { in_reply_to_tweet_id = request.ReplyToPostId };
        }

        // Add quote reference
        if (!string.IsNullOrEmpty(request.QuotePostId))
        {
            body["quote_tweet_id"] = request.QuotePostId;
        }

        // Add media
        if (request.MediaIds?.Count > 0)
        {
            // Reached only when MediaIds is non-null and non-empty: for a null list the lifted
            // comparison null > 0 is false, so no media key is written.
            body["media"] = new { media_ids = request.MediaIds };
        }

        // Add poll
        if (request.Poll != null)
        {
            body["poll"] = new
            {
                options = request.Poll.Options,
                duration_minutes = request.Poll.DurationMinutes
            };
        }

        // Uses JsonSerializer defaults with no naming policy, so dictionary keys and anonymous
        // property names go out exactly as written.
        var content = new StringContent(
            JsonSerializer.Serialize(body),
            System.Text.Encoding.UTF8,
            "application/json");

        var response = await client.PostAsync($"{BaseUrl}/tweets", content, ct);
        response.EnsureSuccessStatusCode();

        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        return json.GetProperty("data").GetProperty("id").GetString()!;
    }

    /// <summary>
    /// Requests the author_id expansion so the reply's includes.users array carries the author.
    /// With a single post, its first entry is taken as that author.
    /// </summary>
    public async Task<XPostResponse> GetPostAsync(Guid connectionId, string postId, CancellationToken ct = default)
    {
        var client = await GetAuthenticatedClientAsync(connectionId, ct);

        var response = await client.GetAsync(
            $"{BaseUrl}/tweets/{postId}?tweet.fields=created_at,public_metrics,conversation_id,in_reply_to_user_id&expansions=author_id&user.fields=username",
            ct);
        response.EnsureSuccessStatusCode();

        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var data = json.GetProperty("data");

        // Get author username from includes
        string? authorUsername = null;
        if (json.TryGetProperty("includes", out var includes) &&
            includes.TryGetProperty("users", out var users))
        {
            // On an empty users array, FirstOrDefault yields a default JsonElement whose ValueKind
            // is Undefined, and the next check uses that to skip reading a username.
            var author = users.EnumerateArray().FirstOrDefault();
            if (author.ValueKind != JsonValueKind.Undefined)
            {
                authorUsername = author.GetProperty("username").GetString();
            }
        }

        return ParsePostResponse(data, authorUsername);
    }

    /// <summary>
    /// Any 2xx status counts as success and the response body is not read; other statuses throw
    /// HttpRequestException.
    /// </summary>
    public async Task DeletePostAsync(Guid connectionId, string postId, CancellationToken ct = default)
    {
        var client = await GetAuthenticatedClientAsync(connectionId, ct);

        var response = await client.DeleteAsync($"{BaseUrl}/tweets/{postId}", ct);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Posts the items one at a time in list order and returns the id of the last post. Example:
    /// for requests A, B, C, A is posted as given, B gets ReplyToPostId set to A's new id, and C
    /// gets B's id. The request objects are changed in place, so the caller's list keeps those
    /// reply ids afterwards. If a post fails midway, the earlier posts stay published and the
    /// exception propagates.
    /// </summary>
    public async Task<string> CreateThreadAsync(Guid connectionId, List<XPostRequest> posts, CancellationToken ct = default)
    {
        if (posts.Count == 0)
            throw new ArgumentException("Thread must have at least one post", nameof(posts));

        string? parentPostId = null;

        foreach (var post in posts)
        {
            // Set reply to previous post for threading
            if (parentPostId != null)
            {
                post.ReplyToPostId = parentPostId;
            }

            parentPostId = await CreatePostAsync(connectionId, post, ct);
        }

        // Cannot be null here, because an empty list threw above and every loop pass assigns the
        // id.
        return parentPostId!;
    }

    #endregion

    #region Media

    /// <summary>
    /// Copies the stream from its current position into memory and sends it as a single multipart
    /// form field named media. Returns the uploaded media's id as the string value from
    /// media_id_string.
    /// </summary>
    public async Task<string> UploadMediaAsync(Guid connectionId, Stream media, string mediaType, CancellationToken ct = default)
    {
        var client = await GetAuthenticatedClientAsync(connectionId, ct);

        using var ms = new MemoryStream();
        await media.CopyToAsync(ms, ct);
        var bytes = ms.ToArray();

        // For simplicity, using simple upload endpoint (works for small files)
        using var formContent = new MultipartFormDataContent();
        formContent.Add(new ByteArrayContent(bytes), "media", "media");

        var response = await client.PostAsync(
            "https://upload.twitter.com/1.1/media/upload.json",
            formContent,
            ct);
        response.EnsureSuccessStatusCode();

        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        return json.GetProperty("media_id_string").GetString()!;
    }

    #endregion

    #region Engagement

    /// <summary>
    /// The rate counts likes, retweets and replies only, as a percentage of impressions; quotes are
    /// reported but not counted. Example: 30 likes, 15 retweets and 5 replies over 2,000
    /// impressions give 50 / 2000 * 100 = 2.5. The cast to decimal comes before the division, so
    /// the result keeps its fraction. Zero impressions give 0 instead of dividing.
    /// </summary>
    public async Task<XEngagementResponse> GetPostEngagementAsync(Guid connectionId, string postId, CancellationToken ct = default)
    {
        // X includes engagement metrics in the post response
        var post = await GetPostAsync(connectionId, postId, ct);

        return new XEngagementResponse
        {
            Likes = post.LikeCount,
            Retweets = post.RetweetCount,
            Replies = post.ReplyCount,
            Quotes = post.QuoteCount,
            Impressions = post.ImpressionCount,
            EngagementRate = post.ImpressionCount > 0
                ? (decimal)(post.LikeCount + post.RetweetCount + post.ReplyCount) / post.ImpressionCount * 100
                : 0
        };
    }

    /// <summary>
    /// Makes an extra users/me request and a second token lookup because the account's id is needed
    /// in the path; maxResults is placed in the query string as given.
    /// </summary>
    public async Task<List<XPostResponse>> GetUserTimelineAsync(Guid connectionId, int maxResults = 10, CancellationToken ct = default)
    {
        var user = await GetUserAsync(connectionId, ct);
        var client = await GetAuthenticatedClientAsync(connectionId, ct);

        var response = await client.GetAsync(
            $"{BaseUrl}/users/{user.Id}/tweets?max_results={maxResults}&tweet.fields=created_at,public_metrics,conversation_id&expansions=author_id&user.fields=username",
            ct);
        response.EnsureSuccessStatusCode();

        return await ParsePostListResponseAsync(response, ct);
    }

    /// <summary>
    /// Unlike the timeline, it also asks for in_reply_to_user_id, so the parsed posts can carry
    /// InReplyToUserId.
    /// </summary>
    public async Task<List<XPostResponse>> GetMentionsAsync(Guid connectionId, int maxResults = 10, CancellationToken ct = default)
    {
        var user = await GetUserAsync(connectionId, ct);
        var client = await GetAuthenticatedClientAsync(connectionId, ct);

        var response = await client.GetAsync(
            $"{BaseUrl}/users/{user.Id}/mentions?max_results={maxResults}&tweet.fields=created_at,public_metrics,conversation_id,in_reply_to_user_id&expansions=author_id&user.fields=username",
            ct);
        response.EnsureSuccessStatusCode();

        return await ParsePostListResponseAsync(response, ct);
    }

    /// <summary>
    /// Only the query text is escaped before it goes into the recent-search URL; it uses the same
    /// fields and author expansion as the timeline.
    /// </summary>
    public async Task<List<XPostResponse>> SearchPostsAsync(Guid connectionId, string query, int maxResults = 10, CancellationToken ct = default)
    {
        var client = await GetAuthenticatedClientAsync(connectionId, ct);

        var response = await client.GetAsync(
            $"{BaseUrl}/tweets/search/recent?query={Uri.EscapeDataString(query)}&max_results={maxResults}&tweet.fields=created_at,public_metrics,conversation_id&expansions=author_id&user.fields=username",
            ct);
        response.EnsureSuccessStatusCode();

        return await ParsePostListResponseAsync(response, ct);
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Creates the named client from the factory on each call and sets its default Authorization
    /// header to the current token, so every request sent through the returned client carries that
    /// token.
    /// </summary>
    private async Task<HttpClient> GetAuthenticatedClientAsync(Guid connectionId, CancellationToken ct)
    {
        var accessToken = await _oAuthService.GetValidAccessTokenAsync(connectionId, ct);

        var client = _httpClientFactory.CreateClient("X");
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

        return client;
    }

    /// <summary>
    /// The id, username and name fields are required, and a missing one throws
    /// KeyNotFoundException. Other fields fall back to null, 0, false or DateTime.MinValue. A
    /// missing public_metrics leaves metrics as default(JsonElement) with ValueKind Undefined, and
    /// the ValueKind check keeps TryGetProperty from being called on it, which would throw
    /// InvalidOperationException.
    /// </summary>
    private static XUserResponse ParseUserResponse(JsonElement data)
    {
        var metrics = data.TryGetProperty("public_metrics", out var m) ? m : default;

        return new XUserResponse
        {
            Id = data.GetProperty("id").GetString()!,
            Username = data.GetProperty("username").GetString()!,
            Name = data.GetProperty("name").GetString()!,
            Description = data.TryGetProperty("description", out var desc) ? desc.GetString() : null,
            ProfileImageUrl = data.TryGetProperty("profile_image_url", out var img) ? img.GetString() : null,
            FollowersCount = metrics.ValueKind != JsonValueKind.Undefined && metrics.TryGetProperty("followers_count", out var fc) ? fc.GetInt32() : 0,
            FollowingCount = metrics.ValueKind != JsonValueKind.Undefined && metrics.TryGetProperty("following_count", out var fwc) ? fwc.GetInt32() : 0,
            PostCount = metrics.ValueKind != JsonValueKind.Undefined && metrics.TryGetProperty("tweet_count", out var tc) ? tc.GetInt32() : 0,
            Verified = data.TryGetProperty("verified", out var v) && v.GetBoolean(),
            CreatedAt = data.TryGetProperty("created_at", out var ca) ? DateTime.Parse(ca.GetString()!) : DateTime.MinValue
        };
    }

    /// <summary>
    /// Uses the same fallback pattern as ParseUserResponse: id and text are required, and counts
    /// default to 0. GetInt32 throws FormatException for a count beyond int range. AuthorId falls
    /// back to an empty string, while the other optional strings fall back to null.
    /// </summary>
    private static XPostResponse ParsePostResponse(JsonElement data, string? authorUsername = null)
    {
        var metrics = data.TryGetProperty("public_metrics", out var m) ? m : default;

        return new XPostResponse
        {
            Id = data.GetProperty("id").GetString()!,
            Text = data.GetProperty("text").GetString()!,
            AuthorId = data.TryGetProperty("author_id", out var aid) ? aid.GetString() : string.Empty,
            AuthorUsername = authorUsername,
            CreatedAt = data.TryGetProperty("created_at", out var ca) ? DateTime.Parse(ca.GetString()!) : DateTime.MinValue,
            LikeCount = metrics.ValueKind != JsonValueKind.Undefined && metrics.TryGetProperty("like_count", out var lc) ? lc.GetInt32() : 0,
            RetweetCount = metrics.ValueKind != JsonValueKind.Undefined && metrics.TryGetProperty("retweet_count", out var rc) ? rc.GetInt32() : 0,
            ReplyCount = metrics.ValueKind != JsonValueKind.Undefined && metrics.TryGetProperty("reply_count", out var repc) ? repc.GetInt32() : 0,
            QuoteCount = metrics.ValueKind != JsonValueKind.Undefined && metrics.TryGetProperty("quote_count", out var qc) ? qc.GetInt32() : 0,
            ImpressionCount = metrics.ValueKind != JsonValueKind.Undefined && metrics.TryGetProperty("impression_count", out var ic) ? ic.GetInt32() : 0,
            ConversationId = data.TryGetProperty("conversation_id", out var cid) ? cid.GetString() : null,
            InReplyToUserId = data.TryGetProperty("in_reply_to_user_id", out var irid) ? irid.GetString() : null
        };
    }

    /// <summary>
    /// Returns an empty list when the reply has no data property. Author usernames come from a map
    /// keyed by user id and built from includes.users, where a repeated id overwrites the earlier
    /// entry.
    /// </summary>
    private static async Task<List<XPostResponse>> ParsePostListResponseAsync(HttpResponseMessage response, CancellationToken ct)
    {
        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var posts = new List<XPostResponse>();

        if (!json.TryGetProperty("data", out var dataArray))
            return posts;

        // Build user lookup from includes
        var usernameMap = new Dictionary<string, string>();
        if (json.TryGetProperty("includes", out var includes) &&
            includes.TryGetProperty("users", out var users))
        {
            foreach (var user in users.EnumerateArray())
            {
                var id = user.GetProperty("id").GetString()!;
                usernameMap[id] = user.GetProperty("username").GetString()!;
            }
        }

        foreach (var item in dataArray.EnumerateArray())
        {
            var authorId = item.TryGetProperty("author_id", out var aid) ? aid.GetString() : string.Empty;
            // When the author id is not in the map, TryGetValue leaves authorUsername null and the
            // post is still added without a username.
            usernameMap.TryGetValue(authorId!, out var authorUsername);
            posts.Add(ParsePostResponse(item, authorUsername));
        }

        return posts;
    }

    #endregion

    #region X Ads API

    /// <summary>
    /// Sends one tweet id in a one-element array under the given line item. On a non-success
    /// status, the reply body is read and placed in the thrown HttpRequestException message instead
    /// of calling EnsureSuccessStatusCode.
    /// </summary>
    public async Task<string> CreatePromotedTweetAsync(
        Guid connectionId, 
        XPromotedAdRequest request, 
        CancellationToken ct = default)
    {
        var client = await GetAuthenticatedClientAsync(connectionId, ct);

        var body = new Dictionary<string, object>
        {
            ["line_item_id"] = request.LineItemId,
            ["tweet_ids"] = new[] { request.TweetId }
        };

        // The promoted tweet is created under the account path built from AccountId. The created
        // id is read from the first element of the data array, and First throws if that array is
        // empty.
        var response = await client.PostAsJsonAsync(
            $"{AdsBaseUrl}/accounts/{request.AccountId}/promoted_tweets",
            body,
            ct);

        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync(ct);
            throw new HttpRequestException($"X Ads API error: {response.StatusCode} - {error}");
        }

        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var promotedTweetId = json.GetProperty("data")
            .EnumerateArray()
            .First()
            .GetProperty("id")
            .GetString()!;

        _logger.LogInformation("Created X promoted tweet {PromotedTweetId}", promotedTweetId);

        return promotedTweetId;
    }

    /// <summary>
    /// Drops any card field whose value is null before building each component dictionary, so
    /// missing titles or descriptions are left out of the JSON rather than sent as null. The Select
    /// is deferred, so the components are built when ToList runs below. The card uses a fixed card
    /// type, and the post goes to the tweets endpoint, with the created id read from data.id.
    /// </summary>
    public async Task<string> CreateCarouselAdAsync(
        Guid connectionId, 
        XCarouselAdRequest request, 
        CancellationToken ct = default)
    {
        var client = await GetAuthenticatedClientAsync(connectionId, ct);

        // Build carousel cards
        var cards = request.Cards.Select(card => new Dictionary<string, object>
        {
            ["media_key"] = card.MediaId,
            ["title"] = card.Title,
            ["description"] = card.Description,
            ["destination_url"] = card.WebsiteUrl
        }.Where(kvp => kvp.Value != null)
         .ToDictionary(kvp => kvp.Key, kvp => kvp.Value));

        var body = new Dictionary<string, object>
        {
            ["text"] = request.Text,
            ["card"] = new Dictionary<string, object>
            {
                ["card_type"] = "MULTI_DESTINATION_WEBSITE",
                ["components"] = cards.ToList()
            }
        };

        // PostAsJsonAsync serializes with web defaults, which camel-case property names but leave
        // dictionary keys as written, so the snake_case keys go out unchanged.
        var response = await client.PostAsJsonAsync(
            $"{BaseUrl}/tweets",
            body,
            ct);

        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync(ct);
            throw new HttpRequestException($"X API error: {response.StatusCode} - {error}");
        }

        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var tweetId = json.GetProperty("data").GetProperty("id").GetString()!;

        _logger.LogInformation("Created X carousel tweet {TweetId} with {CardCount} cards", 
            tweetId, request.Cards.Count);

        return tweetId;
    }

    /// <summary>
    /// Budgets become micro-units by multiplying by 1,000,000 and truncating to long; for example,
    /// a DailyBudget of 25.50 becomes 25,500,000. The time format writes the value's own clock time
    /// followed by a literal Z, with no conversion to UTC.
    /// </summary>
    public async Task<string> CreateCampaignAsync(
        Guid connectionId, 
        XCampaignRequest request, 
        CancellationToken ct = default)
    {
        var client = await GetAuthenticatedClientAsync(connectionId, ct);

        var body = new Dictionary<string, object>
        {
            ["name"] = request.Name,
            ["funding_instrument_id"] = request.FundingInstrumentId,
            ["daily_budget_amount_local_micro"] = (long)(request.DailyBudget * 1000000), // Micro currency
            ["start_time"] = request.StartTime.ToString("yyyy-MM-ddTHH:mm:ssZ"),
            ["entity_status"] = request.Status
        };

        // Optional fields are added only when set, so a campaign without a total budget or end
        // time sends neither key.
        if (request.TotalBudget.HasValue)
        {
            body["total_budget_amount_local_micro"] = (long)(request.TotalBudget.Value * 1000000);
        }

        if (request.EndTime.HasValue)
        {
            body["end_time"] = request.EndTime.Value.ToString("yyyy-MM-ddTHH:mm:ssZ");
        }

        var response = await client.PostAsJsonAsync(
            $"{AdsBaseUrl}/accounts/{request.AccountId}/campaigns",
            body,
            ct);

        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync(ct);
            throw new HttpRequestException($"X Ads API error: {response.StatusCode} - {error}");
        }

        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var campaignId = json.GetProperty("data").GetProperty("id").GetString()!;

        _logger.LogInformation("Created X campaign {CampaignId}", campaignId);

        return campaignId;
    }

    #endregion
}
