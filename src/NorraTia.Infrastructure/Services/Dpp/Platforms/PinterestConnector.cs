using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using NorraTia.Application.DTOs.Dpp;
using NorraTia.Application.Interfaces.Dpp;

namespace NorraTia.Infrastructure.Services.Dpp.Platforms;

/// <summary>
/// Connector for the Pinterest API v5: pins, boards and video media under the connection's access
/// token. Every call first gets an access token for the given connection, so each method can fail on
/// token lookup before any request is sent. The Pinterest Ads members (campaigns, ad groups,
/// analytics, carousel, collections and shopping ads) are not built here and throw
/// NotSupportedException: their request types carry none of the fields those endpoints need.
/// </summary>
public class PinterestConnector : IPinterestConnector
{
    private const string BaseUrl = "https://api.pinterest.com/v5";

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IDppOAuthService _oauthService;
    private readonly ILogger<PinterestConnector> _logger;

    public PinterestConnector(IHttpClientFactory httpClientFactory, IDppOAuthService oauthService, ILogger<PinterestConnector> logger)
    {
        _httpClientFactory = httpClientFactory;
        _oauthService = oauthService;
        _logger = logger;
    }

    /// <summary>
    /// A MediaSourceId from UploadMediaAsync becomes the pin's video_id media source.
    /// </summary>
    public async Task<string> CreatePinAsync(Guid connectionId, PinterestPinRequest request, CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);

        var body = PinBody(request);
        if (!string.IsNullOrEmpty(request.MediaSourceId))
        {
            // A video pin names its media by the id from UploadMediaAsync; without one, the body
            // has no media_source.
            body["media_source"] = new Dictionary<string, object> { ["source_type"] = "video_id", ["media_id"] = request.MediaSourceId };
        }

        var response = await client.PostAsJsonAsync($"{BaseUrl}/pins", body, ct);
        await EnsureSuccessAsync(response, ct);
        // A success body without "id" throws KeyNotFoundException from GetProperty.
        var pinId = (await response.Content.ReadFromJsonAsync<JsonElement>(ct)).GetProperty("id").GetString()!;

        _logger.LogInformation("Created Pinterest pin {PinId} on board {BoardId}", pinId, request.BoardId);
        return pinId;
    }

    public async Task<PinterestPinResponse> GetPinAsync(Guid connectionId, string pinId, CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);
        var response = await client.GetAsync($"{BaseUrl}/pins/{Uri.EscapeDataString(pinId)}", ct);
        await EnsureSuccessAsync(response, ct);

        var pin = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        return new PinterestPinResponse
        {
            Id = Text(pin, "id") ?? pinId,
            BoardId = Text(pin, "board_id"),
            Title = Text(pin, "title"),
            Description = Text(pin, "description"),
            Link = Text(pin, "link")
        };
    }

    public async Task UpdatePinAsync(Guid connectionId, string pinId, PinterestPinRequest request, CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);
        var response = await client.PatchAsJsonAsync($"{BaseUrl}/pins/{Uri.EscapeDataString(pinId)}", PinBody(request), ct);
        await EnsureSuccessAsync(response, ct);
    }

    public async Task DeletePinAsync(Guid connectionId, string pinId, CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);
        var response = await client.DeleteAsync($"{BaseUrl}/pins/{Uri.EscapeDataString(pinId)}", ct);
        await EnsureSuccessAsync(response, ct);
    }

    /// <summary>
    /// Follows the bookmark through every page of the account's boards.
    /// </summary>
    public async Task<List<PinterestBoardResponse>> GetBoardsAsync(Guid connectionId, CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);
        var boards = new List<PinterestBoardResponse>();
        string? bookmark = null;
        // Pages of 100 are fetched until the bookmark comes back null or empty, and the first
        // request carries no bookmark. For example, 250 boards take three requests.
        do
        {
            var url = $"{BaseUrl}/boards?page_size=100" + (bookmark is null ? string.Empty : $"&bookmark={Uri.EscapeDataString(bookmark)}");
            var response = await client.GetAsync(url, ct);
            await EnsureSuccessAsync(response, ct);
            var page = await response.Content.ReadFromJsonAsync<JsonElement>(ct);

            foreach (var board in page.GetProperty("items").EnumerateArray())
            {
                boards.Add(new PinterestBoardResponse
                {
                    Id = Text(board, "id") ?? string.Empty,
                    Name = Text(board, "name") ?? string.Empty,
                    Description = Text(board, "description"),
                    Privacy = Text(board, "privacy")
                });
            }
            bookmark = Text(page, "bookmark");
        }
        while (!string.IsNullOrEmpty(bookmark));

        return boards;
    }

    public async Task<string> CreateBoardAsync(Guid connectionId, PinterestBoardRequest request, CancellationToken ct = default)
    {
        var client = await CreateAuthenticatedClientAsync(connectionId, ct);
        var body = new Dictionary<string, object> { ["name"] = request.Name, ["privacy"] = request.Privacy };
        if (request.Description is not null) body["description"] = request.Description;

        var response = await client.PostAsJsonAsync($"{BaseUrl}/boards", body, ct);
        await EnsureSuccessAsync(response, ct);
        return (await response.Content.ReadFromJsonAsync<JsonElement>(ct)).GetProperty("id").GetString()!;
    }

    /// <summary>
    /// Registers a video with POST /media and uploads the file to the upload URL Pinterest returns,
    /// with its upload parameters as form fields; the result is the media id. Pinterest takes no
    /// image uploads (an image pin names its image by URL), so any other media type is refused.
    /// </summary>
    public async Task<string> UploadMediaAsync(Guid connectionId, Stream content, string fileName, string mediaType, CancellationToken ct = default)
    {
        // The type is checked before the token lookup, so "image/png" fails without any request.
        // The match ignores case, so "Video/MP4" passes.
        if (!mediaType.StartsWith("video/", StringComparison.OrdinalIgnoreCase))
        {
            throw new NotSupportedException($"Pinterest uploads only video media, not {mediaType}");
        }

        var client = await CreateAuthenticatedClientAsync(connectionId, ct);
        // Registration comes first: it yields the media id, the upload URL, and the parameters
        // that the upload must carry.
        var register = await client.PostAsJsonAsync($"{BaseUrl}/media", new Dictionary<string, object> { ["media_type"] = "video" }, ct);
        await EnsureSuccessAsync(register, ct);
        var registration = await register.Content.ReadFromJsonAsync<JsonElement>(ct);
        var mediaId = registration.GetProperty("media_id").GetString()!;

        using var form = new MultipartFormDataContent();
        foreach (var parameter in registration.GetProperty("upload_parameters").EnumerateObject())
        {
            // Each upload parameter is sent back unchanged as a form field of the same name.
            form.Add(new StringContent(parameter.Value.GetString() ?? string.Empty), parameter.Name);
        }
        var file = new StreamContent(content);
        file.Headers.ContentType = new MediaTypeHeaderValue(mediaType);
        form.Add(file, "file", fileName);

        // A plain client is used, so the Pinterest bearer token and Accept header are not sent to
        // the upload URL.
        var upload = await _httpClientFactory.CreateClient().PostAsync(registration.GetProperty("upload_url").GetString(), form, ct);
        await EnsureSuccessAsync(upload, ct);

        _logger.LogInformation("Uploaded Pinterest media {MediaId}", mediaId);
        return mediaId;
    }

    /// <summary>
    /// These throw at the call itself rather than returning a faulted task, before any token
    /// lookup. The exception surfaces where the method is called, not where it is awaited.
    /// </summary>
    public Task<string> CreateCampaignAsync(Guid connectionId, PinterestCampaignRequest request, CancellationToken ct = default) => throw AdsNotBuilt();
    public Task UpdateCampaignAsync(Guid connectionId, string campaignId, PinterestCampaignRequest request, CancellationToken ct = default) => throw AdsNotBuilt();
    public Task<PinterestCampaignResponse> GetCampaignAsync(Guid connectionId, string campaignId, CancellationToken ct = default) => throw AdsNotBuilt();
    public Task<List<PinterestCampaignResponse>> GetCampaignsAsync(Guid connectionId, CancellationToken ct = default) => throw AdsNotBuilt();
    public Task<string> CreateAdGroupAsync(Guid connectionId, PinterestAdGroupRequest request, CancellationToken ct = default) => throw AdsNotBuilt();
    public Task<PinterestAdGroupResponse> GetAdGroupAsync(Guid connectionId, string adGroupId, CancellationToken ct = default) => throw AdsNotBuilt();
    public Task<PinterestAnalyticsResponse> GetAnalyticsAsync(Guid connectionId, PinterestAnalyticsRequest request, CancellationToken ct = default) => throw AdsNotBuilt();
    public Task<string> CreateCarouselPinAsync(Guid connectionId, PinterestCarouselRequest request, CancellationToken ct = default) => throw AdsNotBuilt();
    public Task<string> CreateCollectionsPinAsync(Guid connectionId, PinterestCollectionsRequest request, CancellationToken ct = default) => throw AdsNotBuilt();
    public Task<string> CreateShoppingAdAsync(Guid connectionId, PinterestShoppingAdRequest request, CancellationToken ct = default) => throw AdsNotBuilt();

    #region Helpers

    private static NotSupportedException AdsNotBuilt() => new("Pinterest Ads, analytics and carousel pins are not built in this connector");

    /// <summary>
    /// Null fields are left out, so an update with no title sends no title key at all rather than a
    /// null.
    /// </summary>
    private static Dictionary<string, object> PinBody(PinterestPinRequest request)
    {
        var body = new Dictionary<string, object> { ["board_id"] = request.BoardId };
        if (request.Title is not null) body["title"] = request.Title;
        if (request.Description is not null) body["description"] = request.Description;
        if (request.Link is not null) body["link"] = request.Link;
        return body;
    }

    private static string? Text(JsonElement json, string name) =>
        json.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// Every call resolves a token first, so a connection without a usable token fails before any
    /// request. IHttpClientFactory returns a new HttpClient each time, so these default headers do
    /// not pile up across calls.
    /// </summary>
    private async Task<HttpClient> CreateAuthenticatedClientAsync(Guid connectionId, CancellationToken ct)
    {
        var accessToken = await _oauthService.GetValidAccessTokenAsync(connectionId, ct);

        var httpClient = _httpClientFactory.CreateClient("Pinterest");
        httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        return httpClient;
    }

    /// <summary>
    /// The response body goes into the exception message, and a 2xx response is not read here.
    /// </summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken ct)
    {
        if (!response.IsSuccessStatusCode)
        {
            var content = await response.Content.ReadAsStringAsync(ct);
            throw new HttpRequestException($"Pinterest API error {response.StatusCode}: {content}");
        }
    }

    #endregion
}
