/*
 * Wraps the LinkedIn v2 and REST marketing endpoints in one connector: profile and organization
 * lookup, posts, image and video uploads, ad campaigns and creatives, summed analytics, and lead
 * gen forms. Each public method follows the same path. CreateAuthenticatedClientAsync gets a
 * bearer token for the connection and a named client, the method builds a JSON body from nested
 * dictionaries, EnsureSuccessAsync turns any non-success status into an exception carrying the
 * response body, and the result is read from response headers or a JsonElement. The database
 * context is read only to resolve the author URN, which falls back to a profile request. Video
 * uploads need calls in a fixed order: initialize, upload the parts, then finalize with the
 * collected ETags.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using NorraTia.Application.DTOs.Dpp;
using NorraTia.Application.Interfaces.Dpp;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Infrastructure.Services.Dpp.Platforms;

/// <summary>
/// Connector for LinkedIn API integration.
/// Supports Sponsored Content (Carousel Ads), Message Ads, Conversation Ads, 
/// Video Ads, and Lead Gen Forms via LinkedIn Marketing API.
/// </summary>
public class LinkedInConnector : ILinkedInConnector
{
    /// <summary>
    /// v2 paths serve the profile, organization, campaign, creative, analytics and lead gen calls,
    /// and none of those calls sets the LinkedIn-Version header.
    /// </summary>
    private const string BaseUrl = "https://api.linkedin.com/v2";
    /// <summary>
    /// REST paths serve posts, images and videos, and every method that uses them first adds a
    /// LinkedIn-Version header to its own client.
    /// </summary>
    private const string RestBaseUrl = "https://api.linkedin.com/rest";
    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Read only by GetAuthorUrnAsync, to find the stored account id of a connection.
    /// </summary>
    private readonly TenantDbContext _dbContext;
    /// <summary>
    /// Supplies the bearer token, and a token is fetched again for every client this class creates.
    /// </summary>
    private readonly IDppOAuthService _oauthService;
    private readonly ILogger<LinkedInConnector> _logger;

    public LinkedInConnector(
        IHttpClientFactory httpClientFactory,
        TenantDbContext dbContext,
        IDppOAuthService oauthService,
        ILogger<LinkedInConnector> logger)
    {
        _httpClientFactory = httpClientFactory;
        _dbContext = dbContext;
        _oauthService = oauthService;
        _logger = logger;
    }

    /// <summary>
    /// Reads the member behind the token. The projection asks the API to expand the profile
    /// picture's display image, so GetProfilePictureUrl can find a URL in this same response.
    /// GetAuthorUrnAsync also calls this method as its fallback.
    /// </summary>
    public async Task<LinkedInProfileResponse> GetProfileAsync(
        Guid connectionId,
        CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);
        var response = await client.GetAsync($"{BaseUrl}/me?projection=(id,firstName,lastName,profilePicture(displayImage~:playableStreams))", ct);
        // The status is checked before any JSON is read, so an error body is never parsed as a
        // profile.
        await EnsureSuccessAsync(response, ct);

        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);

        // The id is required here, and GetProperty throws KeyNotFoundException when it is absent.
        // The names and the picture degrade to empty strings or null instead.
        return new LinkedInProfileResponse
        {
            Id = json.GetProperty("id").GetString() ?? string.Empty,
            FirstName = GetLocalizedString(json, "firstName"),
            LastName = GetLocalizedString(json, "lastName"),
            ProfilePictureUrl = GetProfilePictureUrl(json)
        };
    }

    /// <summary>
    /// Lists the organizations where the member holds the ADMINISTRATOR role. The projection
    /// expands each ACL's organizationalTarget into the organizationalTarget~ object read below.
    /// </summary>
    public async Task<List<LinkedInOrganizationResponse>> GetOrganizationsAsync(
        Guid connectionId,
        CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);
        var response = await client.GetAsync(
            $"{BaseUrl}/organizationalEntityAcls?q=roleAssignee&role=ADMINISTRATOR&projection=(elements*(organizationalTarget~))",
            ct);
        await EnsureSuccessAsync(response, ct);

        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var organizations = new List<LinkedInOrganizationResponse>();

        // A body without elements yields an empty list, and an element without the expanded target
        // is skipped rather than failing.
        if (json.TryGetProperty("elements", out var elements))
        {
            foreach (var element in elements.EnumerateArray())
            {
                if (element.TryGetProperty("organizationalTarget~", out var org))
                {
                    // The organization id arrives as a JSON number and is turned into its decimal
                    // string. vanityName stays null when absent.
                    organizations.Add(new LinkedInOrganizationResponse
                    {
                        Id = org.GetProperty("id").GetInt64().ToString(),
                        Name = GetLocalizedString(org, "localizedName"),
                        VanityName = org.TryGetProperty("vanityName", out var vanity) ? vanity.GetString() : null
                    });
                }
            }
        }

        return organizations;
    }

    #region Sponsored Content / Carousel Ads

    /// <summary>
    /// Publishes a feed post for the connection, optionally with an article link or several images,
    /// and returns the new post id.
    /// </summary>
    public async Task<string> CreatePostAsync(
        Guid connectionId,
        LinkedInPostRequest request,
        CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);
        // The Rest.li protocol header is set only for post creation. The other REST calls add just
        // the version header.
        client.DefaultRequestHeaders.Add("X-Restli-Protocol-Version", "2.0.0");
        client.DefaultRequestHeaders.Add("LinkedIn-Version", "202401");

        // An author supplied by the caller wins. Otherwise the URN comes from the stored
        // connection or, failing that, from a profile request.
        var authorUrn = request.AuthorId ?? await GetAuthorUrnAsync(connectionId, ct);

        // The post is published straight to the main feed, with no target entities or third-party
        // channels. Visibility and commentary are passed through from the request unchanged.
        var postData = new Dictionary<string, object>
        {
            ["author"] = authorUrn,
            ["commentary"] = request.Commentary,
            ["visibility"] = request.Visibility,
            ["distribution"] = new Dictionary<string, object>
            {
                ["feedDistribution"] = "MAIN_FEED",
                ["targetEntities"] = Array.Empty<object>(),
                ["thirdPartyDistributionChannels"] = Array.Empty<object>()
            },
            ["lifecycleState"] = "PUBLISHED"
        };

        // An article URL takes precedence: when both an article and media ids are given, only the
        // article is attached. With neither, the post goes out as text only and has no content
        // key.
        if (!string.IsNullOrEmpty(request.ArticleUrl))
        {
            // A missing title or description is sent as an empty string rather than omitted.
            postData["content"] = new Dictionary<string, object>
            {
                ["article"] = new Dictionary<string, object>
                {
                    ["source"] = request.ArticleUrl,
                    ["title"] = request.ArticleTitle ?? string.Empty,
                    ["description"] = request.ArticleDescription ?? string.Empty
                }
            };
        }
        else if (request.MediaIds?.Count > 0)
        {
            // Each media id becomes an object with a single id key, in the order of the request
            // list.
            postData["content"] = new Dictionary<string, object>
            {
                ["multiImage"] = new Dictionary<string, object>
                {
                    ["images"] = request.MediaIds.Select(id => new Dictionary<string, string> { ["id"] = id }).ToArray()
                }
            };
        }

        // The post goes to the REST endpoint, which is why the two headers were added to this
        // client above.
        var response = await client.PostAsJsonAsync($"{RestBaseUrl}/posts", postData, ct);
        await EnsureSuccessAsync(response, ct);

        // The id comes from the x-restli-id header first, then from the last path segment of the
        // Location header. Only when both are missing is it a newly generated GUID, which is not a
        // server id.
        var postId = (response.Headers.TryGetValues("x-restli-id", out var ids) ? ids.FirstOrDefault() : null)
            ?? response.Headers.Location?.Segments.LastOrDefault()
            ?? Guid.NewGuid().ToString();

        _logger.LogInformation("Created LinkedIn post {PostId}", postId);
        return postId;
    }

    /// <summary>
    /// Reads one post by id through the REST endpoint and maps its author, commentary and creation
    /// time.
    /// </summary>
    public async Task<LinkedInPostResponse> GetPostAsync(
        Guid connectionId,
        string postId,
        CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);
        client.DefaultRequestHeaders.Add("LinkedIn-Version", "202401");

        var response = await client.GetAsync($"{RestBaseUrl}/posts/{postId}", ct);
        await EnsureSuccessAsync(response, ct);

        // A JSON null id falls back to the requested postId, but a missing id property throws.
        // createdAt is read as Unix epoch milliseconds, so 86400000 becomes one day after the
        // epoch, in UTC with DateTimeKind Unspecified. When createdAt is absent, the current UTC
        // time is used.
        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);

        return new LinkedInPostResponse
        {
            Id = json.GetProperty("id").GetString() ?? postId,
            AuthorId = json.TryGetProperty("author", out var author) ? author.GetString() ?? string.Empty : string.Empty,
            Commentary = json.TryGetProperty("commentary", out var commentary) ? commentary.GetString() ?? string.Empty : string.Empty,
            CreatedAt = json.TryGetProperty("createdAt", out var created)
                ? DateTimeOffset.FromUnixTimeMilliseconds(created.GetInt64()).DateTime
                : DateTime.UtcNow
        };
    }

    /// <summary>
    /// Deletes by id and logs. Any non-success status, including not found, throws from
    /// EnsureSuccessAsync.
    /// </summary>
    public async Task DeletePostAsync(
        Guid connectionId,
        string postId,
        CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);
        client.DefaultRequestHeaders.Add("LinkedIn-Version", "202401");

        var response = await client.DeleteAsync($"{RestBaseUrl}/posts/{postId}", ct);
        await EnsureSuccessAsync(response, ct);

        _logger.LogInformation("Deleted LinkedIn post {PostId}", postId);
    }

    #endregion

    #region Image/Video Upload

    /// <summary>
    /// Uploads an image in two steps. initializeUpload registers an image owned by the author URN
    /// and returns an upload URL and the image URN. The raw bytes are then PUT to that URL, and the
    /// image URN is returned.
    /// </summary>
    public async Task<string> UploadImageAsync(
        Guid connectionId,
        Stream image,
        string fileName,
        CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);
        client.DefaultRequestHeaders.Add("LinkedIn-Version", "202401");

        var authorUrn = await GetAuthorUrnAsync(connectionId, ct);

        // The owner field takes the resolved author URN, so that lookup must finish before
        // initialization.
        var initResponse = await client.PostAsJsonAsync(
            $"{RestBaseUrl}/images?action=initializeUpload",
            new Dictionary<string, object>
            {
                ["initializeUploadRequest"] = new Dictionary<string, object>
                {
                    ["owner"] = authorUrn
                }
            }, ct);

        await EnsureSuccessAsync(initResponse, ct);

        var initResult = await initResponse.Content.ReadFromJsonAsync<JsonElement>(ct);
        // Both values sit under value, and a missing property throws before any bytes are sent.
        var uploadUrl = initResult.GetProperty("value").GetProperty("uploadUrl").GetString();
        var imageUrn = initResult.GetProperty("value").GetProperty("image").GetString();

        // StreamContent sends the stream from its current position to its end. Disposing the
        // content when the method ends also disposes the caller's image stream.
        using var content = new StreamContent(image);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

        // The PUT goes through the same client, so the bearer token and version header travel with
        // it to the returned upload URL.
        var uploadResponse = await client.PutAsync(uploadUrl!, content, ct);
        await EnsureSuccessAsync(uploadResponse, ct);

        _logger.LogInformation("Uploaded image {ImageUrn} to LinkedIn", imageUrn);
        return imageUrn!;
    }

    /// <summary>
    /// Uploads a video in several parts. initializeUpload declares the total size and returns one
    /// or more instructions, each a URL and an inclusive byte range. Each range is PUT in turn,
    /// then finalizeUpload names the video and the part ETags, and the video URN is returned.
    /// </summary>
    public async Task<string> UploadVideoAsync(
        Guid connectionId,
        Stream video,
        string fileName,
        CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);
        client.DefaultRequestHeaders.Add("LinkedIn-Version", "202401");

        var authorUrn = await GetAuthorUrnAsync(connectionId, ct);

        // fileSizeBytes reads video.Length, and Seek below needs a seekable stream as well.
        // Caption and thumbnail uploads are declined.
        var initResponse = await client.PostAsJsonAsync(
            $"{RestBaseUrl}/videos?action=initializeUpload",
            new Dictionary<string, object>
            {
                ["initializeUploadRequest"] = new Dictionary<string, object>
                {
                    ["owner"] = authorUrn,
                    ["fileSizeBytes"] = video.Length,
                    ["uploadCaptions"] = false,
                    ["uploadThumbnail"] = false
                }
            }, ct);

        await EnsureSuccessAsync(initResponse, ct);

        var initResult = await initResponse.Content.ReadFromJsonAsync<JsonElement>(ct);
        // Instructions are processed in the order the response lists them, and that is also the
        // order of the ETags sent at finalize.
        var uploadInstructions = initResult.GetProperty("value").GetProperty("uploadInstructions").EnumerateArray().ToList();
        var videoUrn = initResult.GetProperty("value").GetProperty("video").GetString();

        // Every upload instruction gets a PUT of its own byte range of the stream, and the ETag of
        // each part response is kept for the finalize request.
        var partIds = new List<string>();
        foreach (var instruction in uploadInstructions)
        {
            var uploadUrl = instruction.GetProperty("uploadUrl").GetString();
            var firstByte = instruction.GetProperty("firstByte").GetInt64();
            var lastByte = instruction.GetProperty("lastByte").GetInt64();

            // The range is inclusive: firstByte 0 and lastByte 4194303 give a buffer of 4194304
            // bytes. Each part is held in memory whole.
            var buffer = new byte[lastByte - firstByte + 1];
            // Seeking to the absolute offset makes each part independent of where the previous
            // read stopped. ReadExactlyAsync throws EndOfStreamException if the stream ends before
            // the buffer is full.
            video.Seek(firstByte, SeekOrigin.Begin);
            await video.ReadExactlyAsync(buffer, ct);

            using var content = new ByteArrayContent(buffer);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

            var uploadResponse = await client.PutAsync(uploadUrl!, content, ct);
            await EnsureSuccessAsync(uploadResponse, ct);
            // A part response without an ETag contributes an empty string, so each successful part
            // adds exactly one entry.
            partIds.Add(uploadResponse.Headers.TryGetValues("ETag", out var etags) ? etags.FirstOrDefault() ?? string.Empty : string.Empty);
        }

        // Finalize upload
        var finalizeResponse = await client.PostAsJsonAsync(
            $"{RestBaseUrl}/videos?action=finalizeUpload",
            new Dictionary<string, object>
            {
                ["finalizeUploadRequest"] = new Dictionary<string, object>
                {
                    ["video"] = videoUrn,
                    ["uploadToken"] = string.Empty,
                    ["uploadedPartIds"] = partIds
                }
            }, ct);
        // The video URN is returned only after finalization succeeds.
        await EnsureSuccessAsync(finalizeResponse, ct);

        _logger.LogInformation("Uploaded video {VideoUrn} to LinkedIn", videoUrn);
        return videoUrn!;
    }

    #endregion

    #region Campaign Management

    /// <summary>
    /// Creates a campaign under the sponsored account given by its bare id, which is wrapped into a
    /// sponsoredAccount URN. Both budgets are sent in USD.
    /// </summary>
    public async Task<string> CreateCampaignAsync(
        Guid connectionId,
        LinkedInCampaignRequest request,
        CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);

        // Budgets are sent as a string of the amount times 100, with the fraction cut off by the
        // int cast. For example, 12.345 becomes 1234.5 and then 1234.
        var campaignData = new Dictionary<string, object>
        {
            ["account"] = $"urn:li:sponsoredAccount:{request.AccountId}",
            ["name"] = request.Name,
            ["objectiveType"] = request.Objective,
            ["type"] = request.Type,
            ["status"] = request.Status,
            ["dailyBudget"] = new Dictionary<string, object>
            {
                ["currencyCode"] = "USD",
                ["amount"] = ((int)(request.DailyBudget * 100)).ToString()
            }
        };

        // A total budget is added only when the request has one, and it is converted the same way
        // as the daily budget.
        if (request.TotalBudget.HasValue)
        {
            campaignData["totalBudget"] = new Dictionary<string, object>
            {
                ["currencyCode"] = "USD",
                ["amount"] = ((int)(request.TotalBudget.Value * 100)).ToString()
            };
        }

        var response = await client.PostAsJsonAsync($"{BaseUrl}/adCampaignsV2", campaignData, ct);
        await EnsureSuccessAsync(response, ct);

        // The id comes from the x-restli-id header. Without that header a new GUID is returned,
        // and there is no Location fallback here.
        var campaignId = (response.Headers.TryGetValues("x-restli-id", out var ids) ? ids.FirstOrDefault() : null)
            ?? Guid.NewGuid().ToString();

        _logger.LogInformation("Created LinkedIn campaign {CampaignId}", campaignId);
        return campaignId;
    }

    /// <summary>
    /// Sends only the name and status from the request. Objective, type and budgets in the request
    /// are not part of the update.
    /// </summary>
    public async Task UpdateCampaignAsync(
        Guid connectionId,
        string campaignId,
        LinkedInCampaignRequest request,
        CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);

        var updateData = new Dictionary<string, object>
        {
            ["name"] = request.Name,
            ["status"] = request.Status
        };

        // The PATCH is built as a raw HttpRequestMessage, and JsonContent serializes the
        // dictionary as application/json.
        var httpRequest = new HttpRequestMessage(new HttpMethod("PATCH"), $"{BaseUrl}/adCampaignsV2/{campaignId}")
        {
            Content = JsonContent.Create(updateData)
        };

        var response = await client.SendAsync(httpRequest, ct);
        await EnsureSuccessAsync(response, ct);

        _logger.LogInformation("Updated LinkedIn campaign {CampaignId}", campaignId);
    }

    /// <summary>
    /// Reads one campaign. The id, name and status are required and throw KeyNotFoundException if
    /// absent, while objectiveType falls back to an empty string. The numeric id is returned as its
    /// decimal string.
    /// </summary>
    public async Task<LinkedInCampaignResponse> GetCampaignAsync(
        Guid connectionId,
        string campaignId,
        CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);
        var response = await client.GetAsync($"{BaseUrl}/adCampaignsV2/{campaignId}", ct);
        await EnsureSuccessAsync(response, ct);

        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);

        return new LinkedInCampaignResponse
        {
            Id = json.GetProperty("id").GetInt64().ToString(),
            Name = json.GetProperty("name").GetString() ?? string.Empty,
            Status = json.GetProperty("status").GetString() ?? string.Empty,
            Objective = json.TryGetProperty("objectiveType", out var obj) ? obj.GetString() ?? string.Empty : string.Empty,
        };
    }

    /// <summary>
    /// Uses the search finder with no further criteria and maps each element to its id, name and
    /// status. Objective is left at its default.
    /// </summary>
    public async Task<List<LinkedInCampaignResponse>> GetCampaignsAsync(
        Guid connectionId,
        CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);
        var response = await client.GetAsync($"{BaseUrl}/adCampaignsV2?q=search", ct);
        await EnsureSuccessAsync(response, ct);

        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var campaigns = new List<LinkedInCampaignResponse>();

        // A body without elements yields an empty list.
        if (json.TryGetProperty("elements", out var elements))
        {
            foreach (var element in elements.EnumerateArray())
            {
                campaigns.Add(new LinkedInCampaignResponse
                {
                    Id = element.GetProperty("id").GetInt64().ToString(),
                    Name = element.GetProperty("name").GetString() ?? string.Empty,
                    Status = element.GetProperty("status").GetString() ?? string.Empty
                });
            }
        }

        return campaigns;
    }

    #endregion

    #region Ad Creatives

    /// <summary>
    /// Creates a sponsored update creative for the campaign. The activity URN in the variables is
    /// built from a freshly generated GUID on each call.
    /// </summary>
    public async Task<string> CreateCreativeAsync(
        Guid connectionId,
        LinkedInCreativeRequest request,
        CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);

        var creativeData = new Dictionary<string, object>
        {
            ["campaign"] = $"urn:li:sponsoredCampaign:{request.CampaignId}",
            ["type"] = request.Type,
            ["variables"] = new Dictionary<string, object>
            {
                ["data"] = new Dictionary<string, object>
                {
                    ["com.linkedin.ads.SponsoredUpdateCreativeVariables"] = new Dictionary<string, object>
                    {
                        ["activity"] = $"urn:li:activity:{Guid.NewGuid()}"
                    }
                }
            }
        };

        var response = await client.PostAsJsonAsync($"{BaseUrl}/adCreativesV2", creativeData, ct);
        await EnsureSuccessAsync(response, ct);

        // Returns the x-restli-id header value, or a new GUID when the header is absent.
        var creativeId = (response.Headers.TryGetValues("x-restli-id", out var ids) ? ids.FirstOrDefault() : null)
            ?? Guid.NewGuid().ToString();

        _logger.LogInformation("Created LinkedIn creative {CreativeId}", creativeId);
        return creativeId;
    }

    /// <summary>
    /// The campaign id is the text after the last colon of the campaign URN, so
    /// urn:li:sponsoredCampaign:123 gives 123. A missing campaign or status becomes an empty
    /// string, while the id is required.
    /// </summary>
    public async Task<LinkedInCreativeResponse> GetCreativeAsync(
        Guid connectionId,
        string creativeId,
        CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);
        var response = await client.GetAsync($"{BaseUrl}/adCreativesV2/{creativeId}", ct);
        await EnsureSuccessAsync(response, ct);

        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);

        return new LinkedInCreativeResponse
        {
            Id = json.GetProperty("id").GetInt64().ToString(),
            CampaignId = json.TryGetProperty("campaign", out var campaign)
                ? campaign.GetString()?.Split(':').LastOrDefault() ?? string.Empty
                : string.Empty,
            Status = json.TryGetProperty("status", out var s) ? s.GetString() ?? string.Empty : string.Empty
        };
    }

    #endregion

    #region Analytics

    /// <summary>
    /// Fetches campaign-pivoted analytics for the date range, sums every returned row into one
    /// total, and then derives the ratios from those sums.
    /// </summary>
    public async Task<LinkedInAnalyticsResponse> GetAnalyticsAsync(
        Guid connectionId,
        LinkedInAnalyticsRequest request,
        CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);

        // The start and end dates are split into day, month and year query parameters. Granularity
        // is passed through as written.
        var url = $"{BaseUrl}/adAnalyticsV2?q=analytics" +
                  $"&pivot=CAMPAIGN&dateRange.start.day={request.StartDate.Day}" +
                  $"&dateRange.start.month={request.StartDate.Month}" +
                  $"&dateRange.start.year={request.StartDate.Year}" +
                  $"&dateRange.end.day={request.EndDate.Day}" +
                  $"&dateRange.end.month={request.EndDate.Month}" +
                  $"&dateRange.end.year={request.EndDate.Year}" +
                  $"&timeGranularity={request.Granularity}";

        // Campaign ids are turned into sponsoredCampaign URNs and joined with commas. A null or
        // empty list leaves the filter off, so every row the API returns is summed.
        if (request.CampaignIds?.Count > 0)
        {
            url += "&campaigns=" + string.Join(",", request.CampaignIds.Select(id => $"urn:li:sponsoredCampaign:{id}"));
        }

        var response = await client.GetAsync(url, ct);
        await EnsureSuccessAsync(response, ct);

        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);

        // Counters are long and spend is decimal. A row missing a metric adds zero for that
        // metric.
        long impressions = 0, clicks = 0, engagements = 0;
        decimal spend = 0;

        if (json.TryGetProperty("elements", out var elements))
        {
            foreach (var element in elements.EnumerateArray())
            {
                impressions += element.TryGetProperty("impressions", out var i) ? i.GetInt64() : 0;
                clicks += element.TryGetProperty("clicks", out var c) ? c.GetInt64() : 0;
                engagements += element.TryGetProperty("totalEngagements", out var e) ? e.GetInt64() : 0;
                spend += element.TryGetProperty("costInLocalCurrency", out var s) ? s.GetDecimal() : 0;
            }
        }

        // The decimal cast before dividing avoids integer division. For example, 50 clicks on 2000
        // impressions give a Ctr of 2.5 percent, and a spend of 25 over those 50 clicks gives a
        // Cpc of 0.5. Zero impressions or zero clicks give 0 instead of dividing by zero.
        return new LinkedInAnalyticsResponse
        {
            Impressions = impressions,
            Clicks = clicks,
            Spend = spend,
            Ctr = impressions > 0 ? (decimal)clicks / impressions * 100 : 0,
            Cpc = clicks > 0 ? spend / clicks : 0,
            Engagements = engagements,
            EngagementRate = impressions > 0 ? (decimal)engagements / impressions * 100 : 0
        };
    }

    /// <summary>
    /// Publishes a multi-image post built from the request's cards, authored by the connection's
    /// resolved URN. Unlike CreatePostAsync, it takes neither an author nor a visibility from the
    /// request, and visibility is fixed to PUBLIC.
    /// </summary>
    public async Task<string> CreateCarouselAdAsync(
        Guid connectionId,
        LinkedInCarouselAdRequest request,
        CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);
        client.DefaultRequestHeaders.Add("LinkedIn-Version", "202401");

        var authorUrn = await GetAuthorUrnAsync(connectionId, ct);

        // Build carousel cards
        var cards = request.Cards.Select(card => new Dictionary<string, object>
        {
            ["landingPage"] = card.LandingPageUrl,
            ["media"] = card.ImageUrn,
            ["headline"] = card.Headline
        }.Where(kvp => kvp.Value != null).ToDictionary(kvp => kvp.Key, kvp => kvp.Value)).ToList();

        // Each card built above keeps only its landing page, media and headline values that are
        // not null. A card with no headline therefore sends no headline key.
        var postData = new Dictionary<string, object>
        {
            ["author"] = authorUrn,
            ["commentary"] = request.Commentary,
            ["visibility"] = "PUBLIC",
            ["distribution"] = new Dictionary<string, object>
            {
                ["feedDistribution"] = "MAIN_FEED",
                ["targetEntities"] = Array.Empty<object>(),
                ["thirdPartyDistributionChannels"] = Array.Empty<object>()
            },
            ["content"] = new Dictionary<string, object>
            {
                ["multiImage"] = new Dictionary<string, object>
                {
                    ["images"] = cards
                }
            },
            ["lifecycleState"] = "PUBLISHED"
        };

        var response = await client.PostAsJsonAsync($"{RestBaseUrl}/posts", postData, ct);
        await EnsureSuccessAsync(response, ct);

        // Unlike CreatePostAsync, the id falls back straight to a new GUID without checking the
        // Location header.
        var postId = (response.Headers.TryGetValues("x-restli-id", out var ids) ? ids.FirstOrDefault() : null)
            ?? Guid.NewGuid().ToString();

        _logger.LogInformation("Created LinkedIn carousel ad {PostId} with {CardCount} cards", postId, request.Cards.Count);
        return postId;
    }

    /// <summary>
    /// Creates a Sponsored InMail creative for the campaign. A null call to action becomes
    /// LEARN_MORE and a null landing page URL becomes an empty string, while the sender, subject
    /// and body are passed as given.
    /// </summary>
    public async Task<string> CreateMessageAdAsync(
        Guid connectionId,
        LinkedInMessageAdRequest request,
        CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);

        var creativeData = new Dictionary<string, object>
        {
            ["campaign"] = $"urn:li:sponsoredCampaign:{request.CampaignId}",
            ["type"] = "SPONSORED_INMAILS",
            ["variables"] = new Dictionary<string, object>
            {
                ["data"] = new Dictionary<string, object>
                {
                    ["com.linkedin.ads.SponsoredInMailCreativeVariables"] = new Dictionary<string, object>
                    {
                        ["senderName"] = request.SenderName,
                        ["subject"] = request.Subject,
                        ["message"] = request.MessageBody,
                        ["ctaLabel"] = request.CallToAction ?? "LEARN_MORE",
                        ["landingPageUrl"] = request.CallToActionUrl ?? string.Empty
                    }
                }
            }
        };

        var response = await client.PostAsJsonAsync($"{BaseUrl}/adCreativesV2", creativeData, ct);
        await EnsureSuccessAsync(response, ct);

        var creativeId = (response.Headers.TryGetValues("x-restli-id", out var ids) ? ids.FirstOrDefault() : null)
            ?? Guid.NewGuid().ToString();

        _logger.LogInformation("Created LinkedIn message ad {CreativeId}", creativeId);
        return creativeId;
    }

    /// <summary>
    /// Creates a conversation creative whose buttons carry label, action, URL and follow-up
    /// message. Null fields are dropped per button, so only set keys are sent, and the buttons keep
    /// the request order.
    /// </summary>
    public async Task<string> CreateConversationAdAsync(
        Guid connectionId,
        LinkedInConversationAdRequest request,
        CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);

        var creativeData = new Dictionary<string, object>
        {
            ["campaign"] = $"urn:li:sponsoredCampaign:{request.CampaignId}",
            ["type"] = "CONVERSATION",
            ["variables"] = new Dictionary<string, object>
            {
                ["data"] = new Dictionary<string, object>
                {
                    ["com.linkedin.ads.ConversationAdCreativeVariables"] = new Dictionary<string, object>
                    {
                        ["senderName"] = request.SenderName,
                        ["introMessage"] = request.IntroMessage,
                        ["buttons"] = request.Buttons.Select(btn => new Dictionary<string, object>
                        {
                            ["label"] = btn.Label,
                            ["type"] = btn.Action,
                            ["landingPageUrl"] = btn.Url,
                            ["nextMessage"] = btn.FollowUpMessage
                        }.Where(kvp => kvp.Value != null).ToDictionary(kvp => kvp.Key, kvp => kvp.Value)).ToList()
                    }
                }
            }
        };

        var response = await client.PostAsJsonAsync($"{BaseUrl}/adCreativesV2", creativeData, ct);
        await EnsureSuccessAsync(response, ct);

        var creativeId = (response.Headers.TryGetValues("x-restli-id", out var ids) ? ids.FirstOrDefault() : null)
            ?? Guid.NewGuid().ToString();

        _logger.LogInformation("Created LinkedIn conversation ad {CreativeId}", creativeId);
        return creativeId;
    }

    #endregion

    #region Lead Gen Forms

    /// <summary>
    /// Creates a lead gen form owned by the sponsored account. The name, headline, description,
    /// privacy policy URL and questions are always sent, and the thank-you fields only when they
    /// are non-empty.
    /// </summary>
    public async Task<string> CreateLeadGenFormAsync(
        Guid connectionId,
        LinkedInLeadGenFormRequest request,
        CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);

        // A question counts as standard only when its Type is exactly STANDARD, and it then sends
        // a predefined field that defaults to EMAIL. Any other type, null included, becomes a
        // custom question, with empty text when none is given.
        var questionsData = request.Questions.Select(q =>
            q.Type == "STANDARD"
                ? new Dictionary<string, object>
                {
                    ["predefinedField"] = q.PredefinedField ?? "EMAIL",
                    ["required"] = q.IsRequired
                }
                : new Dictionary<string, object>
                {
                    ["customQuestion"] = q.CustomQuestion ?? "",
                    ["required"] = q.IsRequired
                }
        ).ToList();

        var formData = new Dictionary<string, object>
        {
            ["account"] = $"urn:li:sponsoredAccount:{request.AccountId}",
            ["name"] = request.Name,
            ["headline"] = request.Headline,
            ["description"] = request.Description,
            ["privacyPolicyUrl"] = request.PrivacyPolicyUrl,
            ["questions"] = questionsData
        };

        if (!string.IsNullOrEmpty(request.ThankYouMessage))
        {
            formData["thankYouMessage"] = request.ThankYouMessage;
        }

        if (!string.IsNullOrEmpty(request.ThankYouLandingPageUrl))
        {
            formData["thankYouLandingPageUrl"] = request.ThankYouLandingPageUrl;
        }

        var response = await client.PostAsJsonAsync($"{BaseUrl}/leadGenFormContent", formData, ct);
        await EnsureSuccessAsync(response, ct);

        var formId = (response.Headers.TryGetValues("x-restli-id", out var ids) ? ids.FirstOrDefault() : null)
            ?? Guid.NewGuid().ToString();

        _logger.LogInformation("Created LinkedIn lead gen form {FormId}", formId);
        return formId;
    }

    /// <summary>
    /// Lists the forms of one sponsored account. Name falls back to an empty string. Status falls
    /// back to ACTIVE when the property is missing, but to an empty string when it is JSON null.
    /// </summary>
    public async Task<List<LinkedInLeadGenFormResponse>> GetLeadGenFormsAsync(
        Guid connectionId,
        string accountId,
        CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);
        var response = await client.GetAsync(
            $"{BaseUrl}/leadGenFormContent?q=account&account=urn:li:sponsoredAccount:{accountId}",
            ct);
        await EnsureSuccessAsync(response, ct);

        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var forms = new List<LinkedInLeadGenFormResponse>();

        if (json.TryGetProperty("elements", out var elements))
        {
            foreach (var element in elements.EnumerateArray())
            {
                forms.Add(new LinkedInLeadGenFormResponse
                {
                    Id = element.GetProperty("id").GetInt64().ToString(),
                    Name = element.TryGetProperty("name", out var name) ? name.GetString() ?? string.Empty : string.Empty,
                    Status = element.TryGetProperty("status", out var status) ? status.GetString() ?? string.Empty : "ACTIVE"
                });
            }
        }

        return forms;
    }

    #endregion

    #region Private Helpers

    /// <summary>
    /// Every public method calls this first, so each method gets its own token and a new client
    /// from the named LinkedIn factory entry. Headers set here and by callers live on that client's
    /// DefaultRequestHeaders, so they apply to every request it sends, including the upload PUTs.
    /// </summary>
    private async Task<HttpClient> CreateAuthenticatedClientAsync(Guid connectionId, CancellationToken ct)
    {
        var accessToken = await _oauthService.GetValidAccessTokenAsync(connectionId, ct);

        var client = _httpClientFactory.CreateClient("LinkedIn");
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        return client;
    }

    /// <summary>
    /// A stored ExternalAccountId is used when set: 12345 becomes urn:li:person:12345, while
    /// urn:li:organization:9 is kept as it is. With no connection row or no stored id, one profile
    /// request supplies the person id.
    /// </summary>
    private async Task<string> GetAuthorUrnAsync(Guid connectionId, CancellationToken ct)
    {
        var connection = await _dbContext.Set<DppPlatformConnection>()
            .FirstOrDefaultAsync(c => c.Id == connectionId, ct);

        if (!string.IsNullOrEmpty(connection?.ExternalAccountId))
        {
            return connection.ExternalAccountId.StartsWith("urn:")
                ? connection.ExternalAccountId
                : $"urn:li:person:{connection.ExternalAccountId}";
        }

        var profile = await GetProfileAsync(connectionId, ct);
        return $"urn:li:person:{profile.Id}";
    }

    /// <summary>
    /// Returns the first value in the localized object, whatever its locale key, so
    /// {"localized":{"en_US":"Sales"}} gives Sales. A missing property, a missing localized object
    /// or an empty one gives an empty string.
    /// </summary>
    private static string GetLocalizedString(JsonElement json, string propertyName)
    {
        if (!json.TryGetProperty(propertyName, out var prop))
            return string.Empty;

        if (prop.TryGetProperty("localized", out var localized))
        {
            // The loop returns on its first pass, so only the first locale entry is ever read.
            foreach (var kvp in localized.EnumerateObject())
            {
                return kvp.Value.GetString() ?? string.Empty;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Walks profilePicture, displayImage~, elements and each element's identifiers, and returns
    /// the first identifier found. It returns null when any level is missing or no identifier
    /// exists. Elements are taken in response order, so that order decides which image is picked.
    /// </summary>
    private static string? GetProfilePictureUrl(JsonElement json)
    {
        if (!json.TryGetProperty("profilePicture", out var picture))
            return null;

        if (!picture.TryGetProperty("displayImage~", out var displayImage))
            return null;

        if (!displayImage.TryGetProperty("elements", out var elements))
            return null;

        foreach (var element in elements.EnumerateArray())
        {
            if (element.TryGetProperty("identifiers", out var identifiers))
            {
                foreach (var identifier in identifiers.EnumerateArray())
                {
                    if (identifier.TryGetProperty("identifier", out var url))
                    {
                        return url.GetString();
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Called after every request in this class. It reads the body only on failure and then throws
    /// HttpRequestException with the status and the body text. On success it leaves the content
    /// unread for the caller.
    /// </summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken ct)
    {
        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync(ct);
            throw new HttpRequestException($"LinkedIn API error {response.StatusCode}: {error}");
        }
    }

    #endregion
}
