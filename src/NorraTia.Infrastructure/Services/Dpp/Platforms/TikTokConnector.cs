/*
 * Connects an account link, named by connectionId, to TikTok's two HTTP APIs: the content API
 * under BaseUrl for publishing and reading videos and the creator profile, and the ads API under
 * AdsBaseUrl for campaigns, ad groups, ads and reports. Every public method first gets an
 * HttpClient from one of two private helpers, which fetch an access token from the OAuth service
 * and attach it the way that API expects. Each method then sends a JSON body or query, passes the
 * response to EnsureSuccessAsync and reads the reply as a JsonElement. Create methods read a
 * required id from the data object and log it. Read methods take optional fields one by one,
 * default any that are absent, and fall back to an object holding only defaults when nothing
 * matches.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using NorraTia.Application.DTOs.Dpp;
using NorraTia.Application.Interfaces.Dpp;

namespace NorraTia.Infrastructure.Services.Dpp.Platforms;

public class TikTokConnector : ITikTokConnector
{
    /// <summary>
    /// The content API and the ads API have different roots and take tokens in different headers,
    /// so each method pairs its base with the matching helper: BaseUrl with
    /// CreateAuthenticatedClientAsync, and AdsBaseUrl with CreateAdsClientAsync.
    /// </summary>
    private const string BaseUrl = "https://open.tiktokapis.com/v2";
    private const string AdsBaseUrl = "https://business-api.tiktok.com/open_api/v1.3";

    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Supplies the access token for a connection on every call; this class keeps no token of its
    /// own between calls.
    /// </summary>
    private readonly IDppOAuthService _oauthService;
    private readonly ILogger<TikTokConnector> _logger;

    public TikTokConnector(IHttpClientFactory httpClientFactory, IDppOAuthService oauthService, ILogger<TikTokConnector> logger)
    {
        _httpClientFactory = httpClientFactory;
        _oauthService = oauthService;
        _logger = logger;
    }

    /// <summary>
    /// Starts a pull-from-URL upload, in which the platform fetches the video from request.VideoUrl
    /// itself, so the returned publish id marks an initiated post rather than a finished one.
    /// </summary>
    public async Task<string> PublishVideoAsync(Guid connectionId, TikTokVideoRequest request, CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);

        // The nested dictionaries serialize as JSON objects, giving
        // {"post_info":{...},"source_info":{...}}. Object-typed values let strings, booleans and
        // numbers share one map.
        var initBody = new Dictionary<string, object>
        {
            ["post_info"] = new Dictionary<string, object>
            {
                ["title"] = request.Title,
                ["privacy_level"] = request.PrivacyLevel,
                ["disable_comment"] = request.DisableComment,
                ["disable_duet"] = request.DisableDuet,
                ["disable_stitch"] = request.DisableStitch
            },
            ["source_info"] = new Dictionary<string, object>
            {
                ["source"] = "PULL_FROM_URL",
                ["video_url"] = request.VideoUrl
            }
        };

        // The cover timestamp is sent only when given, so otherwise the key is absent rather than
        // null. The cast reaches into the post_info map built above, which must stay a
        // Dictionary<string, object> for this to work.
        if (request.VideoCoverTimestampMs.HasValue)
        {
            ((Dictionary<string, object>)initBody["post_info"])["video_cover_timestamp_ms"] = request.VideoCoverTimestampMs.Value;
        }

        // EnsureSuccessAsync must run before the body is parsed, so that an error status becomes
        // an HttpRequestException carrying the raw reply instead of a JSON parsing error.
        var response = await client.PostAsJsonAsync($"{BaseUrl}/post/publish/video/init/", initBody, ct);
        await EnsureSuccessAsync(response, ct);

        var result = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        // GetProperty throws when data or publish_id is absent, so a success status with an
        // unexpected body still ends in an exception rather than returning an id.
        var publishId = result.GetProperty("data").GetProperty("publish_id").GetString()!;

        _logger.LogInformation("Initiated TikTok video publish {PublishId}", publishId);
        return publishId;
    }

    /// <summary>
    /// Asks the list endpoint for one id through a filter, then matches the id again in the reply
    /// because the endpoint answers with an array of videos.
    /// </summary>
    public async Task<TikTokVideoResponse> GetVideoAsync(Guid connectionId, string videoId, CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);

        var body = new Dictionary<string, object>
        {
            ["filters"] = new Dictionary<string, object>
            {
                ["video_ids"] = new[] { videoId }
            }
        };

        var response = await client.PostAsJsonAsync($"{BaseUrl}/video/list/", body, ct);
        await EnsureSuccessAsync(response, ct);

        var result = await response.Content.ReadFromJsonAsync<JsonElement>(ct);

        if (result.TryGetProperty("data", out var data) &&
            data.TryGetProperty("videos", out var videos))
        {
            // FirstOrDefault gives a default JsonElement whose ValueKind is Undefined when no
            // listed video has the requested id. The check below is how that case is detected.
            var video = videos.EnumerateArray().FirstOrDefault(v => v.TryGetProperty("id", out var vid) && vid.ValueKind == JsonValueKind.String && vid.GetString() == videoId);
            if (video.ValueKind != JsonValueKind.Undefined)
            {
                return ParseVideoResponse(video, videoId);
            }
        }

        // Reached when the reply has no data, no videos array or no entry with this id. The result
        // carries only the requested id and defaults, so callers cannot tell it apart from a video
        // whose fields are empty.
        return new TikTokVideoResponse { Id = videoId };
    }

    /// <summary>
    /// Returns one page only: maxResults goes out as max_count, and no cursor is sent or read. With
    /// the default, the request asks for 20 videos.
    /// </summary>
    public async Task<List<TikTokVideoResponse>> GetVideosAsync(Guid connectionId, int maxResults = 20, CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);

        var body = new Dictionary<string, object>
        {
            ["max_count"] = maxResults
        };

        var response = await client.PostAsJsonAsync($"{BaseUrl}/video/list/", body, ct);
        await EnsureSuccessAsync(response, ct);

        var result = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var videos = new List<TikTokVideoResponse>();

        if (result.TryGetProperty("data", out var data) &&
            data.TryGetProperty("videos", out var videosArray))
        {
            foreach (var video in videosArray.EnumerateArray())
            {
                // An empty default id means that a listed video without an id field comes back
                // with Id set to the empty string.
                videos.Add(ParseVideoResponse(video, string.Empty));
            }
        }

        return videos;
    }

    /// <summary>
    /// The fields query names each profile value that the parse below reads. A field dropped from
    /// the query would come back as its default rather than cause an error.
    /// </summary>
    public async Task<TikTokCreatorInfoResponse> GetCreatorInfoAsync(Guid connectionId, CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);

        var response = await client.GetAsync($"{BaseUrl}/user/info/?fields=open_id,union_id,display_name,avatar_url,follower_count,following_count,likes_count,video_count,is_verified", ct);
        await EnsureSuccessAsync(response, ct);

        var result = await response.Content.ReadFromJsonAsync<JsonElement>(ct);

        if (result.TryGetProperty("data", out var data) &&
            data.TryGetProperty("user", out var user))
        {
            // Missing keys fall back as follows: string fields to the empty string, AvatarUrl to
            // null, counts to 0 and IsVerified to false. For example, a user object with only
            // display_name yields zero followers and an empty OpenId.
            return new TikTokCreatorInfoResponse
            {
                OpenId = user.TryGetProperty("open_id", out var openId) ? openId.GetString() ?? string.Empty : string.Empty,
                UnionId = user.TryGetProperty("union_id", out var unionId) ? unionId.GetString() ?? string.Empty : string.Empty,
                DisplayName = user.TryGetProperty("display_name", out var displayName) ? displayName.GetString() ?? string.Empty : string.Empty,
                AvatarUrl = user.TryGetProperty("avatar_url", out var avatarUrl) ? avatarUrl.GetString() : null,
                FollowerCount = user.TryGetProperty("follower_count", out var followerCount) ? followerCount.GetInt64() : 0,
                FollowingCount = user.TryGetProperty("following_count", out var followingCount) ? followingCount.GetInt64() : 0,
                LikesCount = user.TryGetProperty("likes_count", out var likesCount) ? likesCount.GetInt64() : 0,
                VideoCount = user.TryGetProperty("video_count", out var videoCount) ? videoCount.GetInt64() : 0,
                IsVerified = user.TryGetProperty("is_verified", out var isVerified) && isVerified.GetBoolean()
            };
        }

        // Returned when the reply lacks data.user, so every field holds its type's default and
        // OpenId is not set.
        return new TikTokCreatorInfoResponse();
    }

    /// <summary>
    /// Creates a campaign under request.AdvertiserId and returns the id assigned by the ads API. It
    /// uses the same required-property parse as PublishVideoAsync.
    /// </summary>
    public async Task<string> CreateCampaignAsync(Guid connectionId, TikTokCampaignRequest request, CancellationToken ct = default)
    {
        var client = await CreateAdsClientAsync(connectionId, ct);

        var body = new Dictionary<string, object>
        {
            ["advertiser_id"] = request.AdvertiserId,
            ["campaign_name"] = request.CampaignName,
            ["objective_type"] = request.ObjectiveType,
            ["budget_mode"] = request.BudgetMode,
            ["budget"] = request.Budget,
            ["operation_status"] = request.OperationStatus
        };

        var response = await client.PostAsJsonAsync($"{AdsBaseUrl}/campaign/create/", body, ct);
        await EnsureSuccessAsync(response, ct);

        var result = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var campaignId = result.GetProperty("data").GetProperty("campaign_id").GetString()!;

        _logger.LogInformation("Created TikTok campaign {CampaignId}", campaignId);
        return campaignId;
    }

    public async Task UpdateCampaignAsync(Guid connectionId, string campaignId, TikTokCampaignRequest request, CancellationToken ct = default)
    {
        var client = await CreateAdsClientAsync(connectionId, ct);

        // Only the advertiser, the id, the name and the operation status are sent. Budget, budget
        // mode and objective from the same request type are not part of this call.
        var body = new Dictionary<string, object>
        {
            ["advertiser_id"] = request.AdvertiserId,
            ["campaign_id"] = campaignId,
            ["campaign_name"] = request.CampaignName,
            ["operation_status"] = request.OperationStatus
        };

        var response = await client.PostAsJsonAsync($"{AdsBaseUrl}/campaign/update/", body, ct);
        await EnsureSuccessAsync(response, ct);

        _logger.LogInformation("Updated TikTok campaign {CampaignId}", campaignId);
    }

    /// <summary>
    /// Builds campaign_ids as a bracketed list holding the single id, then reads the first entry of
    /// data.list.
    /// </summary>
    public async Task<TikTokCampaignResponse> GetCampaignAsync(Guid connectionId, string campaignId, CancellationToken ct = default)
    {
        var client = await CreateAdsClientAsync(connectionId, ct);

        var response = await client.GetAsync($"{AdsBaseUrl}/campaign/get/?campaign_ids=[{campaignId}]", ct);
        await EnsureSuccessAsync(response, ct);

        var result = await response.Content.ReadFromJsonAsync<JsonElement>(ct);

        if (result.TryGetProperty("data", out var data) &&
            data.TryGetProperty("list", out var campaigns))
        {
            // Only the first listed campaign is used, and its id is not compared with campaignId.
            // An empty list yields an Undefined element and so falls through to the fallback
            // below.
            var campaign = campaigns.EnumerateArray().FirstOrDefault();
            if (campaign.ValueKind != JsonValueKind.Undefined)
            {
                // If the entry lacks campaign_id or holds null there, the requested id is kept so
                // that the result still names the campaign asked for. A missing budget reads as 0,
                // and a present one must be a JSON number for GetDecimal.
                return new TikTokCampaignResponse
                {
                    CampaignId = campaign.TryGetProperty("campaign_id", out var id) ? id.GetString() ?? campaignId : campaignId,
                    CampaignName = campaign.TryGetProperty("campaign_name", out var name) ? name.GetString() ?? string.Empty : string.Empty,
                    ObjectiveType = campaign.TryGetProperty("objective_type", out var objective) ? objective.GetString() ?? string.Empty : string.Empty,
                    OperationStatus = campaign.TryGetProperty("operation_status", out var status) ? status.GetString() ?? string.Empty : string.Empty,
                    Budget = campaign.TryGetProperty("budget", out var budget) ? budget.GetDecimal() : 0
                };
            }
        }

        return new TikTokCampaignResponse { CampaignId = campaignId };
    }

    /// <summary>
    /// Sends no query parameters and maps every entry in data.list. Budget is not read here, so it
    /// stays at its default in each item, and a missing id becomes the empty string rather than a
    /// requested id.
    /// </summary>
    public async Task<List<TikTokCampaignResponse>> GetCampaignsAsync(Guid connectionId, CancellationToken ct = default)
    {
        var client = await CreateAdsClientAsync(connectionId, ct);

        var response = await client.GetAsync($"{AdsBaseUrl}/campaign/get/", ct);
        await EnsureSuccessAsync(response, ct);

        var result = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var campaigns = new List<TikTokCampaignResponse>();

        if (result.TryGetProperty("data", out var data) &&
            data.TryGetProperty("list", out var list))
        {
            foreach (var campaign in list.EnumerateArray())
            {
                campaigns.Add(new TikTokCampaignResponse
                {
                    CampaignId = campaign.TryGetProperty("campaign_id", out var id) ? id.GetString() ?? string.Empty : string.Empty,
                    CampaignName = campaign.TryGetProperty("campaign_name", out var name) ? name.GetString() ?? string.Empty : string.Empty,
                    ObjectiveType = campaign.TryGetProperty("objective_type", out var objective) ? objective.GetString() ?? string.Empty : string.Empty,
                    OperationStatus = campaign.TryGetProperty("operation_status", out var status) ? status.GetString() ?? string.Empty : string.Empty
                });
            }
        }

        return campaigns;
    }

    /// <summary>
    /// All nine fields are sent as given, with no optional keys, and adgroup_id is required in the
    /// reply.
    /// </summary>
    public async Task<string> CreateAdGroupAsync(Guid connectionId, TikTokAdGroupRequest request, CancellationToken ct = default)
    {
        var client = await CreateAdsClientAsync(connectionId, ct);

        var body = new Dictionary<string, object>
        {
            ["campaign_id"] = request.CampaignId,
            ["adgroup_name"] = request.AdgroupName,
            ["promotion_type"] = request.PromotionType,
            ["placement_type"] = request.PlacementType,
            ["budget"] = request.Budget,
            ["budget_mode"] = request.BudgetMode,
            ["billing_event"] = request.BillingEvent,
            ["bid_price"] = request.BidPrice,
            ["operation_status"] = request.OperationStatus
        };

        var response = await client.PostAsJsonAsync($"{AdsBaseUrl}/adgroup/create/", body, ct);
        await EnsureSuccessAsync(response, ct);

        var result = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var adGroupId = result.GetProperty("data").GetProperty("adgroup_id").GetString()!;

        _logger.LogInformation("Created TikTok ad group {AdGroupId}", adGroupId);
        return adGroupId;
    }

    public async Task<TikTokAdGroupResponse> GetAdGroupAsync(Guid connectionId, string adGroupId, CancellationToken ct = default)
    {
        var client = await CreateAdsClientAsync(connectionId, ct);

        // Follows the same single-id lookup as GetCampaignAsync: a bracketed id list, first entry
        // only, and a fallback to an object holding just the requested id.
        var response = await client.GetAsync($"{AdsBaseUrl}/adgroup/get/?adgroup_ids=[{adGroupId}]", ct);
        await EnsureSuccessAsync(response, ct);

        var result = await response.Content.ReadFromJsonAsync<JsonElement>(ct);

        if (result.TryGetProperty("data", out var data) &&
            data.TryGetProperty("list", out var adGroups))
        {
            var adGroup = adGroups.EnumerateArray().FirstOrDefault();
            if (adGroup.ValueKind != JsonValueKind.Undefined)
            {
                return new TikTokAdGroupResponse
                {
                    AdgroupId = adGroup.TryGetProperty("adgroup_id", out var id) ? id.GetString() ?? adGroupId : adGroupId,
                    CampaignId = adGroup.TryGetProperty("campaign_id", out var campaignId) ? campaignId.GetString() ?? string.Empty : string.Empty,
                    AdgroupName = adGroup.TryGetProperty("adgroup_name", out var name) ? name.GetString() ?? string.Empty : string.Empty,
                    OperationStatus = adGroup.TryGetProperty("operation_status", out var status) ? status.GetString() ?? string.Empty : string.Empty
                };
            }
        }

        return new TikTokAdGroupResponse { AdgroupId = adGroupId };
    }

    /// <summary>
    /// Creates an ad from an uploaded video referenced by video_id on the shared ad create
    /// endpoint.
    /// </summary>
    public async Task<string> CreateAdAsync(Guid connectionId, TikTokAdRequest request, CancellationToken ct = default)
    {
        var client = await CreateAdsClientAsync(connectionId, ct);

        var body = new Dictionary<string, object>
        {
            ["adgroup_id"] = request.AdgroupId,
            ["ad_name"] = request.AdName,
            ["ad_format"] = request.AdFormat,
            ["video_id"] = request.VideoId,
            ["operation_status"] = request.OperationStatus
        };

        // Ad text, call to action and landing page are each added only when non-empty, so both
        // null and the empty string leave the key out of the body.
        if (!string.IsNullOrEmpty(request.AdText))
        {
            body["ad_text"] = request.AdText;
        }

        if (!string.IsNullOrEmpty(request.CallToAction))
        {
            body["call_to_action"] = request.CallToAction;
        }

        if (!string.IsNullOrEmpty(request.LandingPageUrl))
        {
            body["landing_page_url"] = request.LandingPageUrl;
        }

        var response = await client.PostAsJsonAsync($"{AdsBaseUrl}/ad/create/", body, ct);
        await EnsureSuccessAsync(response, ct);

        var result = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var adId = result.GetProperty("data").GetProperty("ad_id").GetString()!;

        _logger.LogInformation("Created TikTok ad {AdId}", adId);
        return adId;
    }

    /// <summary>
    /// Mirrors GetAdGroupAsync for a single ad id, taking the first entry of data.list and keeping
    /// the requested id when the reply has none.
    /// </summary>
    public async Task<TikTokAdResponse> GetAdAsync(Guid connectionId, string adId, CancellationToken ct = default)
    {
        var client = await CreateAdsClientAsync(connectionId, ct);

        var response = await client.GetAsync($"{AdsBaseUrl}/ad/get/?ad_ids=[{adId}]", ct);
        await EnsureSuccessAsync(response, ct);

        var result = await response.Content.ReadFromJsonAsync<JsonElement>(ct);

        if (result.TryGetProperty("data", out var data) &&
            data.TryGetProperty("list", out var ads))
        {
            var ad = ads.EnumerateArray().FirstOrDefault();
            if (ad.ValueKind != JsonValueKind.Undefined)
            {
                return new TikTokAdResponse
                {
                    AdId = ad.TryGetProperty("ad_id", out var id) ? id.GetString() ?? adId : adId,
                    AdgroupId = ad.TryGetProperty("adgroup_id", out var adGroupId) ? adGroupId.GetString() ?? string.Empty : string.Empty,
                    AdName = ad.TryGetProperty("ad_name", out var name) ? name.GetString() ?? string.Empty : string.Empty,
                    OperationStatus = ad.TryGetProperty("operation_status", out var status) ? status.GetString() ?? string.Empty : string.Empty
                };
            }
        }

        return new TikTokAdResponse { AdId = adId };
    }

    /// <summary>
    /// Adds up per-ad metrics over the date range into one set of totals, then derives the ratios
    /// from those totals.
    /// </summary>
    public async Task<TikTokAnalyticsResponse> GetAnalyticsAsync(Guid connectionId, TikTokAnalyticsRequest request, CancellationToken ct = default)
    {
        var client = await CreateAdsClientAsync(connectionId, ct);

        // Both dates are written with a fixed pattern: four-digit year, two-digit month and
        // two-digit day, joined by hyphens.
        var startDate = request.StartDate.ToString("yyyy-MM-dd");
        var endDate = request.EndDate.ToString("yyyy-MM-dd");

        // The dimensions and metrics arrays are written as literal JSON text in the query. The
        // ctr, cpc and cpm metrics are requested, but the loop below reads only the additive
        // metrics.
        var url = $"{AdsBaseUrl}/report/integrated/get/?advertiser_id={request.AdvertiserId}&report_type=BASIC&dimensions=[\"ad_id\"]&metrics=[\"impressions\",\"clicks\",\"spend\",\"ctr\",\"cpc\",\"cpm\",\"conversions\",\"video_views\",\"reach\"]&data_level=AUCTION_AD&start_date={startDate}&end_date={endDate}";

        var response = await client.GetAsync(url, ct);
        await EnsureSuccessAsync(response, ct);

        var result = await response.Content.ReadFromJsonAsync<JsonElement>(ct);

        // Every total starts at its default, so an empty report yields zero for every metric and
        // every ratio.
        var analytics = new TikTokAnalyticsResponse();

        if (result.TryGetProperty("data", out var data) &&
            data.TryGetProperty("list", out var listItems))
        {
            // Each list item is one ad's row, and an item without a metrics object adds nothing.
            foreach (var item in listItems.EnumerateArray())
            {
                if (item.TryGetProperty("metrics", out var metrics))
                {
                    analytics.Impressions += metrics.TryGetProperty("impressions", out var impressions) ? impressions.GetInt64() : 0;
                    analytics.Clicks += metrics.TryGetProperty("clicks", out var clicks) ? clicks.GetInt64() : 0;
                    // Spend is summed as a decimal. The other counters are Int64 sums and expect
                    // JSON numbers.
                    analytics.Spend += metrics.TryGetProperty("spend", out var spend) ? spend.GetDecimal() : 0;
                    analytics.Conversions += metrics.TryGetProperty("conversions", out var conversions) ? conversions.GetInt64() : 0;
                    analytics.VideoViews += metrics.TryGetProperty("video_views", out var videoViews) ? videoViews.GetInt64() : 0;
                    analytics.Reach += metrics.TryGetProperty("reach", out var reach) ? reach.GetInt64() : 0;
                }
            }
        }

        // The ratios come from the summed totals, not from an average of per-ad ratios. For
        // example, 2000 impressions, 50 clicks and a spend of 25 give Ctr = 50/2000*100 = 2.5, Cpc
        // = 25/50 = 0.5 and Cpm = 25/2000*1000 = 12.5. The cast to decimal keeps the click ratio
        // from being integer division.
        analytics.Ctr = analytics.Impressions > 0 ? (decimal)analytics.Clicks / analytics.Impressions * 100 : 0;
        // Each ratio is 0 when its divisor is 0, which avoids the DivideByZeroException that
        // decimal division would throw.
        analytics.Cpc = analytics.Clicks > 0 ? analytics.Spend / analytics.Clicks : 0;
        analytics.Cpm = analytics.Impressions > 0 ? analytics.Spend / analytics.Impressions * 1000 : 0;

        return analytics;
    }

    /// <summary>
    /// Promotes an existing post on the same ad create endpoint. The post is named by
    /// tiktok_item_id plus an authorization code rather than by a video_id as in CreateAdAsync.
    /// </summary>
    public async Task<string> CreateSparkAdAsync(Guid connectionId, TikTokSparkAdRequest request, CancellationToken ct = default)
    {
        var client = await CreateAdsClientAsync(connectionId, ct);

        // A null call to action becomes LEARN_MORE, whereas CreateAdAsync leaves the key out; an
        // empty string is sent unchanged.
        var body = new Dictionary<string, object>
        {
            ["adgroup_id"] = request.AdgroupId,
            ["ad_name"] = request.AdName,
            ["ad_format"] = "SPARK_ADS",
            ["tiktok_item_id"] = request.TiktokItemId,
            ["auth_code"] = request.AuthCode,
            ["call_to_action"] = request.CallToAction ?? "LEARN_MORE",
            ["operation_status"] = request.OperationStatus
        };

        if (!string.IsNullOrEmpty(request.LandingPageUrl))
        {
            body["landing_page_url"] = request.LandingPageUrl;
        }

        var response = await client.PostAsJsonAsync($"{AdsBaseUrl}/ad/create/", body, ct);
        await EnsureSuccessAsync(response, ct);

        var result = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var adId = result.GetProperty("data").GetProperty("ad_id").GetString()!;

        _logger.LogInformation("Created TikTok Spark Ad {AdId}", adId);
        return adId;
    }

    /// <summary>
    /// Builds a CAROUSEL ad on the shared ad create endpoint, with the same call-to-action default
    /// as CreateSparkAdAsync.
    /// </summary>
    public async Task<string> CreateCarouselAdAsync(Guid connectionId, TikTokCarouselAdRequest request, CancellationToken ct = default)
    {
        var client = await CreateAdsClientAsync(connectionId, ct);

        // Takes only ImageId from each card and keeps the cards in their given order.
        var imageIds = request.Cards.Select(c => c.ImageId).ToList();

        var body = new Dictionary<string, object>
        {
            ["adgroup_id"] = request.AdgroupId,
            ["ad_name"] = request.AdName,
            ["ad_format"] = "CAROUSEL",
            ["image_ids"] = imageIds,
            ["call_to_action"] = request.CallToAction ?? "LEARN_MORE",
            ["operation_status"] = request.OperationStatus
        };

        if (!string.IsNullOrEmpty(request.LandingPageUrl))
        {
            body["landing_page_url"] = request.LandingPageUrl;
        }

        var response = await client.PostAsJsonAsync($"{AdsBaseUrl}/ad/create/", body, ct);
        await EnsureSuccessAsync(response, ct);

        var result = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var adId = result.GetProperty("data").GetProperty("ad_id").GetString()!;

        // The logged card count equals the number of image ids sent in the body.
        _logger.LogInformation("Created TikTok carousel ad {AdId} with {CardCount} cards", adId, request.Cards.Count);
        return adId;
    }

    #region Private Helpers

    /// <summary>
    /// Each call fetches a token and gets a new client from the factory, so the Bearer header set
    /// here belongs to that one instance and is not shared with another connection's client.
    /// </summary>
    private async Task<HttpClient> CreateAuthenticatedClientAsync(Guid connectionId, CancellationToken ct)
    {
        var accessToken = await _oauthService.GetValidAccessTokenAsync(connectionId, ct);

        var httpClient = _httpClientFactory.CreateClient("TikTok");
        httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        return httpClient;
    }

    /// <summary>
    /// Builds the ads API client: the token goes in an Access-Token header rather than
    /// Authorization, and the named client is TikTokAds rather than TikTok.
    /// </summary>
    private async Task<HttpClient> CreateAdsClientAsync(Guid connectionId, CancellationToken ct)
    {
        var accessToken = await _oauthService.GetValidAccessTokenAsync(connectionId, ct);

        var httpClient = _httpClientFactory.CreateClient("TikTokAds");
        httpClient.DefaultRequestHeaders.Add("Access-Token", accessToken);
        httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        return httpClient;
    }

    private static TikTokVideoResponse ParseVideoResponse(JsonElement video, string defaultId)
    {
        // The id falls back to defaultId when it is missing or null, and text fields fall back to
        // the empty string or null. create_time is read as seconds since the Unix epoch and
        // converted through DateTimeOffset, so the DateTime holds UTC time; when absent, the
        // current UTC time is used.
        return new TikTokVideoResponse
        {
            Id = video.TryGetProperty("id", out var id) ? id.GetString() ?? defaultId : defaultId,
            Title = video.TryGetProperty("title", out var title) ? title.GetString() ?? string.Empty : string.Empty,
            Description = video.TryGetProperty("video_description", out var desc) ? desc.GetString() : null,
            CoverImageUrl = video.TryGetProperty("cover_image_url", out var cover) ? cover.GetString() : null,
            ShareUrl = video.TryGetProperty("share_url", out var share) ? share.GetString() : null,
            CreatedAt = video.TryGetProperty("create_time", out var created) ? DateTimeOffset.FromUnixTimeSeconds(created.GetInt64()).DateTime : DateTime.UtcNow,
            ViewCount = video.TryGetProperty("view_count", out var views) ? views.GetInt64() : 0,
            LikeCount = video.TryGetProperty("like_count", out var likes) ? likes.GetInt64() : 0,
            CommentCount = video.TryGetProperty("comment_count", out var comments) ? comments.GetInt64() : 0,
            ShareCount = video.TryGetProperty("share_count", out var shares) ? shares.GetInt64() : 0
        };
    }

    /// <summary>
    /// Leaves any 2xx response untouched. Otherwise it reads the whole body and throws an
    /// HttpRequestException whose message holds the status and body text, so callers see the
    /// platform's error payload.
    /// </summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken ct)
    {
        if (!response.IsSuccessStatusCode)
        {
            var content = await response.Content.ReadAsStringAsync(ct);
            throw new HttpRequestException($"TikTok API error {response.StatusCode}: {content}");
        }
    }

    #endregion
}
