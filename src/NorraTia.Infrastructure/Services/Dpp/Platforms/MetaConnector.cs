/*
 * Sends Graph API requests for one stored OAuth connection and maps the JSON replies into DTOs.
 * Each public method first calls CreateAuthenticatedClientAsync to get a client carrying a Bearer
 * token. Methods that address an ad account also load the connection and build act_{id} paths from
 * ExternalAccountId. Requests are form-encoded POSTs, GETs with field lists in the query, or
 * DELETEs, and each response passes EnsureSuccessAsync before its body is read as a JsonElement.
 * Ads take two calls (a creative, then an ad that references it), and Instagram posts take two (a
 * container, then a publish call).
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using NorraTia.Application.DTOs.Dpp;
using NorraTia.Application.Interfaces.Dpp;

namespace NorraTia.Infrastructure.Services.Dpp.Platforms;

/// <summary>
/// Meta (Facebook/Instagram) Marketing API connector for real platform operations.
/// Implements ad campaign management, insights retrieval, Page publishing, and Instagram management.
/// Uses a fixed Graph API version for all endpoints.
/// </summary>
public class MetaConnector : IMetaConnector
{
    /// <summary>
    /// Supplies both the bearer token and the connection record. ExternalAccountId on that record
    /// is the account id used by the ad-account endpoints and by SendInstagramMessageAsync.
    /// </summary>
    private readonly IDppOAuthService _oauthService;
    /// <summary>
    /// Clients are requested by the name "Meta", so handlers and timeouts come from that named
    /// registration. Every URL here is absolute because it is built from BaseUrl.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<MetaConnector> _logger;
    private const string ApiVersion = "v18.0";
    /// <summary>
    /// A const interpolated string, so it is fixed at compile time from ApiVersion. Every request
    /// URL starts with it, so changing ApiVersion moves all endpoints together.
    /// </summary>
    private const string BaseUrl = $"https://graph.facebook.com/{ApiVersion}";

    public MetaConnector(
        IDppOAuthService oauthService,
        IHttpClientFactory httpClientFactory,
        ILogger<MetaConnector> logger)
    {
        _oauthService = oauthService;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    public async Task<string> CreateCampaignAsync(Guid connectionId, MetaCampaignRequest request, CancellationToken ct = default)
    {
        // The token is fetched before the connection is read. A connection without
        // ExternalAccountId therefore still costs a token lookup before the
        // InvalidOperationException below.
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);
        var conn = await _oauthService.GetConnectionAsync(connectionId, ct);
        // Ad-account endpoints are addressed as act_{id}, so ExternalAccountId must be stored
        // without the "act_" prefix. A missing connection or id throws before any request is sent.
        var adAccountId = conn?.ExternalAccountId ?? throw new InvalidOperationException("No ad account configured");

        // SpecialAdCategories is sent as given, so it must already be a JSON array string. Null
        // becomes the empty array "[]". Name, Objective and Status go out unchanged.
        var parameters = new Dictionary<string, string>
        {
            ["name"] = request.Name,
            ["objective"] = request.Objective,
            ["status"] = request.Status,
            ["special_ad_categories"] = request.SpecialAdCategories ?? "[]"
        };

        // Add budget (in dollars, Meta API uses cents)
        if (request.DailyBudget.HasValue)
            parameters["daily_budget"] = ((int)(request.DailyBudget.Value * 100)).ToString();

        // Budgets go out as whole cents. The amount is multiplied by 100 and the int cast
        // truncates, so 25.999 becomes 2599.9 and then 2599, not 2600. Every budget and price in
        // this class uses the same conversion.
        if (request.LifetimeBudget.HasValue)
            parameters["lifetime_budget"] = ((int)(request.LifetimeBudget.Value * 100)).ToString();

        // In this format string T and Z are copied literally and no time-zone conversion happens.
        // StartTime and EndTime must already hold UTC for the Z suffix to be true: a local 14:30
        // is sent as 14:30Z.
        if (request.StartTime.HasValue)
            parameters["start_time"] = request.StartTime.Value.ToString("yyyy-MM-ddTHH:mm:ssZ");

        if (request.EndTime.HasValue)
            parameters["end_time"] = request.EndTime.Value.ToString("yyyy-MM-ddTHH:mm:ssZ");

        var content = new FormUrlEncodedContent(parameters);
        // The campaign is created under the ad account, which is why this path needs act_{id}. The
        // update methods address the campaign id directly.
        var response = await client.PostAsync($"{BaseUrl}/act_{adAccountId}/campaigns", content, ct);
        await EnsureSuccessAsync(response, ct);

        var result = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        // GetProperty throws KeyNotFoundException if the reply has no id. The null-forgiving
        // operator only quiets the compiler and does not guard against a JSON null.
        var campaignId = result.GetProperty("id").GetString()!;

        _logger.LogInformation("Created Meta campaign {CampaignId} for connection {ConnectionId}", campaignId, connectionId);
        return campaignId;
    }

    /// <summary>
    /// Only name, status and daily budget are sent. Lifetime budget, schedule and objective cannot
    /// be changed through this method.
    /// </summary>
    public async Task UpdateCampaignAsync(Guid connectionId, string campaignId, MetaCampaignRequest request, CancellationToken ct = default)
    {
        // No connection lookup is needed here because the campaign id alone addresses the object,
        // so updates work even when ExternalAccountId is unset.
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);

        var parameters = new Dictionary<string, string>
        {
            ["name"] = request.Name,
            ["status"] = request.Status
        };

        // Without a daily budget the field is left out of the request entirely, so no budget value
        // is sent.
        if (request.DailyBudget.HasValue)
            parameters["daily_budget"] = ((int)(request.DailyBudget.Value * 100)).ToString();

        var content = new FormUrlEncodedContent(parameters);
        // Updates are POSTs to the object's own id. UpdateCampaignStatusAsync uses the same
        // endpoint.
        var response = await client.PostAsync($"{BaseUrl}/{campaignId}", content, ct);
        await EnsureSuccessAsync(response, ct);

        _logger.LogInformation("Updated Meta campaign {CampaignId}", campaignId);
    }

    /// <summary>
    /// Sends only the status field, so name and budget are not part of this request.
    /// UpdateCampaignAsync, by contrast, always resends the name.
    /// </summary>
    public async Task UpdateCampaignStatusAsync(Guid connectionId, string campaignId, string status, CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);

        var content = new FormUrlEncodedContent(new Dictionary<string, string> { ["status"] = status });
        var response = await client.PostAsync($"{BaseUrl}/{campaignId}", content, ct);
        await EnsureSuccessAsync(response, ct);

        _logger.LogInformation("Updated Meta campaign {CampaignId} status to {Status}", campaignId, status);
    }

    public async Task<MetaCampaignResponse> GetCampaignAsync(Guid connectionId, string campaignId, CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);
        // This field list matches what ParseCampaignResponse reads. Dropping a field here makes
        // the matching DTO property fall back to empty or null rather than fail.
        var response = await client.GetAsync($"{BaseUrl}/{campaignId}?fields=id,name,objective,status,created_time,updated_time", ct);
        await EnsureSuccessAsync(response, ct);

        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        return ParseCampaignResponse(json);
    }

    public async Task<List<MetaCampaignResponse>> GetCampaignsAsync(Guid connectionId, CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);
        var conn = await _oauthService.GetConnectionAsync(connectionId, ct);
        var adAccountId = conn?.ExternalAccountId ?? throw new InvalidOperationException("No ad account configured");

        // Only the first page of up to 100 campaigns is read. The paging cursor is not followed.
        var response = await client.GetAsync($"{BaseUrl}/act_{adAccountId}/campaigns?fields=id,name,objective,status,created_time,updated_time&limit=100", ct);
        await EnsureSuccessAsync(response, ct);

        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var campaigns = new List<MetaCampaignResponse>();

        // If "data" is absent, an empty list is returned instead of throwing.
        if (json.TryGetProperty("data", out var data))
        {
            foreach (var item in data.EnumerateArray())
            {
                // Each item is parsed with the same helper as a single campaign. An item without
                // an id throws, which aborts the whole list.
                campaigns.Add(ParseCampaignResponse(item));
            }
        }

        return campaigns;
    }

    public async Task<string> CreateAdSetAsync(Guid connectionId, MetaAdSetRequest request, CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);
        var conn = await _oauthService.GetConnectionAsync(connectionId, ct);
        var adAccountId = conn?.ExternalAccountId ?? throw new InvalidOperationException("No ad account configured");

        // Null BillingEvent and OptimizationGoal fall back to IMPRESSIONS and LINK_CLICKS.
        // CampaignId is sent unchanged and ties the new set to its parent campaign.
        var parameters = new Dictionary<string, string>
        {
            ["name"] = request.Name,
            ["campaign_id"] = request.CampaignId,
            ["status"] = request.Status,
            ["billing_event"] = request.BillingEvent ?? "IMPRESSIONS",
            ["optimization_goal"] = request.OptimizationGoal ?? "LINK_CLICKS"
        };

        if (request.DailyBudget.HasValue)
            parameters["daily_budget"] = ((int)(request.DailyBudget.Value * 100)).ToString();

        if (request.LifetimeBudget.HasValue)
            parameters["lifetime_budget"] = ((int)(request.LifetimeBudget.Value * 100)).ToString();

        // Targeting becomes one JSON string field. SerializeTargeting decides which of its
        // properties are written.
        if (request.Targeting != null)
            parameters["targeting"] = SerializeTargeting(request.Targeting);

        if (request.StartTime.HasValue)
            parameters["start_time"] = request.StartTime.Value.ToString("yyyy-MM-ddTHH:mm:ssZ");

        if (request.EndTime.HasValue)
            parameters["end_time"] = request.EndTime.Value.ToString("yyyy-MM-ddTHH:mm:ssZ");

        var content = new FormUrlEncodedContent(parameters);
        var response = await client.PostAsync($"{BaseUrl}/act_{adAccountId}/adsets", content, ct);
        await EnsureSuccessAsync(response, ct);

        var result = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var adSetId = result.GetProperty("id").GetString()!;

        _logger.LogInformation("Created Meta ad set {AdSetId} for campaign {CampaignId}", adSetId, request.CampaignId);
        return adSetId;
    }

    /// <summary>
    /// Sends name and status, plus daily budget and targeting when set. Lifetime budget, billing
    /// event, optimization goal and schedule from the request are not sent by this method.
    /// </summary>
    public async Task UpdateAdSetAsync(Guid connectionId, string adSetId, MetaAdSetRequest request, CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);

        var parameters = new Dictionary<string, string>
        {
            ["name"] = request.Name,
            ["status"] = request.Status
        };

        if (request.DailyBudget.HasValue)
            parameters["daily_budget"] = ((int)(request.DailyBudget.Value * 100)).ToString();

        if (request.Targeting != null)
            parameters["targeting"] = SerializeTargeting(request.Targeting);

        var content = new FormUrlEncodedContent(parameters);
        var response = await client.PostAsync($"{BaseUrl}/{adSetId}", content, ct);
        await EnsureSuccessAsync(response, ct);

        _logger.LogInformation("Updated Meta ad set {AdSetId}", adSetId);
    }

    public async Task<MetaAdSetResponse> GetAdSetAsync(Guid connectionId, string adSetId, CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);
        // Only four fields are requested, so only Id, Name, CampaignId and Status are filled in
        // the returned DTO. Missing optional fields become empty strings.
        var response = await client.GetAsync($"{BaseUrl}/{adSetId}?fields=id,name,campaign_id,status", ct);
        await EnsureSuccessAsync(response, ct);

        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        return new MetaAdSetResponse
        {
            Id = json.GetProperty("id").GetString()!,
            Name = json.TryGetProperty("name", out var n) ? n.GetString()! : string.Empty,
            CampaignId = json.TryGetProperty("campaign_id", out var c) ? c.GetString()! : string.Empty,
            Status = json.TryGetProperty("status", out var s) ? s.GetString()! : string.Empty
        };
    }

    /// <summary>
    /// Makes two POSTs: the creative first, then the ad. If the second fails, the creative from the
    /// first has already been created and is not removed here.
    /// </summary>
    public async Task<string> CreateAdAsync(Guid connectionId, MetaAdRequest request, CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);
        var conn = await _oauthService.GetConnectionAsync(connectionId, ct);
        var adAccountId = conn?.ExternalAccountId ?? throw new InvalidOperationException("No ad account configured");

        // First create ad creative
        var creativeId = await CreateAdCreativeAsync(client, adAccountId, request.Creative, ct);

        // The creative field is a JSON object written by hand around the id from the creative
        // reply. For example, id 123 gives {"creative_id":"123"}.
        var parameters = new Dictionary<string, string>
        {
            ["name"] = request.Name,
            ["adset_id"] = request.AdSetId,
            ["status"] = request.Status,
            ["creative"] = $"{{\"creative_id\":\"{creativeId}\"}}"
        };

        var content = new FormUrlEncodedContent(parameters);
        var response = await client.PostAsync($"{BaseUrl}/act_{adAccountId}/ads", content, ct);
        await EnsureSuccessAsync(response, ct);

        var result = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var adId = result.GetProperty("id").GetString()!;

        _logger.LogInformation("Created Meta ad {AdId} for ad set {AdSetId}", adId, request.AdSetId);
        return adId;
    }

    public async Task<MetaAdResponse> GetAdAsync(Guid connectionId, string adId, CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);
        // Only id, name, adset_id and status are requested. The DTO's other text fields fall back
        // to empty strings when absent.
        var response = await client.GetAsync($"{BaseUrl}/{adId}?fields=id,name,adset_id,status", ct);
        await EnsureSuccessAsync(response, ct);

        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        return new MetaAdResponse
        {
            Id = json.GetProperty("id").GetString()!,
            Name = json.TryGetProperty("name", out var n) ? n.GetString()! : string.Empty,
            AdSetId = json.TryGetProperty("adset_id", out var a) ? a.GetString()! : string.Empty,
            Status = json.TryGetProperty("status", out var s) ? s.GetString()! : string.Empty
        };
    }

    /// <summary>
    /// A creative must exist first, because ads reference it by id. The creative name is built from
    /// the UTC time in seconds, so two creatives made in the same second get the same name.
    /// </summary>
    private async Task<string> CreateAdCreativeAsync(HttpClient client, string adAccountId, MetaCreative creative, CancellationToken ct)
    {
        // The spec is built as nested dictionaries so that image_hash can be added afterwards. The
        // casts further down rely on exactly this nesting.
        var creativeData = new Dictionary<string, object>
        {
            ["name"] = $"Creative_{DateTime.UtcNow:yyyyMMddHHmmss}",
            ["object_story_spec"] = new Dictionary<string, object>
            {
                ["link_data"] = new Dictionary<string, object>
                {
                    ["message"] = creative.Body,
                    ["name"] = creative.Title,
                    ["link"] = creative.LinkUrl ?? "",
                    ["call_to_action"] = new { type = creative.CallToAction ?? "LEARN_MORE" }
                }
            }
        };

        // image_hash is only added when a hash was uploaded earlier. With no hash, the link ad has
        // no image of its own.
        if (!string.IsNullOrEmpty(creative.ImageHash))
            ((Dictionary<string, object>)((Dictionary<string, object>)creativeData["object_story_spec"])["link_data"])["image_hash"] = creative.ImageHash;

        // Values declared as object are serialized by their runtime type. The nested dictionaries
        // therefore become JSON objects, and the anonymous call_to_action becomes
        // {"type":"LEARN_MORE"} when no CallToAction is given.
        var json = JsonSerializer.Serialize(creativeData);
        // The whole creative is JSON-serialized into a single "creative" form field.
        var content = new FormUrlEncodedContent(new Dictionary<string, string> { ["creative"] = json });
        // The creative is created under the ad account. Only its id is read from the reply.
        var response = await client.PostAsync($"{BaseUrl}/act_{adAccountId}/adcreatives", content, ct);
        await EnsureSuccessAsync(response, ct);

        var result = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        return result.GetProperty("id").GetString()!;
    }

    /// <summary>
    /// The returned hash is the value that CreateAdCreativeAsync expects in MetaCreative.ImageHash.
    /// The carousel, collection and stories methods expect it as their image hash.
    /// </summary>
    public async Task<string> UploadImageAsync(Guid connectionId, Stream image, string fileName, CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);
        var conn = await _oauthService.GetConnectionAsync(connectionId, ct);
        var adAccountId = conn?.ExternalAccountId ?? throw new InvalidOperationException("No ad account configured");

        // Meta requires hash-based upload for images
        using var content = new MultipartFormDataContent();
        // The whole upload is buffered in memory. The stream is read from its current position, so
        // the caller must rewind it first.
        using var memoryStream = new MemoryStream();
        await image.CopyToAsync(memoryStream, ct);
        var bytes = memoryStream.ToArray();
        // The bytes go into a multipart part named source, with fileName as its file name. No
        // content type is set on the part.
        content.Add(new ByteArrayContent(bytes), "source", fileName);

        var response = await client.PostAsync($"{BaseUrl}/act_{adAccountId}/adimages", content, ct);
        await EnsureSuccessAsync(response, ct);

        var result = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        // The response keys images by file name. Only one file is sent, so the first entry holds
        // its hash. An empty object would make First throw.
        var images = result.GetProperty("images");
        var firstImage = images.EnumerateObject().First();
        var hash = firstImage.Value.GetProperty("hash").GetString()!;

        _logger.LogInformation("Uploaded image with hash {ImageHash}", hash);
        return hash;
    }

    /// <summary>
    /// Returns the video id that the carousel, collection and stories methods accept as their video
    /// id.
    /// </summary>
    public async Task<string> UploadVideoAsync(Guid connectionId, Stream video, string fileName, CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);
        var conn = await _oauthService.GetConnectionAsync(connectionId, ct);
        var adAccountId = conn?.ExternalAccountId ?? throw new InvalidOperationException("No ad account configured");

        using var content = new MultipartFormDataContent();
        using var memoryStream = new MemoryStream();
        // Videos are buffered whole and sent in a single request, so very large files use a
        // matching amount of memory.
        await video.CopyToAsync(memoryStream, ct);
        var bytes = memoryStream.ToArray();
        content.Add(new ByteArrayContent(bytes), "source", fileName);

        var response = await client.PostAsync($"{BaseUrl}/act_{adAccountId}/advideos", content, ct);
        await EnsureSuccessAsync(response, ct);

        var result = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        // Only the id is read from the reply. The method does not wait for any processing of the
        // video.
        var videoId = result.GetProperty("id").GetString()!;
        _logger.LogInformation("Uploaded video {VideoId}", videoId);
        return videoId;
    }

    public async Task<MetaInsightsResponse> GetInsightsAsync(Guid connectionId, string objectId, MetaInsightsRequest request, CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);

        // This mapping duplicates GetDatePresetString. Unknown presets, including Custom, fall
        // back to last_7d.
        var datePreset = request.DatePreset switch
        {
            MetaDatePreset.Today => "today",
            MetaDatePreset.Yesterday => "yesterday",
            MetaDatePreset.Last7Days => "last_7d",
            MetaDatePreset.Last14Days => "last_14d",
            MetaDatePreset.Last30Days => "last_30d",
            MetaDatePreset.Last90Days => "last_90d",
            MetaDatePreset.ThisMonth => "this_month",
            MetaDatePreset.LastMonth => "last_month",
            _ => "last_7d"
        };

        // Fields and level are placed into the URL without escaping. Values must already be
        // URL-safe.
        var fields = string.Join(",", request.Fields);
        // Fields are joined with commas: ["impressions","spend"] gives fields=impressions,spend.
        // An empty Fields list sends fields= with nothing after it. Level is written through its
        // ToString form.
        var url = $"{BaseUrl}/{objectId}/insights?fields={fields}&date_preset={datePreset}&level={request.Level}";

        // Custom ranges replace date_preset with time_range, and only when both dates are set.
        // Otherwise Custom falls back to the last_7d preset. The braces are doubled in the
        // interpolated string so the JSON object appears literally.
        if (request.DatePreset == MetaDatePreset.Custom && request.DateStart.HasValue && request.DateEnd.HasValue)
            url = $"{BaseUrl}/{objectId}/insights?fields={fields}&time_range={{\"since\":\"{request.DateStart:yyyy-MM-dd}\",\"until\":\"{request.DateEnd:yyyy-MM-dd}\"}}&level={request.Level}";

        // The same request shape serves any object id, such as a campaign, ad set or ad. The
        // insights edge is appended to whatever id is given.
        var response = await client.GetAsync(url, ct);
        await EnsureSuccessAsync(response, ct);

        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        // The whole reply is handed to ParseInsightsResponse, which reads a single row.
        return ParseInsightsResponse(json);
    }

    /// <summary>
    /// Posts with the connection's own token from CreateAuthenticatedClientAsync. The per-Page
    /// tokens returned by GetPagesAsync are not used here.
    /// </summary>
    public async Task<string> PublishPostAsync(Guid connectionId, MetaPostRequest request, CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);

        var parameters = new Dictionary<string, string>
        {
            ["message"] = request.Message
        };

        if (!string.IsNullOrEmpty(request.Link))
            parameters["link"] = request.Link;

        // A scheduled post must be sent unpublished. The time is sent as Unix seconds.
        if (request.ScheduledPublishTime.HasValue)
        {
            parameters["published"] = "false";
            // The cast to DateTimeOffset treats an Unspecified DateTime as local time. For the
            // Unix seconds to be right, callers should pass a UTC or Local DateTime.
            parameters["scheduled_publish_time"] = ((DateTimeOffset)request.ScheduledPublishTime.Value).ToUnixTimeSeconds().ToString();
        }

        var content = new FormUrlEncodedContent(parameters);
        // The post goes to the feed edge of request.PageId. The connection's ExternalAccountId
        // plays no part.
        var response = await client.PostAsync($"{BaseUrl}/{request.PageId}/feed", content, ct);
        await EnsureSuccessAsync(response, ct);

        var result = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var postId = result.GetProperty("id").GetString()!;

        _logger.LogInformation("Published post {PostId} to page {PageId}", postId, request.PageId);
        return postId;
    }

    public async Task<MetaPostResponse> GetPostAsync(Guid connectionId, string postId, CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);
        // summary(true) makes likes and comments carry a summary object with total_count, which is
        // where the counts below are read. shares is read from its count property.
        var response = await client.GetAsync($"{BaseUrl}/{postId}?fields=id,message,created_time,permalink_url,likes.summary(true),comments.summary(true),shares", ct);
        await EnsureSuccessAsync(response, ct);

        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);

        // Each count defaults to 0 when its object is missing. If likes.summary exists without
        // total_count, GetProperty throws instead.
        return new MetaPostResponse
        {
            Id = json.GetProperty("id").GetString()!,
            Message = json.TryGetProperty("message", out var m) ? m.GetString()! : string.Empty,
            CreatedTime = json.TryGetProperty("created_time", out var ct2) ? DateTime.Parse(ct2.GetString()!) : null,
            PermalinkUrl = json.TryGetProperty("permalink_url", out var p) ? p.GetString() : null,
            Likes = json.TryGetProperty("likes", out var l) && l.TryGetProperty("summary", out var ls) ? ls.GetProperty("total_count").GetInt32() : 0,
            Comments = json.TryGetProperty("comments", out var c) && c.TryGetProperty("summary", out var cs) ? cs.GetProperty("total_count").GetInt32() : 0,
            Shares = json.TryGetProperty("shares", out var s) ? s.GetProperty("count").GetInt32() : 0
        };
    }

    public async Task DeletePostAsync(Guid connectionId, string postId, CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);
        // Deletion is a DELETE on the object id. Since any non-success reply throws, returning
        // normally means the API accepted the request.
        var response = await client.DeleteAsync($"{BaseUrl}/{postId}", ct);
        await EnsureSuccessAsync(response, ct);

        _logger.LogInformation("Deleted post {PostId}", postId);
    }

    /// <summary>
    /// Reads a single reply page. The paging cursor is not followed, so an account with many
    /// audiences returns only the first batch.
    /// </summary>
    public async Task<List<MetaAudienceResponse>> GetCustomAudiencesAsync(Guid connectionId, CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);
        var conn = await _oauthService.GetConnectionAsync(connectionId, ct);
        var adAccountId = conn?.ExternalAccountId ?? throw new InvalidOperationException("No ad account configured");

        var response = await client.GetAsync($"{BaseUrl}/act_{adAccountId}/customaudiences?fields=id,name,approximate_count,subtype", ct);
        await EnsureSuccessAsync(response, ct);

        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var audiences = new List<MetaAudienceResponse>();

        if (json.TryGetProperty("data", out var data))
        {
            foreach (var item in data.EnumerateArray())
            {
                // approximate_count is read with GetInt32, so a value that is not an integer
                // within int range makes GetInt32 throw.
                audiences.Add(new MetaAudienceResponse
                {
                    Id = item.GetProperty("id").GetString()!,
                    Name = item.TryGetProperty("name", out var n) ? n.GetString()! : string.Empty,
                    ApproximateCount = item.TryGetProperty("approximate_count", out var c) ? c.GetInt32() : 0,
                    Subtype = item.TryGetProperty("subtype", out var s) ? s.GetString()! : string.Empty
                });
            }
        }

        return audiences;
    }

    public async Task<List<MetaPageResponse>> GetPagesAsync(Guid connectionId, CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);
        // The page list includes each Page's own access token.
        var response = await client.GetAsync($"{BaseUrl}/me/accounts?fields=id,name,category,access_token,followers_count", ct);
        await EnsureSuccessAsync(response, ct);

        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var pages = new List<MetaPageResponse>();

        if (json.TryGetProperty("data", out var data))
        {
            foreach (var item in data.EnumerateArray())
            {
                // Category and AccessToken stay null when absent, while Name becomes an empty
                // string. Followers is 0 when followers_count is missing.
                pages.Add(new MetaPageResponse
                {
                    Id = item.GetProperty("id").GetString()!,
                    Name = item.TryGetProperty("name", out var n) ? n.GetString()! : string.Empty,
                    Category = item.TryGetProperty("category", out var c) ? c.GetString() : null,
                    AccessToken = item.TryGetProperty("access_token", out var a) ? a.GetString() : null,
                    Followers = item.TryGetProperty("followers_count", out var f) ? f.GetInt32() : 0
                });
            }
        }

        // Only the count is logged. The Page access tokens in the list are not written to the log.
        _logger.LogInformation("Retrieved {Count} pages for connection {ConnectionId}", pages.Count, connectionId);
        return pages;
    }

    /// <summary>
    /// The date range comes only from the preset. Custom and any other unmapped value become
    /// last_7d here, and DateStart and DateEnd are not read.
    /// </summary>
    public async Task<MetaPageInsightsResponse> GetPageInsightsAsync(Guid connectionId, string pageId, MetaInsightsRequest request, CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);

        var datePreset = GetDatePresetString(request.DatePreset);
        // Four Page metrics are requested with period=day. The loop below sums the daily values of
        // each metric into one total.
        var response = await client.GetAsync($"{BaseUrl}/{pageId}/insights?metric=page_views_total,page_post_engagements,page_impressions,page_fan_adds&period=day&date_preset={datePreset}", ct);
        await EnsureSuccessAsync(response, ct);

        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var insights = new MetaPageInsightsResponse();

        if (json.TryGetProperty("data", out var data))
        {
            foreach (var metric in data.EnumerateArray())
            {
                // A metric without name or values throws, because GetProperty is used here rather
                // than TryGetProperty.
                var name = metric.GetProperty("name").GetString()!;
                var values = metric.GetProperty("values");
                // Daily values are summed over the preset period. For example, daily 10, 20 and 5
                // give 35. A missing "value" counts as 0.
                var total = values.EnumerateArray().Sum(v => v.TryGetProperty("value", out var val) ? val.GetInt64() : 0);

                // Metric names not listed leave their DTO property at its default. A name that
                // appears twice overwrites the earlier total.
                switch (name)
                {
                    case "page_views_total": insights.PageViews = total; break;
                    case "page_post_engagements": insights.PostEngagements = total; break;
                    case "page_impressions": insights.PageImpressions = total; break;
                    // The follower total is narrowed to int, so it would wrap if it exceeded int
                    // range.
                    case "page_fan_adds": insights.NewFollowers = (int)total; break;
                }
            }
        }

        return insights;
    }

    /// <summary>
    /// Reads one reply page of comments. Unlike the Instagram comment method, replies are not
    /// expanded here.
    /// </summary>
    public async Task<List<MetaCommentResponse>> GetCommentsAsync(Guid connectionId, string postId, CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);
        var response = await client.GetAsync($"{BaseUrl}/{postId}/comments?fields=id,message,from,created_time,like_count", ct);
        await EnsureSuccessAsync(response, ct);

        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var comments = new List<MetaCommentResponse>();

        if (json.TryGetProperty("data", out var data))
        {
            foreach (var item in data.EnumerateArray())
            {
                var comment = new MetaCommentResponse
                {
                    Id = item.GetProperty("id").GetString()!,
                    Message = item.TryGetProperty("message", out var m) ? m.GetString()! : string.Empty,
                    CreatedTime = item.TryGetProperty("created_time", out var ct2) ? DateTime.Parse(ct2.GetString()!) : null,
                    LikeCount = item.TryGetProperty("like_count", out var l) ? l.GetInt32() : 0,
                };

                // FromId and FromName are set only when a from object is present. Otherwise they
                // keep their defaults.
                if (item.TryGetProperty("from", out var from))
                {
                    comment.FromId = from.TryGetProperty("id", out var fid) ? fid.GetString() : null;
                    comment.FromName = from.TryGetProperty("name", out var fn) ? fn.GetString() : null;
                }

                comments.Add(comment);
            }
        }

        return comments;
    }

    /// <summary>
    /// A reply to a Page comment is posted to that comment's own comments edge. The Instagram
    /// version posts to replies instead.
    /// </summary>
    public async Task<string> ReplyToCommentAsync(Guid connectionId, string commentId, string message, CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);

        var content = new FormUrlEncodedContent(new Dictionary<string, string> { ["message"] = message });
        var response = await client.PostAsync($"{BaseUrl}/{commentId}/comments", content, ct);
        await EnsureSuccessAsync(response, ct);

        var result = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var replyId = result.GetProperty("id").GetString()!;

        _logger.LogInformation("Replied to comment {CommentId} with reply {ReplyId}", commentId, replyId);
        return replyId;
    }

    public async Task DeleteCommentAsync(Guid connectionId, string commentId, CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);
        var response = await client.DeleteAsync($"{BaseUrl}/{commentId}", ct);
        await EnsureSuccessAsync(response, ct);

        _logger.LogInformation("Deleted comment {CommentId}", commentId);
    }

    public async Task<List<MetaInstagramAccountResponse>> GetInstagramAccountsAsync(Guid connectionId, CancellationToken ct = default)
    {
        // Instagram accounts are found through the user's Pages. One request expands
        // instagram_business_account on each Page rather than calling a direct list.
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);
        // Pages without a linked Instagram business account are skipped below, so the result can
        // hold fewer entries than there are pages.
        var pagesResponse = await client.GetAsync($"{BaseUrl}/me/accounts?fields=id,instagram_business_account{{id,username,name,profile_picture_url,followers_count,media_count}}", ct);
        await EnsureSuccessAsync(pagesResponse, ct);

        var json = await pagesResponse.Content.ReadFromJsonAsync<JsonElement>(ct);
        var accounts = new List<MetaInstagramAccountResponse>();

        if (json.TryGetProperty("data", out var data))
        {
            foreach (var page in data.EnumerateArray())
            {
                // Only the nested account is read and the Page's own id is dropped, so the result
                // does not record which Page an account belongs to.
                if (page.TryGetProperty("instagram_business_account", out var ig))
                {
                    accounts.Add(new MetaInstagramAccountResponse
                    {
                        Id = ig.GetProperty("id").GetString()!,
                        Username = ig.TryGetProperty("username", out var u) ? u.GetString()! : string.Empty,
                        Name = ig.TryGetProperty("name", out var n) ? n.GetString() : null,
                        ProfilePictureUrl = ig.TryGetProperty("profile_picture_url", out var pic) ? pic.GetString() : null,
                        FollowersCount = ig.TryGetProperty("followers_count", out var f) ? f.GetInt32() : 0,
                        MediaCount = ig.TryGetProperty("media_count", out var m) ? m.GetInt32() : 0,
                    });
                }
            }
        }

        _logger.LogInformation("Retrieved {Count} Instagram accounts for connection {ConnectionId}", accounts.Count, connectionId);
        return accounts;
    }

    public async Task<string> PublishInstagramPostAsync(Guid connectionId, MetaInstagramPostRequest request, CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);

        // Step 1: Create media container
        var parameters = new Dictionary<string, string>
        {
            ["caption"] = request.Caption
        };

        // An image wins over a video. A video is always published as REELS. If neither is given,
        // only the caption is sent.
        if (!string.IsNullOrEmpty(request.ImageUrl))
            parameters["image_url"] = request.ImageUrl;
        else if (!string.IsNullOrEmpty(request.VideoUrl))
        {
            parameters["video_url"] = request.VideoUrl;
            // media_type is set only for a video. An image container is described by image_url
            // alone.
            parameters["media_type"] = "REELS";
        }

        // Publishing takes two steps: create the container, then publish it by creation_id. A
        // video container may still be processing when the publish call runs, and that would fail
        // at the second step.
        var content = new FormUrlEncodedContent(parameters);
        // Both steps address request.AccountId, the Instagram account id, not the connection's
        // ExternalAccountId.
        var containerResponse = await client.PostAsync($"{BaseUrl}/{request.AccountId}/media", content, ct);
        await EnsureSuccessAsync(containerResponse, ct);

        var containerResult = await containerResponse.Content.ReadFromJsonAsync<JsonElement>(ct);
        var containerId = containerResult.GetProperty("id").GetString()!;

        // Step 2: Publish media
        var publishParams = new Dictionary<string, string> { ["creation_id"] = containerId };
        // creation_id ties the publish call to the container from step 1. Without it the publish
        // request has nothing to publish.
        var publishContent = new FormUrlEncodedContent(publishParams);
        var publishResponse = await client.PostAsync($"{BaseUrl}/{request.AccountId}/media_publish", publishContent, ct);
        await EnsureSuccessAsync(publishResponse, ct);

        var publishResult = await publishResponse.Content.ReadFromJsonAsync<JsonElement>(ct);
        // Returns the published media id, which GetInstagramCommentsAsync takes as mediaId. The
        // container id is not returned.
        var mediaId = publishResult.GetProperty("id").GetString()!;

        _logger.LogInformation("Published Instagram post {MediaId} to account {AccountId}", mediaId, request.AccountId);
        return mediaId;
    }

    /// <summary>
    /// No since, until or date preset is sent. The request carries only the metric list and
    /// period=day.
    /// </summary>
    public async Task<MetaInstagramInsightsResponse> GetInstagramInsightsAsync(Guid connectionId, string accountId, CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);
        // Every metric is requested with period=day.
        var response = await client.GetAsync($"{BaseUrl}/{accountId}/insights?metric=impressions,reach,profile_views,website_clicks,follower_count&period=day", ct);
        await EnsureSuccessAsync(response, ct);

        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var insights = new MetaInstagramInsightsResponse();

        if (json.TryGetProperty("data", out var data))
        {
            foreach (var metric in data.EnumerateArray())
            {
                var name = metric.GetProperty("name").GetString()!;
                var values = metric.GetProperty("values");
                // Only the most recent daily value is kept here, unlike Page insights, which sum
                // all values. An empty values array gives 0.
                var lastValue = values.EnumerateArray().LastOrDefault();
                // LastOrDefault on an empty array yields a default JsonElement with ValueKind
                // Undefined. TryGetProperty would throw on that, so the kind is checked first. For
                // example, values [{"value":10},{"value":12}] give 12.
                var val = lastValue.ValueKind != JsonValueKind.Undefined && lastValue.TryGetProperty("value", out var v) ? v.GetInt64() : 0;

                switch (name)
                {
                    case "impressions": insights.Impressions = val; break;
                    case "reach": insights.Reach = val; break;
                    // Profile views, website clicks and follower count are narrowed to int, while
                    // impressions and reach stay long.
                    case "profile_views": insights.ProfileViews = (int)val; break;
                    case "website_clicks": insights.WebsiteClicks = (int)val; break;
                    case "follower_count": insights.FollowerCount = (int)val; break;
                }
            }
        }

        return insights;
    }

    /// <summary>
    /// Used only by GetPageInsightsAsync. GetInsightsAsync has its own copy of this switch, so a
    /// new MetaDatePreset value must be added in both places, or it falls back to last_7d.
    /// </summary>
    private static string GetDatePresetString(MetaDatePreset preset) => preset switch
    {
        MetaDatePreset.Today => "today",
        MetaDatePreset.Yesterday => "yesterday",
        MetaDatePreset.Last7Days => "last_7d",
        MetaDatePreset.Last14Days => "last_14d",
        MetaDatePreset.Last30Days => "last_30d",
        MetaDatePreset.Last90Days => "last_90d",
        MetaDatePreset.ThisMonth => "this_month",
        MetaDatePreset.LastMonth => "last_month",
        _ => "last_7d"
    };

    public async Task<List<MetaInstagramCommentResponse>> GetInstagramCommentsAsync(Guid connectionId, string mediaId, CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);
        // Replies are expanded inline with braces, which are doubled in the interpolated string.
        // One call returns top-level comments with their replies nested under replies.data.
        var response = await client.GetAsync($"{BaseUrl}/{mediaId}/comments?fields=id,text,username,timestamp,like_count,replies{{id,text,username,timestamp}}", ct);
        await EnsureSuccessAsync(response, ct);

        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var comments = new List<MetaInstagramCommentResponse>();

        if (json.TryGetProperty("data", out var data))
        {
            foreach (var item in data.EnumerateArray())
            {
                var comment = new MetaInstagramCommentResponse
                {
                    Id = item.GetProperty("id").GetString()!,
                    Text = item.TryGetProperty("text", out var t) ? t.GetString()! : string.Empty,
                    Username = item.TryGetProperty("username", out var u) ? u.GetString() : null,
                    Timestamp = item.TryGetProperty("timestamp", out var ts) ? DateTime.Parse(ts.GetString()!) : null,
                    LikeCount = item.TryGetProperty("like_count", out var l) ? l.GetInt32() : 0,
                };

                // Replies is assigned only when replies.data is present. Otherwise it keeps
                // whatever default the DTO gives it.
                if (item.TryGetProperty("replies", out var replies) && replies.TryGetProperty("data", out var repliesData))
                {
                    comment.Replies = new List<MetaInstagramCommentResponse>();
                    foreach (var reply in repliesData.EnumerateArray())
                    {
                        // Reply entries leave LikeCount and Replies unset, because the expansion
                        // requests neither like_count nor deeper replies.
                        comment.Replies.Add(new MetaInstagramCommentResponse
                        {
                            Id = reply.GetProperty("id").GetString()!,
                            Text = reply.TryGetProperty("text", out var rt) ? rt.GetString()! : string.Empty,
                            Username = reply.TryGetProperty("username", out var ru) ? ru.GetString() : null,
                            Timestamp = reply.TryGetProperty("timestamp", out var rts) ? DateTime.Parse(rts.GetString()!) : null,
                        });
                    }
                }

                comments.Add(comment);
            }
        }

        _logger.LogInformation("Retrieved {Count} Instagram comments for media {MediaId}", comments.Count, mediaId);
        return comments;
    }

    public async Task<string> ReplyToInstagramCommentAsync(Guid connectionId, string commentId, string message, CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);

        var content = new FormUrlEncodedContent(new Dictionary<string, string> { ["message"] = message });
        // Instagram replies go to the comment's replies edge, unlike Page comment replies, which
        // post to comments.
        var response = await client.PostAsync($"{BaseUrl}/{commentId}/replies", content, ct);
        await EnsureSuccessAsync(response, ct);

        var result = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var replyId = result.GetProperty("id").GetString()!;

        _logger.LogInformation("Replied to Instagram comment {CommentId} with reply {ReplyId}", commentId, replyId);
        return replyId;
    }

    public async Task DeleteInstagramCommentAsync(Guid connectionId, string commentId, CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);
        var response = await client.DeleteAsync($"{BaseUrl}/{commentId}", ct);
        await EnsureSuccessAsync(response, ct);

        _logger.LogInformation("Deleted Instagram comment {CommentId}", commentId);
    }

    public async Task<List<MetaInstagramConversationResponse>> GetInstagramConversationsAsync(Guid connectionId, string accountId, CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);
        // Reads one reply page of conversations. The fields ask for participants, update time and
        // message count only.
        var response = await client.GetAsync($"{BaseUrl}/{accountId}/conversations?platform=instagram&fields=id,participants,updated_time,message_count", ct);
        await EnsureSuccessAsync(response, ct);

        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var conversations = new List<MetaInstagramConversationResponse>();

        if (json.TryGetProperty("data", out var data))
        {
            foreach (var item in data.EnumerateArray())
            {
                var conv = new MetaInstagramConversationResponse
                {
                    Id = item.GetProperty("id").GetString()!,
                    UpdatedTime = item.TryGetProperty("updated_time", out var ut) ? DateTime.Parse(ut.GetString()!) : null,
                    MessageCount = item.TryGetProperty("message_count", out var mc) ? mc.GetInt32() : 0,
                };

                if (item.TryGetProperty("participants", out var participants) && participants.TryGetProperty("data", out var pData))
                {
                    // Only the first participant is recorded for each conversation.
                    var firstParticipant = pData.EnumerateArray().FirstOrDefault();
                    // An empty participants list yields a default JsonElement with kind Undefined.
                    // In that case ParticipantId and ParticipantUsername stay unset.
                    if (firstParticipant.ValueKind != JsonValueKind.Undefined)
                    {
                        conv.ParticipantId = firstParticipant.TryGetProperty("id", out var pid) ? pid.GetString() : null;
                        conv.ParticipantUsername = firstParticipant.TryGetProperty("username", out var pun) ? pun.GetString() : null;
                    }
                }

                conversations.Add(conv);
            }
        }

        _logger.LogInformation("Retrieved {Count} Instagram conversations for account {AccountId}", conversations.Count, accountId);
        return conversations;
    }

    public async Task<List<MetaInstagramMessageResponse>> GetInstagramMessagesAsync(Guid connectionId, string conversationId, CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);
        var response = await client.GetAsync($"{BaseUrl}/{conversationId}/messages?fields=id,message,from,created_time,attachments", ct);
        await EnsureSuccessAsync(response, ct);

        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var messages = new List<MetaInstagramMessageResponse>();

        if (json.TryGetProperty("data", out var data))
        {
            foreach (var item in data.EnumerateArray())
            {
                // IsUnsupported is true only when is_unsupported is present and true. A value that
                // is not a JSON boolean makes GetBoolean throw.
                var msg = new MetaInstagramMessageResponse
                {
                    Id = item.GetProperty("id").GetString()!,
                    Message = item.TryGetProperty("message", out var m) ? m.GetString() : null,
                    CreatedTime = item.TryGetProperty("created_time", out var ct2) ? DateTime.Parse(ct2.GetString()!) : null,
                    IsUnsupported = item.TryGetProperty("is_unsupported", out var iu) && iu.GetBoolean(),
                };

                if (item.TryGetProperty("from", out var from))
                    msg.SenderId = from.TryGetProperty("id", out var fid) ? fid.GetString() : null;

                // Attachments is assigned only when attachments.data exists. Each attachment's
                // file_url is stored as Url and its type as Type.
                if (item.TryGetProperty("attachments", out var attachments) && attachments.TryGetProperty("data", out var attData))
                {
                    msg.Attachments = new List<MetaInstagramAttachment>();
                    foreach (var att in attData.EnumerateArray())
                    {
                        msg.Attachments.Add(new MetaInstagramAttachment
                        {
                            Type = att.TryGetProperty("type", out var t) ? t.GetString() : null,
                            Url = att.TryGetProperty("file_url", out var url) ? url.GetString() : null,
                        });
                    }
                }

                messages.Add(msg);
            }
        }

        return messages;
    }

    public async Task<string> SendInstagramMessageAsync(Guid connectionId, string recipientId, string message, CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);
        var conn = await _oauthService.GetConnectionAsync(connectionId, ct);
        // ExternalAccountId is used here as the sending account id.
        var accountId = conn?.ExternalAccountId ?? throw new InvalidOperationException("No Page configured for Instagram messaging");

        // recipient and message are JSON objects sent as string form fields. The serializer
        // escapes special characters in the text. For example, recipient id 42 becomes
        // {"id":"42"}. messaging_type is always RESPONSE.
        var parameters = new Dictionary<string, string>
        {
            ["recipient"] = JsonSerializer.Serialize(new { id = recipientId }),
            ["message"] = JsonSerializer.Serialize(new { text = message }),
            ["messaging_type"] = "RESPONSE"
        };

        var content = new FormUrlEncodedContent(parameters);
        // The message is sent from the account in ExternalAccountId, not from an id passed by the
        // caller, so the connection must hold the sending account.
        var response = await client.PostAsync($"{BaseUrl}/{accountId}/messages", content, ct);
        await EnsureSuccessAsync(response, ct);

        var result = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        // If no message_id comes back, the literal "sent" is returned in place of an id.
        var messageId = result.TryGetProperty("message_id", out var mid) ? mid.GetString()! : "sent";

        _logger.LogInformation("Sent Instagram message to recipient {RecipientId}", recipientId);
        return messageId;
    }

    public async Task<MetaPageMetadataResponse> GetPageMetadataAsync(Guid connectionId, string pageId, CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);
        var response = await client.GetAsync($"{BaseUrl}/{pageId}?fields=id,name,about,description,category,website,phone,emails,location,hours", ct);
        await EnsureSuccessAsync(response, ct);

        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);

        // Only Id is required. Name falls back to an empty string and About through Phone fall
        // back to null.
        var metadata = new MetaPageMetadataResponse
        {
            Id = json.GetProperty("id").GetString()!,
            Name = json.TryGetProperty("name", out var n) ? n.GetString()! : string.Empty,
            About = json.TryGetProperty("about", out var a) ? a.GetString() : null,
            Description = json.TryGetProperty("description", out var d) ? d.GetString() : null,
            Category = json.TryGetProperty("category", out var c) ? c.GetString() : null,
            Website = json.TryGetProperty("website", out var w) ? w.GetString() : null,
            Phone = json.TryGetProperty("phone", out var p) ? p.GetString() : null,
        };

        // Only the first listed email is kept.
        if (json.TryGetProperty("emails", out var emails) && emails.GetArrayLength() > 0)
            metadata.Email = emails[0].GetString();

        // Each address part is optional on its own. Latitude and longitude are read with GetDouble
        // and stay null when absent.
        if (json.TryGetProperty("location", out var loc))
        {
            metadata.Location = new MetaPageLocation
            {
                Street = loc.TryGetProperty("street", out var s) ? s.GetString() : null,
                City = loc.TryGetProperty("city", out var ci) ? ci.GetString() : null,
                State = loc.TryGetProperty("state", out var st) ? st.GetString() : null,
                Country = loc.TryGetProperty("country", out var co) ? co.GetString() : null,
                Zip = loc.TryGetProperty("zip", out var z) ? z.GetString() : null,
                Latitude = loc.TryGetProperty("latitude", out var lat) ? lat.GetDouble() : null,
                Longitude = loc.TryGetProperty("longitude", out var lng) ? lng.GetDouble() : null,
            };
        }

        return metadata;
    }

    public async Task UpdatePageMetadataAsync(Guid connectionId, string pageId, MetaPageMetadataRequest request, CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);
        var parameters = new Dictionary<string, string>();

        // Empty fields are skipped, so this method cannot clear a value. If nothing is set, no
        // request is made at all.
        if (!string.IsNullOrEmpty(request.About)) parameters["about"] = request.About;
        if (!string.IsNullOrEmpty(request.Description)) parameters["description"] = request.Description;
        if (!string.IsNullOrEmpty(request.Website)) parameters["website"] = request.Website;
        if (!string.IsNullOrEmpty(request.Phone)) parameters["phone"] = request.Phone;

        if (parameters.Count == 0) return;

        var content = new FormUrlEncodedContent(parameters);
        // The update is posted to the Page id and carries only the non-empty fields collected
        // above.
        var response = await client.PostAsync($"{BaseUrl}/{pageId}", content, ct);
        await EnsureSuccessAsync(response, ct);

        _logger.LogInformation("Updated page metadata for {PageId}", pageId);
    }

    public async Task<List<MetaBusinessAssetResponse>> GetBusinessAssetsAsync(Guid connectionId, CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);
        // Pages, ad accounts and Instagram accounts are expanded per business in one request. The
        // doubled braces become single braces in the URL.
        var response = await client.GetAsync($"{BaseUrl}/me/businesses?fields=id,name,owned_pages{{id,name}},owned_ad_accounts{{id,name}},instagram_accounts{{id,username}}", ct);
        await EnsureSuccessAsync(response, ct);

        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var assets = new List<MetaBusinessAssetResponse>();

        if (json.TryGetProperty("data", out var data))
        {
            foreach (var business in data.EnumerateArray())
            {
                // Assets from every business are flattened into one list and tagged by type. An
                // asset shared by two businesses appears twice.
                if (business.TryGetProperty("owned_pages", out var pages) && pages.TryGetProperty("data", out var pg))
                    foreach (var p in pg.EnumerateArray())
                        assets.Add(new MetaBusinessAssetResponse { Id = p.GetProperty("id").GetString()!, Name = p.TryGetProperty("name", out var n) ? n.GetString()! : string.Empty, Type = "PAGE" });

                if (business.TryGetProperty("owned_ad_accounts", out var accounts) && accounts.TryGetProperty("data", out var ac))
                    foreach (var a in ac.EnumerateArray())
                        assets.Add(new MetaBusinessAssetResponse { Id = a.GetProperty("id").GetString()!, Name = a.TryGetProperty("name", out var an) ? an.GetString()! : string.Empty, Type = "AD_ACCOUNT" });

                // Instagram assets use the username as Name, or an empty string when there is
                // none.
                if (business.TryGetProperty("instagram_accounts", out var igs) && igs.TryGetProperty("data", out var igd))
                    foreach (var ig in igd.EnumerateArray())
                        assets.Add(new MetaBusinessAssetResponse { Id = ig.GetProperty("id").GetString()!, Name = ig.TryGetProperty("username", out var ig2) ? ig2.GetString()! : string.Empty, Type = "INSTAGRAM_ACCOUNT" });
            }
        }

        _logger.LogInformation("Retrieved {Count} business assets", assets.Count);
        return assets;
    }

    public async Task<List<MetaAdAccountResponse>> GetAdAccountsAsync(Guid connectionId, CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);
        var response = await client.GetAsync($"{BaseUrl}/me/adaccounts?fields=id,name,account_status,currency,amount_spent,spend_cap", ct);
        await EnsureSuccessAsync(response, ct);

        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var accounts = new List<MetaAdAccountResponse>();

        if (json.TryGetProperty("data", out var data))
        {
            foreach (var item in data.EnumerateArray())
            {
                // account_status is a number turned into its string form, so 1 becomes "1".
                // amount_spent and spend_cap arrive as strings of minor units and are divided by
                // 100, so "12345" becomes 123.45.
                accounts.Add(new MetaAdAccountResponse
                {
                    Id = item.GetProperty("id").GetString()!,
                    Name = item.TryGetProperty("name", out var n) ? n.GetString()! : string.Empty,
                    AccountStatus = item.TryGetProperty("account_status", out var s) ? s.GetInt32().ToString() : null,
                    Currency = item.TryGetProperty("currency", out var c) ? c.GetString() : null,
                    AmountSpent = item.TryGetProperty("amount_spent", out var a) ? decimal.Parse(a.GetString()!) / 100 : null,
                    SpendCap = item.TryGetProperty("spend_cap", out var sp) ? decimal.Parse(sp.GetString()!) / 100 : null,
                });
            }
        }

        _logger.LogInformation("Retrieved {Count} ad accounts", accounts.Count);
        return accounts;
    }

    public async Task<List<MetaProductCatalogResponse>> GetProductCatalogsAsync(Guid connectionId, CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);
        // Catalogs are listed from the authenticated user's owned catalogs, not from the ad
        // account. One reply page is read.
        var response = await client.GetAsync($"{BaseUrl}/me/owned_product_catalogs?fields=id,name,product_count,vertical", ct);
        await EnsureSuccessAsync(response, ct);

        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var catalogs = new List<MetaProductCatalogResponse>();

        if (json.TryGetProperty("data", out var data))
        {
            foreach (var item in data.EnumerateArray())
            {
                catalogs.Add(new MetaProductCatalogResponse
                {
                    Id = item.GetProperty("id").GetString()!,
                    Name = item.TryGetProperty("name", out var n) ? n.GetString()! : string.Empty,
                    ProductCount = item.TryGetProperty("product_count", out var pc) ? pc.GetInt32() : 0,
                    VerticalType = item.TryGetProperty("vertical", out var v) ? v.GetString() : null,
                });
            }
        }

        _logger.LogInformation("Retrieved {Count} product catalogs", catalogs.Count);
        return catalogs;
    }

    public async Task<string> CreateProductCatalogAsync(Guid connectionId, MetaProductCatalogRequest request, CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);
        var conn = await _oauthService.GetConnectionAsync(connectionId, ct);

        // Name and VerticalType are sent as given. The catalog is created under the user via me,
        // not under the ad account.
        var content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["name"] = request.Name,
            ["vertical"] = request.VerticalType
        });

        var response = await client.PostAsync($"{BaseUrl}/me/owned_product_catalogs", content, ct);
        await EnsureSuccessAsync(response, ct);

        var result = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var catalogId = result.GetProperty("id").GetString()!;

        _logger.LogInformation("Created product catalog {CatalogId}: {Name}", catalogId, request.Name);
        return catalogId;
    }

    public async Task<string> AddProductToCatalogAsync(Guid connectionId, string catalogId, MetaCatalogProductRequest request, CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);

        // price is written as whole cents and the currency code, separated by a space: 19.99 and
        // USD give "1999 USD". As with budgets, the int cast truncates, so 19.999 also gives 1999.
        var productData = new Dictionary<string, object>
        {
            ["retailer_id"] = request.RetailerId,
            ["name"] = request.Name,
            ["description"] = request.Description,
            ["image_url"] = request.ImageUrl,
            ["url"] = request.Url,
            ["price"] = $"{(int)(request.Price * 100)} {request.Currency}",
            ["availability"] = request.Availability ?? "in stock",
            ["condition"] = request.Condition ?? "new"
        };

        // Brand and category are added only when non-empty. The other product fields are always
        // present, and availability and condition have defaults.
        if (!string.IsNullOrEmpty(request.Brand)) productData["brand"] = request.Brand;
        if (!string.IsNullOrEmpty(request.Category)) productData["category"] = request.Category;

        // One product is wrapped in a batch "requests" array with method CREATE. The retailer id
        // is returned because the batch reply is not parsed here.
        var content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["requests"] = JsonSerializer.Serialize(new[] { new { method = "CREATE", data = productData } })
        });

        // The batch is posted to the catalog's batch edge. Only the status is checked, through
        // EnsureSuccessAsync.
        var response = await client.PostAsync($"{BaseUrl}/{catalogId}/batch", content, ct);
        await EnsureSuccessAsync(response, ct);

        _logger.LogInformation("Added product {RetailerId} to catalog {CatalogId}", request.RetailerId, catalogId);
        // Returns the caller's RetailerId, not a platform id. GetCatalogProductsAsync reports the
        // platform id separately as Id.
        return request.RetailerId;
    }

    public async Task<List<MetaCatalogProductResponse>> GetCatalogProductsAsync(Guid connectionId, string catalogId, CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);
        var response = await client.GetAsync($"{BaseUrl}/{catalogId}/products?fields=id,retailer_id,name,price,currency,image_url,availability", ct);
        await EnsureSuccessAsync(response, ct);

        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var products = new List<MetaCatalogProductResponse>();

        if (json.TryGetProperty("data", out var data))
        {
            foreach (var item in data.EnumerateArray())
            {
                // Price parsing expects an integer count of minor units before the first space,
                // which is the shape AddProductToCatalogAsync writes. "1999 USD" splits to "1999",
                // which gives 19.99. A missing price gives 0.
                products.Add(new MetaCatalogProductResponse
                {
                    Id = item.GetProperty("id").GetString()!,
                    RetailerId = item.TryGetProperty("retailer_id", out var rid) ? rid.GetString()! : string.Empty,
                    Name = item.TryGetProperty("name", out var n) ? n.GetString()! : string.Empty,
                    Price = item.TryGetProperty("price", out var p) ? decimal.Parse(p.GetString()!.Split(' ')[0]) / 100 : 0,
                    Currency = item.TryGetProperty("currency", out var c) ? c.GetString() : null,
                    ImageUrl = item.TryGetProperty("image_url", out var img) ? img.GetString() : null,
                    Availability = item.TryGetProperty("availability", out var avail) ? avail.GetString() : null,
                });
            }
        }

        _logger.LogInformation("Retrieved {Count} products from catalog {CatalogId}", products.Count, catalogId);
        return products;
    }

    public async Task<string> CreateCarouselAdAsync(Guid connectionId, MetaCarouselAdRequest request, CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);
        var conn = await _oauthService.GetConnectionAsync(connectionId, ct);
        var adAccountId = conn?.ExternalAccountId ?? throw new InvalidOperationException("No ad account configured");

        // Null fields are dropped from each card. A card without its own link falls back to the
        // ad-level link.
        var childAttachments = request.Cards.Select(card => new Dictionary<string, object?>
        {
            ["link"] = card.LinkUrl ?? request.LinkUrl,
            ["name"] = card.Headline,
            ["description"] = card.Description,
            ["image_hash"] = card.ImageHash,
            ["video_id"] = card.VideoId,
        }.Where(kvp => kvp.Value != null).ToDictionary(kvp => kvp.Key, kvp => kvp.Value!)).ToList();

        // Each card is one child attachment. A card with only LinkUrl and ImageHash becomes an
        // object with just link and image_hash. The ad-level link and call to action sit beside
        // the cards.
        var creativeData = new Dictionary<string, object>
        {
            ["link_data"] = new Dictionary<string, object>
            {
                ["child_attachments"] = childAttachments,
                ["link"] = request.LinkUrl ?? "",
                ["call_to_action"] = new { type = request.CallToAction ?? "LEARN_MORE" }
            }
        };

        // The carousel, collection and stories creatives send object_story_spec as its own form
        // field. The plain creative instead wraps everything in a "creative" field.
        var content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["name"] = $"Carousel_{DateTime.UtcNow:yyyyMMddHHmmss}",
            ["object_story_spec"] = JsonSerializer.Serialize(creativeData)
        });

        // The carousel creative is created under the ad account. Only its id is read.
        var creativeResponse = await client.PostAsync($"{BaseUrl}/act_{adAccountId}/adcreatives", content, ct);
        await EnsureSuccessAsync(creativeResponse, ct);

        var creativeResult = await creativeResponse.Content.ReadFromJsonAsync<JsonElement>(ct);
        var creativeId = creativeResult.GetProperty("id").GetString()!;

        // The ad step is the same as in CreateAdAsync: the new ad references the creative by id
        // under the given ad set.
        var adContent = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["name"] = request.Name,
            ["adset_id"] = request.AdSetId,
            ["status"] = request.Status,
            ["creative"] = $"{{\"creative_id\":\"{creativeId}\"}}"
        });

        var adResponse = await client.PostAsync($"{BaseUrl}/act_{adAccountId}/ads", adContent, ct);
        await EnsureSuccessAsync(adResponse, ct);

        var adResult = await adResponse.Content.ReadFromJsonAsync<JsonElement>(ct);
        var adId = adResult.GetProperty("id").GetString()!;

        // The log reports how many cards were sent, taken from request.Cards.Count.
        _logger.LogInformation("Created Meta carousel ad {AdId} with {CardCount} cards", adId, request.Cards.Count);
        return adId;
    }

    public async Task<string> CreateCollectionAdAsync(Guid connectionId, MetaCollectionAdRequest request, CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);
        var conn = await _oauthService.GetConnectionAsync(connectionId, ct);
        var adAccountId = conn?.ExternalAccountId ?? throw new InvalidOperationException("No ad account configured");

        // retailer_item_ids gets ProductSetIds, or an empty list when that is null, so the
        // template always has the key.
        var templateData = new Dictionary<string, object>
        {
            ["retailer_item_ids"] = request.ProductSetIds ?? new List<string>(),
            ["name"] = request.Headline,
            ["message"] = request.Body
        };

        // A cover video takes priority. Otherwise the image hash is sent even when it is null.
        if (!string.IsNullOrEmpty(request.CoverVideoId))
            templateData["video_id"] = request.CoverVideoId;
        else
            templateData["image_hash"] = request.CoverImageHash;

        // template_data is the only required entry. instant_experience_id sits beside it and is
        // added only when set.
        var creativeData = new Dictionary<string, object> { ["template_data"] = templateData };
        if (!string.IsNullOrEmpty(request.InstantExperienceId))
            creativeData["instant_experience_id"] = request.InstantExperienceId;

        var content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["name"] = $"Collection_{DateTime.UtcNow:yyyyMMddHHmmss}",
            ["object_story_spec"] = JsonSerializer.Serialize(creativeData)
        });

        var creativeResponse = await client.PostAsync($"{BaseUrl}/act_{adAccountId}/adcreatives", content, ct);
        await EnsureSuccessAsync(creativeResponse, ct);

        var creativeResult = await creativeResponse.Content.ReadFromJsonAsync<JsonElement>(ct);
        var creativeId = creativeResult.GetProperty("id").GetString()!;

        var adContent = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["name"] = request.Name,
            ["adset_id"] = request.AdSetId,
            ["status"] = request.Status,
            ["creative"] = $"{{\"creative_id\":\"{creativeId}\"}}"
        });

        var adResponse = await client.PostAsync($"{BaseUrl}/act_{adAccountId}/ads", adContent, ct);
        await EnsureSuccessAsync(adResponse, ct);

        var adResult = await adResponse.Content.ReadFromJsonAsync<JsonElement>(ct);
        var adId = adResult.GetProperty("id").GetString()!;

        _logger.LogInformation("Created Meta collection ad {AdId}", adId);
        return adId;
    }

    public async Task<string> CreateStoriesAdAsync(Guid connectionId, MetaStoriesAdRequest request, CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);
        var conn = await _oauthService.GetConnectionAsync(connectionId, ct);
        var adAccountId = conn?.ExternalAccountId ?? throw new InvalidOperationException("No ad account configured");

        // The link falls back to an empty string and the call to action to LEARN_MORE, matching
        // the other creative builders.
        var linkData = new Dictionary<string, object>
        {
            ["link"] = request.LinkUrl ?? "",
            ["call_to_action"] = new { type = request.CallToAction ?? "LEARN_MORE" }
        };

        if (!string.IsNullOrEmpty(request.PrimaryText))
            linkData["message"] = request.PrimaryText;

        // A video takes priority over an image. If neither is given, the creative has no media.
        if (!string.IsNullOrEmpty(request.VideoId))
            linkData["video_id"] = request.VideoId;
        else if (!string.IsNullOrEmpty(request.ImageHash))
            linkData["image_hash"] = request.ImageHash;

        var creativeData = new Dictionary<string, object> { ["link_data"] = linkData };

        // The name prefix is Reels or Stories followed by a UTC timestamp. IsReels changes only
        // this name and the log text, not the creative body.
        var content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["name"] = $"{(request.IsReels ? "Reels" : "Stories")}_{DateTime.UtcNow:yyyyMMddHHmmss}",
            ["object_story_spec"] = JsonSerializer.Serialize(creativeData)
        });

        var creativeResponse = await client.PostAsync($"{BaseUrl}/act_{adAccountId}/adcreatives", content, ct);
        await EnsureSuccessAsync(creativeResponse, ct);

        var creativeResult = await creativeResponse.Content.ReadFromJsonAsync<JsonElement>(ct);
        var creativeId = creativeResult.GetProperty("id").GetString()!;

        var adContent = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["name"] = request.Name,
            ["adset_id"] = request.AdSetId,
            ["status"] = request.Status,
            ["creative"] = $"{{\"creative_id\":\"{creativeId}\"}}"
        });

        var adResponse = await client.PostAsync($"{BaseUrl}/act_{adAccountId}/ads", adContent, ct);
        await EnsureSuccessAsync(adResponse, ct);

        var adResult = await adResponse.Content.ReadFromJsonAsync<JsonElement>(ct);
        var adId = adResult.GetProperty("id").GetString()!;

        _logger.LogInformation("Created Meta {Format} ad {AdId}", request.IsReels ? "Reels" : "Stories", adId);
        return adId;
    }

    public async Task<string> CreateLeadFormAsync(Guid connectionId, MetaLeadFormRequest request, CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);

        // Null question properties, such as options on a free-text question, are left out rather
        // than sent as null.
        var questions = request.Questions.Select(q => new Dictionary<string, object?>
        {
            ["type"] = q.Type,
            ["label"] = q.Label,
            ["key"] = q.Key,
            ["options"] = q.Options
        }.Where(kvp => kvp.Value != null).ToDictionary(kvp => kvp.Key, kvp => kvp.Value!)).ToList();

        // privacy_policy is sent on every call. If PrivacyPolicyUrl is null, it serializes as
        // {"url":null}.
        var formParams = new Dictionary<string, string>
        {
            ["name"] = request.Name,
            ["privacy_policy"] = JsonSerializer.Serialize(new { url = request.PrivacyPolicyUrl }),
            ["questions"] = JsonSerializer.Serialize(questions)
        };

        if (!string.IsNullOrEmpty(request.ThankYouPageUrl))
            formParams["thank_you_page"] = JsonSerializer.Serialize(new { url = request.ThankYouPageUrl });

        // context_card is added only when a headline exists. Missing content becomes an empty
        // string rather than null.
        if (!string.IsNullOrEmpty(request.ContextCardHeadline))
            formParams["context_card"] = JsonSerializer.Serialize(new { title = request.ContextCardHeadline, content = request.ContextCardContent ?? "" });

        var content = new FormUrlEncodedContent(formParams);
        // The form is created on the Page's leadgen_forms edge for request.PageId, with the
        // connection's token.
        var response = await client.PostAsync($"{BaseUrl}/{request.PageId}/leadgen_forms", content, ct);
        await EnsureSuccessAsync(response, ct);

        var result = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var formId = result.GetProperty("id").GetString()!;

        _logger.LogInformation("Created Meta lead form {FormId} for page {PageId}", formId, request.PageId);
        return formId;
    }

    public async Task<List<MetaLeadFormResponse>> GetLeadFormsAsync(Guid connectionId, string pageId, CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);
        // Reads one reply page of forms. LeadsCount is 0 when leads_count is absent.
        var response = await client.GetAsync($"{BaseUrl}/{pageId}/leadgen_forms?fields=id,name,status,leads_count", ct);
        await EnsureSuccessAsync(response, ct);

        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var forms = new List<MetaLeadFormResponse>();

        if (json.TryGetProperty("data", out var data))
        {
            foreach (var item in data.EnumerateArray())
            {
                forms.Add(new MetaLeadFormResponse
                {
                    Id = item.GetProperty("id").GetString()!,
                    Name = item.TryGetProperty("name", out var n) ? n.GetString()! : string.Empty,
                    Status = item.TryGetProperty("status", out var s) ? s.GetString()! : string.Empty,
                    LeadsCount = item.TryGetProperty("leads_count", out var lc) ? lc.GetInt32() : 0,
                });
            }
        }

        return forms;
    }

    /// <summary>
    /// Every public method starts here, so each call fetches a token and sets a fresh Bearer header
    /// on a client from the "Meta" named factory entry. The header is set on the client's default
    /// headers, which is why the client is created per call and not shared.
    /// </summary>
    private async Task<HttpClient> CreateAuthenticatedClientAsync(Guid connectionId, CancellationToken ct)
    {
        // A token is fetched on every call. This class caches neither tokens nor clients.
        var accessToken = await _oauthService.GetValidAccessTokenAsync(connectionId, ct);
        var client = _httpClientFactory.CreateClient("Meta");
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        return client;
    }

    /// <summary>
    /// Replaces EnsureSuccessStatusCode so the response body, which carries the Graph API error
    /// detail, ends up in the exception message along with the status code. Callers only ever see
    /// HttpRequestException for non-success responses.
    /// </summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken ct)
    {
        // IsSuccessStatusCode covers 200 through 299. Any other status reaches the throw below.
        if (!response.IsSuccessStatusCode)
        {
            // The body is read before throwing because the caller never gets the response object,
            // so this is the only chance to capture the error text.
            var error = await response.Content.ReadAsStringAsync(ct);
            throw new HttpRequestException($"Meta API error: {response.StatusCode} - {error}");
        }
    }

    /// <summary>
    /// Shared by GetCampaignAsync and GetCampaignsAsync. Id is required, text fields fall back to
    /// empty, times fall back to null, and times present are read with DateTime.Parse.
    /// </summary>
    private static MetaCampaignResponse ParseCampaignResponse(JsonElement json)
    {
        return new MetaCampaignResponse
        {
            Id = json.GetProperty("id").GetString()!,
            Name = json.TryGetProperty("name", out var n) ? n.GetString()! : string.Empty,
            Objective = json.TryGetProperty("objective", out var o) ? o.GetString()! : string.Empty,
            Status = json.TryGetProperty("status", out var s) ? s.GetString()! : string.Empty,
            CreatedTime = json.TryGetProperty("created_time", out var c) ? DateTime.Parse(c.GetString()!) : null,
            UpdatedTime = json.TryGetProperty("updated_time", out var u) ? DateTime.Parse(u.GetString()!) : null
        };
    }

    /// <summary>
    /// Only the first row of "data" is read. If the request's level or breakdown returns several
    /// rows, the rest are ignored. A missing or empty "data" array yields an all-zero result rather
    /// than an error.
    /// </summary>
    private static MetaInsightsResponse ParseInsightsResponse(JsonElement json)
    {
        var insights = new MetaInsightsResponse();

        // GetArrayLength throws if data is present but not an array, so a non-array data fails
        // here rather than returning zeros.
        if (json.TryGetProperty("data", out var data) && data.GetArrayLength() > 0)
        {
            var first = data[0];

            // Insights numbers arrive as JSON strings, not numbers, so they are parsed from
            // GetString. A numeric JSON value here would make GetString throw.
            insights.Impressions = first.TryGetProperty("impressions", out var imp) ? long.Parse(imp.GetString()!) : 0;
            insights.Clicks = first.TryGetProperty("clicks", out var clk) ? long.Parse(clk.GetString()!) : 0;
            // decimal.Parse uses the invariant culture, so a "12.34" spend is read with a dot as
            // the decimal separator.
            insights.Spend = first.TryGetProperty("spend", out var spend) ? decimal.Parse(spend.GetString()!, CultureInfo.InvariantCulture) : 0;
            insights.Ctr = first.TryGetProperty("ctr", out var ctr) ? decimal.Parse(ctr.GetString()!, CultureInfo.InvariantCulture) : 0;
            insights.Cpc = first.TryGetProperty("cpc", out var cpc) ? decimal.Parse(cpc.GetString()!, CultureInfo.InvariantCulture) : 0;
            insights.Reach = first.TryGetProperty("reach", out var reach) ? long.Parse(reach.GetString()!) : 0;
            // video_views is parsed into int, while impressions, clicks and reach use long.
            insights.VideoViews = first.TryGetProperty("video_views", out var vv) ? int.Parse(vv.GetString()!) : 0;
            // Conversions are not a single field. They are summed from the "actions" array by
            // CountConversions.
            insights.Conversions = first.TryGetProperty("actions", out var actions) ? CountConversions(actions) : 0;
        }

        return insights;
    }

    /// <summary>
    /// Only "purchase" and "lead" action types count. For example, purchase "3" plus lead "2" plus
    /// link_click "40" gives 5. Each value is a string parsed with int.Parse, so a fractional or
    /// oversized value throws.
    /// </summary>
    private static int CountConversions(JsonElement actions)
    {
        var conversions = 0;
        // An actions value that is not an array makes EnumerateArray throw.
        foreach (var action in actions.EnumerateArray())
        {
            if (action.TryGetProperty("action_type", out var type))
            {
                // action_type matching is exact and case-sensitive. Other types such as link_click
                // are skipped even when they carry a value.
                if (type.GetString() == "purchase" || type.GetString() == "lead")
                {
                    conversions += action.TryGetProperty("value", out var val) ? int.Parse(val.GetString()!) : 0;
                }
            }
        }
        return conversions;
    }

    /// <summary>
    /// Builds the targeting JSON that goes into a single form field. Only values that are set are
    /// written, so unset limits are left to the platform defaults.
    /// </summary>
    private static string SerializeTargeting(MetaTargeting targeting)
    {
        var targetingDict = new Dictionary<string, object>();

        // Ages are written as JSON numbers. With only AgeMin set, no age_max key appears.
        if (targeting.AgeMin.HasValue) targetingDict["age_min"] = targeting.AgeMin.Value;
        if (targeting.AgeMax.HasValue) targetingDict["age_max"] = targeting.AgeMax.Value;
        // Any gender other than "male" maps to 2. For example, ["male","female","other"] becomes
        // [1,2,2].
        if (targeting.Genders?.Count > 0) targetingDict["genders"] = targeting.Genders.Select(g => g == "male" ? 1 : 2).ToList();

        // Only Country is used from each location. If no entry has a country, an empty
        // geo_locations object is still sent.
        if (targeting.GeoLocations?.Count > 0)
        {
            var locations = new Dictionary<string, object>();
            // Locations whose Country is null or empty are dropped. For example, US, an empty
            // entry and DE give countries [US, DE].
            var countries = targeting.GeoLocations.Where(g => !string.IsNullOrEmpty(g.Country)).Select(g => g.Country!).ToList();
            if (countries.Count > 0) locations["countries"] = countries;
            targetingDict["geo_locations"] = locations;
        }

        // Each interest becomes an object holding only its Id and Name.
        if (targeting.Interests?.Count > 0)
            targetingDict["interests"] = targeting.Interests.Select(i => new { id = i.Id, name = i.Name }).ToList();

        // Locales are copied as given, without any mapping.
        if (targeting.Locales?.Count > 0)
            targetingDict["locales"] = targeting.Locales;

        // The dictionary is serialized with default options, so the snake_case keys stay as
        // written. Genders, interests and locales appear only when their lists are non-empty.
        return JsonSerializer.Serialize(targetingDict);
    }
}
