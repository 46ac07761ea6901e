/*
 * Wraps the Google Ads REST API and the YouTube Data and Analytics APIs behind one connector,
 * where every public method takes a connection id that picks whose account and credentials are
 * used. Each public method starts by building a fresh HttpClient that carries a bearer token from
 * the OAuth service. Google Ads methods also add a developer token when one is configured and look
 * up the customer id that goes into every Ads URL. Writes send JSON bodies built from anonymous
 * objects, and most creates return the first result's resource name; reads send GAQL queries to
 * googleAds:search and map the returned JSON by hand through the parse helpers. Multi-step
 * creates, such as a budget followed by a campaign, run as separate requests in a fixed order, and
 * failed responses go through one shared check that throws, except the YouTube analytics report,
 * which only logs.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using NorraTia.Application.DTOs.Dpp;
using NorraTia.Application.Interfaces.Dpp;

namespace NorraTia.Infrastructure.Services.Dpp.Platforms;

public class GoogleConnector : IGoogleConnector
{
    /// <summary>
    /// Every Google Ads request URL is built from this base plus customers/{customerId}, so
    /// changing the API version here moves all Ads calls at once. The keyword planner calls append
    /// a colon method straight to the customer path instead of a sub-resource.
    /// </summary>
    private const string GoogleAdsBaseUrl = "https://googleads.googleapis.com/v14";
    private const string YouTubeBaseUrl = "https://www.googleapis.com/youtube/v3";
    /// <summary>
    /// Video uploads go to this separate upload path rather than to YouTubeBaseUrl, which serves
    /// the reads, the metadata update and the delete.
    /// </summary>
    private const string YouTubeUploadUrl = "https://www.googleapis.com/upload/youtube/v3/videos";
    
    /// <summary>
    /// The OAuth service is the single source of per-connection state: it supplies the access
    /// token, the developer token and the connection record whose ExternalAccountId is the Ads
    /// customer id. Nothing is cached in this class between calls.
    /// </summary>
    private readonly IDppOAuthService _oauthService;
    /// <summary>
    /// Clients are requested by the names "GoogleAds" and "YouTube" and are built anew for each
    /// public call, so headers set on one never leak into another call.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Configuration is read in one place only: as the fallback source of the Google Ads developer
    /// token when the OAuth service returns none.
    /// </summary>
    private readonly IConfiguration _configuration;
    private readonly ILogger<GoogleConnector> _logger;

    /// <summary>
    /// The constructor only stores its dependencies; no token, connection or network work happens
    /// until a public method is called.
    /// </summary>
    public GoogleConnector(
        IDppOAuthService oauthService,
        IHttpClientFactory httpClientFactory,
        IConfiguration configuration,
        ILogger<GoogleConnector> logger)
    {
        _oauthService = oauthService;
        _httpClientFactory = httpClientFactory;
        _configuration = configuration;
        _logger = logger;
    }

    // ==================== GOOGLE ADS ====================

    public async Task<string> CreateCampaignAsync(Guid connectionId, GoogleCampaignRequest request, CancellationToken ct = default)
    {
        // Like every Ads method below, this fetches the access token first and the customer id
        // second, which makes two calls to the OAuth service before any Ads request. If either
        // throws, nothing is sent to Google.
        var client = await CreateGoogleAdsClientAsync(connectionId, ct);
        var customerId = await GetCustomerIdAsync(connectionId, ct);
        
        string? budgetResourceName = null;
        // The budget is optional here. When Budget is null no budget request is made and
        // campaignBudget goes out as JSON null, because the default serializer settings write null
        // properties.
        if (request.Budget.HasValue)
        {
            // Budget is converted to micros by multiplying by 1,000,000 and casting to long, which
            // truncates toward zero. For example a budget of 25.5 becomes 25,500,000, and
            // 0.0000009 becomes 0.
            var budgetPayload = new
            {
                operations = new[]
                {
                    new
                    {
                        create = new
                        {
                            amountMicros = (long)(request.Budget.Value * 1000000),
                            deliveryMethod = "STANDARD"
                        }
                    }
                }
            };
            
            // Anonymous type property names are serialized exactly as declared, so they are
            // written in camelCase here to match the API field names; no naming policy is
            // configured.
            var budgetContent = new StringContent(JsonSerializer.Serialize(budgetPayload), Encoding.UTF8, "application/json");
            // The budget is created in its own request before the campaign. If the campaign
            // request later fails, the budget created here stays in the account.
            var budgetResponse = await client.PostAsync($"{GoogleAdsBaseUrl}/customers/{customerId}/campaignBudgets:mutate", budgetContent, ct);
            await EnsureSuccessAsync(budgetResponse, ct);
            
            var budgetResult = await budgetResponse.Content.ReadFromJsonAsync<JsonElement>(ct);
            // The budget's returned resource name is what links the two requests: it is placed
            // into the campaign payload below as campaignBudget.
            budgetResourceName = budgetResult.GetProperty("results")[0].GetProperty("resourceName").GetString()!;
        }
        
        // Dates are formatted as yyyy-MM-dd; a null StartDate or EndDate yields null through the
        // null-conditional call and is serialized as null.
        var payload = new
        {
            operations = new[]
            {
                new
                {
                    create = new
                    {
                        name = request.Name,
                        advertisingChannelType = request.AdvertisingChannelType,
                        status = request.Status,
                        campaignBudget = budgetResourceName,
                        startDate = request.StartDate?.ToString("yyyy-MM-dd"),
                        endDate = request.EndDate?.ToString("yyyy-MM-dd")
                    }
                }
            }
        };

        var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        // Creation and update both post to campaigns:mutate; which one happens is decided only by
        // whether the operation carries create or update.
        var response = await client.PostAsync($"{GoogleAdsBaseUrl}/customers/{customerId}/campaigns:mutate", content, ct);
        await EnsureSuccessAsync(response, ct);
        
        var result = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        // Only the first result is read because exactly one operation is sent. An empty results
        // array throws here.
        var resourceName = result.GetProperty("results")[0].GetProperty("resourceName").GetString()!;
        
        _logger.LogInformation("Created Google Ads campaign {ResourceName} for connection {ConnectionId}", 
            resourceName, connectionId);
        // The returned value is the full resource name, not a numeric id, and it is what the
        // update, status and get methods expect as their campaignId.
        return resourceName;
    }

    /// <summary>
    /// campaignId is placed into resourceName unchanged, so callers pass the resource name returned
    /// by CreateCampaignAsync rather than a bare numeric id.
    /// </summary>
    public async Task UpdateCampaignAsync(Guid connectionId, string campaignId, GoogleCampaignRequest request, CancellationToken ct = default)
    {
        var client = await CreateGoogleAdsClientAsync(connectionId, ct);
        var customerId = await GetCustomerIdAsync(connectionId, ct);
        
        // Only name and status are listed in updateMask, so budget, dates and channel type from
        // the request are ignored here. Both masked fields are sent as they stand in the request,
        // including when one of them is null.
        var payload = new
        {
            operations = new[]
            {
                new
                {
                    update = new
                    {
                        resourceName = campaignId,
                        name = request.Name,
                        status = request.Status
                    },
                    updateMask = "name,status"
                }
            }
        };

        var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        var response = await client.PostAsync($"{GoogleAdsBaseUrl}/customers/{customerId}/campaigns:mutate", content, ct);
        // No response body is read on success; the method returns nothing and relies on
        // EnsureSuccessAsync to surface failures.
        await EnsureSuccessAsync(response, ct);
        
        _logger.LogInformation("Updated Google Ads campaign {CampaignId}", campaignId);
    }

    /// <summary>
    /// The status string is passed through without checks, so its accepted values are whatever the
    /// API accepts for campaign status.
    /// </summary>
    public async Task UpdateCampaignStatusAsync(Guid connectionId, string campaignId, string status, CancellationToken ct = default)
    {
        var client = await CreateGoogleAdsClientAsync(connectionId, ct);
        var customerId = await GetCustomerIdAsync(connectionId, ct);
        
        // Only status is in updateMask, so this changes nothing else on the campaign even though
        // it uses the same mutate endpoint as UpdateCampaignAsync.
        var payload = new
        {
            operations = new[]
            {
                new
                {
                    update = new
                    {
                        resourceName = campaignId,
                        status = status
                    },
                    updateMask = "status"
                }
            }
        };

        var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        var response = await client.PostAsync($"{GoogleAdsBaseUrl}/customers/{customerId}/campaigns:mutate", content, ct);
        await EnsureSuccessAsync(response, ct);
        
        _logger.LogInformation("Updated Google Ads campaign {CampaignId} status to {Status}", campaignId, status);
    }

    public async Task<GoogleCampaignResponse> GetCampaignAsync(Guid connectionId, string campaignId, CancellationToken ct = default)
    {
        var client = await CreateGoogleAdsClientAsync(connectionId, ct);
        var customerId = await GetCustomerIdAsync(connectionId, ct);
        
        // The filter compares against the full resource name, and the id is run through EscapeGaql
        // so a quote inside it cannot end the string literal early.
        var query = $"SELECT campaign.id, campaign.name, campaign.status, campaign.advertising_channel_type, campaign.resource_name FROM campaign WHERE campaign.resource_name = '{EscapeGaql(campaignId)}'";
        
        // Every search call wraps the GAQL text in a JSON object with a single query property.
        var content = new StringContent(JsonSerializer.Serialize(new { query }), Encoding.UTF8, "application/json");
        var response = await client.PostAsync($"{GoogleAdsBaseUrl}/customers/{customerId}/googleAds:search", content, ct);
        await EnsureSuccessAsync(response, ct);
        
        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        // A missing results property and an empty array are handled alike. Only the first row is
        // mapped, which is enough because resource names are unique.
        if (json.TryGetProperty("results", out var results) && results.GetArrayLength() > 0)
        {
            var campaign = results[0].GetProperty("campaign");
            return ParseCampaignResponse(campaign);
        }
        
        // A search with no match throws rather than returning null. This applies equally to a
        // wrong id and to an id of a different customer.
        throw new InvalidOperationException($"Campaign {campaignId} not found");
    }

    /// <summary>
    /// The query has no WHERE clause, so it lists every campaign the customer has, ordered by
    /// numeric id.
    /// </summary>
    public async Task<List<GoogleCampaignResponse>> GetCampaignsAsync(Guid connectionId, CancellationToken ct = default)
    {
        var client = await CreateGoogleAdsClientAsync(connectionId, ct);
        var customerId = await GetCustomerIdAsync(connectionId, ct);
        
        var query = "SELECT campaign.id, campaign.name, campaign.status, campaign.advertising_channel_type, campaign.resource_name FROM campaign ORDER BY campaign.id";
        
        var content = new StringContent(JsonSerializer.Serialize(new { query }), Encoding.UTF8, "application/json");
        var response = await client.PostAsync($"{GoogleAdsBaseUrl}/customers/{customerId}/googleAds:search", content, ct);
        await EnsureSuccessAsync(response, ct);
        
        // Only the results array of this one response is read; no page token is looked at or
        // followed.
        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var campaigns = new List<GoogleCampaignResponse>();
        
        // When the search returns no results property, the empty list is returned rather than an
        // error.
        if (json.TryGetProperty("results", out var results))
        {
            foreach (var result in results.EnumerateArray())
            {
                var campaign = result.GetProperty("campaign");
                campaigns.Add(ParseCampaignResponse(campaign));
            }
        }
        
        return campaigns;
    }

    /// <summary>
    /// The ad group is attached to its campaign through CampaignResourceName, which must be a
    /// campaign resource name such as the one returned by CreateCampaignAsync.
    /// </summary>
    public async Task<string> CreateAdGroupAsync(Guid connectionId, GoogleAdGroupRequest request, CancellationToken ct = default)
    {
        var client = await CreateGoogleAdsClientAsync(connectionId, ct);
        var customerId = await GetCustomerIdAsync(connectionId, ct);
        
        var payload = new
        {
            operations = new[]
            {
                new
                {
                    // The request's CpcBidMicros value is multiplied by 1,000,000 before sending,
                    // so for example 0.75 is sent as 750,000. A null value is sent as null through
                    // the nullable long cast.
                    create = new
                    {
                        name = request.Name,
                        campaign = request.CampaignResourceName,
                        status = request.Status,
                        type = request.Type,
                        cpcBidMicros = request.CpcBidMicros.HasValue ? (long)(request.CpcBidMicros.Value * 1000000) : (long?)null
                    }
                }
            }
        };

        var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        // Ad groups are created under the same customer as the token's connection; the customer id
        // comes from the connection, not from the request.
        var response = await client.PostAsync($"{GoogleAdsBaseUrl}/customers/{customerId}/adGroups:mutate", content, ct);
        await EnsureSuccessAsync(response, ct);
        
        var result = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var resourceName = result.GetProperty("results")[0].GetProperty("resourceName").GetString()!;
        
        _logger.LogInformation("Created Google Ads ad group {ResourceName}", resourceName);
        return resourceName;
    }

    /// <summary>
    /// adGroupId is used as the full resource name, just as campaignId is in UpdateCampaignAsync.
    /// </summary>
    public async Task UpdateAdGroupAsync(Guid connectionId, string adGroupId, GoogleAdGroupRequest request, CancellationToken ct = default)
    {
        var client = await CreateGoogleAdsClientAsync(connectionId, ct);
        var customerId = await GetCustomerIdAsync(connectionId, ct);
        
        // Only name and status are masked, so Type, the campaign link and the bid from the request
        // are left unchanged on the ad group.
        var payload = new
        {
            operations = new[]
            {
                new
                {
                    update = new
                    {
                        resourceName = adGroupId,
                        name = request.Name,
                        status = request.Status
                    },
                    updateMask = "name,status"
                }
            }
        };

        var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        var response = await client.PostAsync($"{GoogleAdsBaseUrl}/customers/{customerId}/adGroups:mutate", content, ct);
        await EnsureSuccessAsync(response, ct);
        
        _logger.LogInformation("Updated Google Ads ad group {AdGroupId}", adGroupId);
    }

    public async Task<GoogleAdGroupResponse> GetAdGroupAsync(Guid connectionId, string adGroupId, CancellationToken ct = default)
    {
        var client = await CreateGoogleAdsClientAsync(connectionId, ct);
        var customerId = await GetCustomerIdAsync(connectionId, ct);
        
        // The query selects just the four fields mapped below; name and status fall back to empty
        // strings when the response omits them.
        var query = $"SELECT ad_group.id, ad_group.name, ad_group.status, ad_group.resource_name FROM ad_group WHERE ad_group.resource_name = '{EscapeGaql(adGroupId)}'";
        
        var content = new StringContent(JsonSerializer.Serialize(new { query }), Encoding.UTF8, "application/json");
        var response = await client.PostAsync($"{GoogleAdsBaseUrl}/customers/{customerId}/googleAds:search", content, ct);
        await EnsureSuccessAsync(response, ct);
        
        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        if (json.TryGetProperty("results", out var results) && results.GetArrayLength() > 0)
        {
            var adGroup = results[0].GetProperty("adGroup");
            // ResourceName and Id are read with GetProperty, which throws KeyNotFoundException if
            // either is absent, while name and status are optional.
            return new GoogleAdGroupResponse
            {
                ResourceName = adGroup.GetProperty("resourceName").GetString()!,
                Id = adGroup.GetProperty("id").GetInt64(),
                Name = adGroup.TryGetProperty("name", out var name) ? name.GetString()! : string.Empty,
                Status = adGroup.TryGetProperty("status", out var status) ? status.GetString()! : string.Empty
            };
        }
        
        // As with campaigns, no match gives InvalidOperationException rather than null.
        throw new InvalidOperationException($"Ad group {adGroupId} not found");
    }

    /// <summary>
    /// Ads are created as ad group ads: each payload carries the parent ad group resource name next
    /// to the ad body.
    /// </summary>
    public async Task<string> CreateAdAsync(Guid connectionId, GoogleAdRequest request, CancellationToken ct = default)
    {
        var client = await CreateGoogleAdsClientAsync(connectionId, ct);
        var customerId = await GetCustomerIdAsync(connectionId, ct);
        
        object adData;
        // Ad kinds are checked in the order search, display, video. If several are set, only the
        // first is sent.
        if (request.ResponsiveSearchAd != null)
        {
            // Each headline and description string is wrapped as an object with a text property,
            // so ["A","B"] becomes [{"text":"A"},{"text":"B"}].
            adData = new
            {
                adGroup = request.AdGroupResourceName,
                ad = new
                {
                    responsiveSearchAd = new
                    {
                        headlines = request.ResponsiveSearchAd.Headlines.Select(h => new { text = h }).ToList(),
                        descriptions = request.ResponsiveSearchAd.Descriptions.Select(d => new { text = d }).ToList(),
                        path1 = request.ResponsiveSearchAd.Path1,
                        path2 = request.ResponsiveSearchAd.Path2
                    },
                    finalUrls = request.ResponsiveSearchAd.FinalUrls
                }
            };
        }
        else if (request.ResponsiveDisplayAd != null)
        {
            // The long headline is a single text object while headlines and descriptions are
            // lists; image resource names are wrapped as objects with an asset property.
            adData = new
            {
                adGroup = request.AdGroupResourceName,
                ad = new
                {
                    responsiveDisplayAd = new
                    {
                        headlines = request.ResponsiveDisplayAd.Headlines.Select(h => new { text = h }).ToList(),
                        longHeadline = new { text = request.ResponsiveDisplayAd.LongHeadline },
                        descriptions = request.ResponsiveDisplayAd.Descriptions.Select(d => new { text = d }).ToList(),
                        businessName = request.ResponsiveDisplayAd.BusinessName,
                        marketingImages = request.ResponsiveDisplayAd.MarketingImages.Select(i => new { asset = i }).ToList(),
                        squareMarketingImages = request.ResponsiveDisplayAd.SquareMarketingImages.Select(i => new { asset = i }).ToList()
                    },
                    finalUrls = request.ResponsiveDisplayAd.FinalUrls
                }
            };
        }
        else if (request.VideoAd != null)
        {
            // The call-to-action text is fixed to "Learn More" and its URL is the first of
            // FinalUrls; a null or empty FinalUrls sends null for that URL.
            adData = new
            {
                adGroup = request.AdGroupResourceName,
                ad = new
                {
                    videoAd = new
                    {
                        inStream = new
                        {
                            video = new { asset = request.VideoAd.VideoId },
                            action = new { text = "Learn More", url = request.VideoAd.FinalUrls?.FirstOrDefault() }
                        }
                    },
                    finalUrls = request.VideoAd.FinalUrls,
                    displayUrl = request.VideoAd.DisplayUrl
                }
            };
        }
        else
        {
            // This check runs after the token and customer id have been fetched but before any Ads
            // request is sent.
            throw new ArgumentException("Must provide ResponsiveSearchAd, ResponsiveDisplayAd, or VideoAd");
        }

        // The chosen ad body is wrapped as a single create operation, which is why only results[0]
        // is read afterwards.
        var payload = new { operations = new[] { new { create = adData } } };
        var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        var response = await client.PostAsync($"{GoogleAdsBaseUrl}/customers/{customerId}/adGroupAds:mutate", content, ct);
        await EnsureSuccessAsync(response, ct);
        
        var result = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var resourceName = result.GetProperty("results")[0].GetProperty("resourceName").GetString()!;
        
        _logger.LogInformation("Created Google Ads ad {ResourceName}", resourceName);
        return resourceName;
    }

    /// <summary>
    /// adId must be the ad group ad resource name, since the filter matches
    /// ad_group_ad.resource_name exactly.
    /// </summary>
    public async Task<GoogleAdResponse> GetAdAsync(Guid connectionId, string adId, CancellationToken ct = default)
    {
        var client = await CreateGoogleAdsClientAsync(connectionId, ct);
        var customerId = await GetCustomerIdAsync(connectionId, ct);
        
        var query = $"SELECT ad_group_ad.ad.id, ad_group_ad.status, ad_group_ad.ad.type, ad_group_ad.resource_name FROM ad_group_ad WHERE ad_group_ad.resource_name = '{EscapeGaql(adId)}'";
        
        var content = new StringContent(JsonSerializer.Serialize(new { query }), Encoding.UTF8, "application/json");
        var response = await client.PostAsync($"{GoogleAdsBaseUrl}/customers/{customerId}/googleAds:search", content, ct);
        await EnsureSuccessAsync(response, ct);
        
        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        if (json.TryGetProperty("results", out var results) && results.GetArrayLength() > 0)
        {
            var adGroupAd = results[0].GetProperty("adGroupAd");
            // The numeric Id comes from the nested ad object while status sits on the ad group ad
            // itself; type is read from the nested ad and defaults to an empty string.
            return new GoogleAdResponse
            {
                ResourceName = adGroupAd.GetProperty("resourceName").GetString()!,
                Id = adGroupAd.GetProperty("ad").GetProperty("id").GetInt64(),
                Status = adGroupAd.TryGetProperty("status", out var status) ? status.GetString()! : string.Empty,
                Type = adGroupAd.GetProperty("ad").TryGetProperty("type", out var type) ? type.GetString()! : string.Empty
            };
        }
        
        throw new InvalidOperationException($"Ad {adId} not found");
    }

    /// <summary>
    /// The stream is read from its current position to the end; the caller keeps ownership of it
    /// and it is not disposed here.
    /// </summary>
    public async Task<string> UploadAssetAsync(Guid connectionId, Stream content, string fileName, string assetType, CancellationToken ct = default)
    {
        var client = await CreateGoogleAdsClientAsync(connectionId, ct);
        var customerId = await GetCustomerIdAsync(connectionId, ct);
        
        // The whole file is buffered, then base64-encoded, which grows it by a third: a 3 MB image
        // becomes a 4 MB string inside the JSON body.
        using var memoryStream = new MemoryStream();
        await content.CopyToAsync(memoryStream, ct);
        var base64Content = Convert.ToBase64String(memoryStream.ToArray());
        
        var payload = new
        {
            operations = new[]
            {
                new
                {
                    // Only one of imageAsset and mediaBundleAsset carries data, chosen by an
                    // exact, case-sensitive match on assetType. Any other value, including "image"
                    // in lower case, sends both as null.
                    create = new
                    {
                        name = fileName,
                        type = assetType,
                        imageAsset = assetType == "IMAGE" ? new { data = base64Content } : null,
                        mediaBundleAsset = assetType == "MEDIA_BUNDLE" ? new { data = base64Content } : null
                    }
                }
            }
        };

        var jsonContent = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        var response = await client.PostAsync($"{GoogleAdsBaseUrl}/customers/{customerId}/assets:mutate", jsonContent, ct);
        await EnsureSuccessAsync(response, ct);
        
        var result = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var resourceName = result.GetProperty("results")[0].GetProperty("resourceName").GetString()!;
        
        _logger.LogInformation("Uploaded Google Ads asset {ResourceName}", resourceName);
        return resourceName;
    }

    /// <summary>
    /// resourceName must be a campaign resource name, because the query reads FROM campaign.
    /// </summary>
    public async Task<GoogleMetricsResponse> GetMetricsAsync(Guid connectionId, string resourceName, GoogleMetricsRequest request, CancellationToken ct = default)
    {
        var client = await CreateGoogleAdsClientAsync(connectionId, ct);
        var customerId = await GetCustomerIdAsync(connectionId, ct);
        
        // Each requested metric is prefixed with "metrics.", so ["clicks","impressions"] becomes
        // "metrics.clicks, metrics.impressions".
        var metricsFields = string.Join(", ", request.Metrics.Select(m => $"metrics.{m}"));
        // A null Segments list makes Count null, and null > 0 is false, so null and empty both add
        // no segment fields. With ["date"] the text appended is ", segments.date".
        var segments = request.Segments?.Count > 0 
            ? ", " + string.Join(", ", request.Segments.Select(s => $"segments.{s}"))
            : "";
        
        // The date range is inclusive at both ends and is formatted as yyyy-MM-dd inside the
        // BETWEEN clause; metric and segment names are inserted as given.
        var query = $@"
            SELECT {metricsFields}{segments}
            FROM campaign
            WHERE campaign.resource_name = '{EscapeGaql(resourceName)}'
            AND segments.date BETWEEN '{request.StartDate:yyyy-MM-dd}' AND '{request.EndDate:yyyy-MM-dd}'
        ";
        
        var content = new StringContent(JsonSerializer.Serialize(new { query }), Encoding.UTF8, "application/json");
        var response = await client.PostAsync($"{GoogleAdsBaseUrl}/customers/{customerId}/googleAds:search", content, ct);
        await EnsureSuccessAsync(response, ct);
        
        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        // All returned rows are folded into one response object by ParseMetricsResponse.
        return ParseMetricsResponse(json);
    }

    // ==================== YOUTUBE ====================

    public async Task<string> UploadVideoAsync(Guid connectionId, Stream video, YouTubeVideoRequest request, CancellationToken ct = default)
    {
        // YouTube calls use only the bearer token: no developer token is added and no customer id
        // is looked up.
        var client = await CreateYouTubeClientAsync(connectionId, ct);
        
        // publishAt is formatted from the request's PublishAt and is null when none is set; the
        // other fields are copied straight from the request.
        var metadata = new
        {
            snippet = new
            {
                title = request.Title,
                description = request.Description,
                tags = request.Tags,
                categoryId = request.CategoryId
            },
            status = new
            {
                privacyStatus = request.PrivacyStatus,
                madeForKids = request.MadeForKids,
                publishAt = request.PublishAt?.ToString("yyyy-MM-ddTHH:mm:ssZ")
            }
        };

        using var memoryStream = new MemoryStream();
        // The whole video is buffered in memory before upload. Memory use grows with the file
        // size.
        await video.CopyToAsync(memoryStream, ct);
        
        using var formContent = new MultipartFormDataContent();
        // The metadata travels as a JSON part and the video bytes as a second part of one
        // multipart body.
        formContent.Add(new StringContent(JsonSerializer.Serialize(metadata), Encoding.UTF8, "application/json"), "snippet");
        // The file name sent for the media part is fixed, whatever the file name of the source
        // stream.
        formContent.Add(new ByteArrayContent(memoryStream.ToArray()), "media", "video.mp4");
        
        // part=snippet,status tells the API which parts of the metadata to store, and these match
        // the two objects built above.
        var response = await client.PostAsync($"{YouTubeUploadUrl}?uploadType=multipart&part=snippet,status", formContent, ct);
        await EnsureSuccessAsync(response, ct);
        
        var result = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        // The new video id is taken from the top-level id of the response and is what
        // GetVideoAsync, UpdateVideoAsync and DeleteVideoAsync expect.
        var videoId = result.GetProperty("id").GetString()!;
        
        _logger.LogInformation("Uploaded YouTube video {VideoId}", videoId);
        return videoId;
    }

    public async Task<YouTubeVideoResponse> GetVideoAsync(Guid connectionId, string videoId, CancellationToken ct = default)
    {
        var client = await CreateYouTubeClientAsync(connectionId, ct);
        // snippet, status and statistics are all requested because each is read below; GetProperty
        // throws if any of the three is missing from the item.
        var response = await client.GetAsync($"{YouTubeBaseUrl}/videos?id={videoId}&part=snippet,status,statistics", ct);
        await EnsureSuccessAsync(response, ct);
        
        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        if (json.TryGetProperty("items", out var items) && items.GetArrayLength() > 0)
        {
            var item = items[0];
            var snippet = item.GetProperty("snippet");
            var status = item.GetProperty("status");
            var statistics = item.GetProperty("statistics");
            
            // Counts are read as JSON strings and parsed with long.Parse; a missing count becomes
            // 0. The thumbnail is the one under "default" and is null when absent.
            return new YouTubeVideoResponse
            {
                Id = item.GetProperty("id").GetString()!,
                Title = snippet.GetProperty("title").GetString()!,
                Description = snippet.TryGetProperty("description", out var desc) ? desc.GetString()! : string.Empty,
                PrivacyStatus = status.GetProperty("privacyStatus").GetString()!,
                PublishedAt = snippet.TryGetProperty("publishedAt", out var pubAt) ? DateTime.Parse(pubAt.GetString()!) : null,
                ThumbnailUrl = snippet.TryGetProperty("thumbnails", out var thumbs) && thumbs.TryGetProperty("default", out var def) 
                    ? def.GetProperty("url").GetString() : null,
                ViewCount = statistics.TryGetProperty("viewCount", out var views) ? long.Parse(views.GetString()!) : 0,
                LikeCount = statistics.TryGetProperty("likeCount", out var likes) ? long.Parse(likes.GetString()!) : 0,
                CommentCount = statistics.TryGetProperty("commentCount", out var comments) ? long.Parse(comments.GetString()!) : 0
            };
        }
        
        throw new InvalidOperationException($"Video {videoId} not found");
    }

    /// <summary>
    /// The video to change is named by the id in the body, since the URL carries only the part
    /// list.
    /// </summary>
    public async Task UpdateVideoAsync(Guid connectionId, string videoId, YouTubeVideoRequest request, CancellationToken ct = default)
    {
        var client = await CreateYouTubeClientAsync(connectionId, ct);
        
        // Unlike the upload, this payload has no publishAt, and part=snippet,status covers exactly
        // the two objects sent.
        var payload = new
        {
            id = videoId,
            snippet = new
            {
                title = request.Title,
                description = request.Description,
                tags = request.Tags,
                categoryId = request.CategoryId
            },
            status = new
            {
                privacyStatus = request.PrivacyStatus,
                madeForKids = request.MadeForKids
            }
        };

        var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        var response = await client.PutAsync($"{YouTubeBaseUrl}/videos?part=snippet,status", content, ct);
        await EnsureSuccessAsync(response, ct);
        
        _logger.LogInformation("Updated YouTube video {VideoId}", videoId);
    }

    public async Task DeleteVideoAsync(Guid connectionId, string videoId, CancellationToken ct = default)
    {
        var client = await CreateYouTubeClientAsync(connectionId, ct);
        // The id goes into the query string; on success the API returns no body and none is read.
        var response = await client.DeleteAsync($"{YouTubeBaseUrl}/videos?id={videoId}", ct);
        await EnsureSuccessAsync(response, ct);
        
        _logger.LogInformation("Deleted YouTube video {VideoId}", videoId);
    }

    public async Task<YouTubeChannelResponse> GetChannelAsync(Guid connectionId, CancellationToken ct = default)
    {
        var client = await CreateYouTubeClientAsync(connectionId, ct);
        // mine=true selects the channel of the token's owner, so the result depends on the
        // connection rather than on any id argument.
        var response = await client.GetAsync($"{YouTubeBaseUrl}/channels?part=snippet,statistics,brandingSettings&mine=true", ct);
        await EnsureSuccessAsync(response, ct);
        
        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        // Only the first channel item is used when the account returns several.
        if (json.TryGetProperty("items", out var items) && items.GetArrayLength() > 0)
        {
            var item = items[0];
            var snippet = item.GetProperty("snippet");
            var statistics = item.GetProperty("statistics");
            
            // Counts are parsed from strings the same way as video statistics; description, custom
            // URL and country default to empty strings.
            var channel = new YouTubeChannelResponse
            {
                Id = item.GetProperty("id").GetString()!,
                Title = snippet.GetProperty("title").GetString()!,
                Description = snippet.TryGetProperty("description", out var desc) ? desc.GetString()! : string.Empty,
                CustomUrl = snippet.TryGetProperty("customUrl", out var customUrlElement) ? customUrlElement.GetString()! : string.Empty,
                PublishedAt = snippet.TryGetProperty("publishedAt", out var pubAt) ? DateTime.Parse(pubAt.GetString()!) : null,
                Country = snippet.TryGetProperty("country", out var country) ? country.GetString()! : string.Empty,
                SubscriberCount = statistics.TryGetProperty("subscriberCount", out var subs) ? long.Parse(subs.GetString()!) : 0,
                VideoCount = statistics.TryGetProperty("videoCount", out var videos) ? long.Parse(videos.GetString()!) : 0,
                ViewCount = statistics.TryGetProperty("viewCount", out var views) ? long.Parse(views.GetString()!) : 0
            };
            
            // Get thumbnail URL
            if (snippet.TryGetProperty("thumbnails", out var thumbnails) && thumbnails.TryGetProperty("default", out var defaultThumb))
            {
                // The thumbnail URL stays unset when the snippet has no default thumbnail.
                channel.ThumbnailUrl = defaultThumb.GetProperty("url").GetString();
            }
            
            // Get banner URL if available
            if (item.TryGetProperty("brandingSettings", out var branding) && 
                branding.TryGetProperty("image", out var image) && 
                image.TryGetProperty("bannerExternalUrl", out var banner))
            {
                // The banner comes from brandingSettings, which is why that part is requested; any
                // missing step in the path leaves BannerUrl unset.
                channel.BannerUrl = banner.GetString();
            }
            
            _logger.LogInformation("Retrieved YouTube channel {ChannelId}: {Title}", channel.Id, channel.Title);
            return channel;
        }
        
        throw new InvalidOperationException("No YouTube channel found for this account");
    }

    /// <summary>
    /// Up to three requests run in order: the channel lookup, one page of the uploads playlist, and
    /// one batch lookup of those videos' details.
    /// </summary>
    public async Task<List<YouTubeVideoResponse>> GetChannelVideosAsync(Guid connectionId, int maxResults = 10, CancellationToken ct = default)
    {
        var client = await CreateYouTubeClientAsync(connectionId, ct);
        
        // First, get the channel to find the uploads playlist
        var channelResponse = await client.GetAsync($"{YouTubeBaseUrl}/channels?part=contentDetails&mine=true", ct);
        await EnsureSuccessAsync(channelResponse, ct);
        
        var channelJson = await channelResponse.Content.ReadFromJsonAsync<JsonElement>(ct);
        string? uploadsPlaylistId = null;
        
        if (channelJson.TryGetProperty("items", out var items) && items.GetArrayLength() > 0)
        {
            // contentDetails is read with GetProperty, so an item without it throws instead of
            // reaching the empty-list return.
            var contentDetails = items[0].GetProperty("contentDetails");
            if (contentDetails.TryGetProperty("relatedPlaylists", out var relatedPlaylists) &&
                relatedPlaylists.TryGetProperty("uploads", out var uploads))
            {
                uploadsPlaylistId = uploads.GetString();
            }
        }
        
        // A missing channel or uploads playlist gives an empty list rather than an exception.
        if (string.IsNullOrEmpty(uploadsPlaylistId))
        {
            return new List<YouTubeVideoResponse>();
        }
        
        // Get videos from the uploads playlist
        var response = await client.GetAsync($"{YouTubeBaseUrl}/playlistItems?part=snippet,contentDetails&playlistId={uploadsPlaylistId}&maxResults={maxResults}", ct);
        await EnsureSuccessAsync(response, ct);
        
        // Only one page of up to maxResults playlist items is read. No page token is followed.
        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var videos = new List<YouTubeVideoResponse>();
        var videoIds = new List<string>();
        
        if (json.TryGetProperty("items", out var playlistItems))
        {
            foreach (var item in playlistItems.EnumerateArray())
            {
                // Only the video id is taken from each playlist item; titles and statistics come
                // from the second call instead.
                var contentDetails = item.GetProperty("contentDetails");
                var videoId = contentDetails.GetProperty("videoId").GetString()!;
                videoIds.Add(videoId);
            }
        }
        
        // Fetch detailed video info including statistics
        if (videoIds.Count > 0)
        {
            // For example ids a, b and c become the single parameter value "a,b,c".
            var idParam = string.Join(",", videoIds);
            // Ids are joined comma-separated into one request. The order of the returned items is
            // taken as given and not re-sorted to match the playlist order.
            var videosResponse = await client.GetAsync($"{YouTubeBaseUrl}/videos?part=snippet,statistics,status&id={idParam}", ct);
            await EnsureSuccessAsync(videosResponse, ct);
            
            var videosJson = await videosResponse.Content.ReadFromJsonAsync<JsonElement>(ct);
            if (videosJson.TryGetProperty("items", out var videoItems))
            {
                foreach (var item in videoItems.EnumerateArray())
                {
                    var snippet = item.GetProperty("snippet");
                    var statistics = item.GetProperty("statistics");
                    var status = item.GetProperty("status");
                    
                    videos.Add(new YouTubeVideoResponse
                    {
                        Id = item.GetProperty("id").GetString()!,
                        Title = snippet.GetProperty("title").GetString()!,
                        Description = snippet.TryGetProperty("description", out var desc) ? desc.GetString()! : string.Empty,
                        PrivacyStatus = status.GetProperty("privacyStatus").GetString()!,
                        PublishedAt = snippet.TryGetProperty("publishedAt", out var pubAt) ? DateTime.Parse(pubAt.GetString()!) : null,
                        ThumbnailUrl = snippet.TryGetProperty("thumbnails", out var thumbs) && thumbs.TryGetProperty("medium", out var med) 
                            ? med.GetProperty("url").GetString() : null,
                        ViewCount = statistics.TryGetProperty("viewCount", out var views) ? long.Parse(views.GetString()!) : 0,
                        LikeCount = statistics.TryGetProperty("likeCount", out var likes) ? long.Parse(likes.GetString()!) : 0,
                        CommentCount = statistics.TryGetProperty("commentCount", out var comments) ? long.Parse(comments.GetString()!) : 0
                    });
                }
            }
        }
        
        // The count logged is the number of videos returned by the details call, which can be
        // fewer than the playlist ids if some are not returned.
        _logger.LogInformation("Retrieved {Count} videos from YouTube channel", videos.Count);
        return videos;
    }

    public async Task<YouTubeAnalyticsResponse> GetChannelAnalyticsAsync(Guid connectionId, DateTime startDate, DateTime endDate, CancellationToken ct = default)
    {
        var client = await CreateYouTubeClientAsync(connectionId, ct);
        
        // First get the channel ID to use for analytics
        var channelResponse = await client.GetAsync($"{YouTubeBaseUrl}/channels?part=id&mine=true", ct);
        await EnsureSuccessAsync(channelResponse, ct);
        
        var channelJson = await channelResponse.Content.ReadFromJsonAsync<JsonElement>(ct);
        string? channelId = null;
        
        if (channelJson.TryGetProperty("items", out var items) && items.GetArrayLength() > 0)
        {
            channelId = items[0].GetProperty("id").GetString();
        }
        
        if (string.IsNullOrEmpty(channelId))
        {
            // Unlike GetChannelVideosAsync, a missing channel here throws instead of returning an
            // empty result.
            throw new InvalidOperationException("No YouTube channel found");
        }
        
        // Use YouTube Analytics API
        var analyticsUrl = $"https://youtubeanalytics.googleapis.com/v2/reports?ids=channel=={channelId}&startDate={startDate:yyyy-MM-dd}&endDate={endDate:yyyy-MM-dd}&metrics=views,estimatedMinutesWatched,averageViewDuration,subscribersGained,subscribersLost,likes,dislikes,comments,shares&dimensions=day";
        
        // EnsureSuccessAsync is not called for this request; the status is checked by hand below.
        var response = await client.GetAsync(analyticsUrl, ct);
        
        var analyticsResponse = new YouTubeAnalyticsResponse();
        
        // Unlike the other calls, a failure here does not throw. The method logs a warning and
        // returns an empty response with all totals at zero, so callers cannot tell "no data"
        // apart from "analytics unavailable".
        if (response.IsSuccessStatusCode)
        {
            var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
            
            if (json.TryGetProperty("rows", out var rows))
            {
                foreach (var row in rows.EnumerateArray())
                {
                    var values = row.EnumerateArray().ToList();
                    // Rows with fewer than ten columns are skipped silently. The ten columns are
                    // the day dimension followed by the nine requested metrics, in the same order
                    // as the metrics list in the URL. If a metric is added to or reordered in that
                    // list, the indexes below have to change with it.
                    if (values.Count >= 10)
                    {
                        // The day column is parsed with DateTime.Parse, and each metric is read as
                        // a JSON number; views, minutes and counts as longs, the average duration
                        // as a double.
                        var date = DateTime.Parse(values[0].GetString()!);
                        var views = values[1].GetInt64();
                        var estimatedMinutes = values[2].GetInt64();
                        var avgViewDuration = values[3].GetDouble();
                        var subsGained = values[4].GetInt64();
                        var subsLost = values[5].GetInt64();
                        var likes = values[6].GetInt64();
                        var dislikes = values[7].GetInt64();
                        var comments = values[8].GetInt64();
                        var shares = values[9].GetInt64();
                        
                        // Totals are summed across all days. averageViewDuration is left out of
                        // the totals because an average cannot be added up.
                        analyticsResponse.Views += views;
                        analyticsResponse.EstimatedMinutesWatched += estimatedMinutes;
                        analyticsResponse.SubscribersGained += subsGained;
                        analyticsResponse.SubscribersLost += subsLost;
                        analyticsResponse.Likes += likes;
                        analyticsResponse.Dislikes += dislikes;
                        analyticsResponse.Comments += comments;
                        analyticsResponse.Shares += shares;
                        
                        // Each daily entry keeps only the date, views, minutes watched and
                        // subscribers gained; the other per-day figures appear only in the totals.
                        analyticsResponse.DailyMetrics.Add(new YouTubeDailyMetric
                        {
                            Date = date,
                            Views = views,
                            EstimatedMinutesWatched = estimatedMinutes,
                            SubscribersGained = subsGained
                        });
                    }
                }
                
                // With no usable rows the average stays at its default and the mean below is not
                // taken, which also avoids Average throwing on an empty sequence.
                if (analyticsResponse.DailyMetrics.Count > 0)
                {
                    // Each day's average is rebuilt as minutes watched divided by views, then
                    // times 60 to turn it into seconds. For example, 50 minutes over 100 views
                    // gives 30 seconds. The per-row averageViewDuration value read above is not
                    // used. Days with zero views count as 0 in the mean, so they pull the average
                    // down.
                    analyticsResponse.AverageViewDuration = analyticsResponse.DailyMetrics
                        .Average(m => m.Views > 0 ? (double)m.EstimatedMinutesWatched / m.Views * 60 : 0);
                }
            }
            
            // The views logged are the summed total across all returned days.
            _logger.LogInformation("Retrieved YouTube analytics for channel {ChannelId}: {Views} views", 
                channelId, analyticsResponse.Views);
        }
        else
        {
            // The body of a failed analytics response is not read or included in the warning; only
            // the status code is logged.
            _logger.LogWarning("YouTube Analytics API returned {StatusCode} - analytics may not be available", response.StatusCode);
        }
        
        return analyticsResponse;
    }

    // ==================== PERFORMANCE MAX CAMPAIGNS ====================

    public async Task<string> CreateAssetGroupAsync(Guid connectionId, GoogleAssetGroupRequest request, CancellationToken ct = default)
    {
        // Asset groups belong to a campaign given by CampaignResourceName in the request.
        var client = await CreateGoogleAdsClientAsync(connectionId, ct);
        var customerId = await GetCustomerIdAsync(connectionId, ct);
        
        var payload = new
        {
            operations = new[]
            {
                new
                {
                    // The single FinalUrl is sent as a one-element array. A null or empty
                    // MobileFinalUrl sends finalMobileUrls as null rather than an array holding an
                    // empty string.
                    create = new
                    {
                        name = request.Name,
                        campaign = request.CampaignResourceName,
                        finalUrls = new[] { request.FinalUrl },
                        finalMobileUrls = string.IsNullOrEmpty(request.MobileFinalUrl) ? null : new[] { request.MobileFinalUrl },
                        path1 = request.DisplayUrlPath1,
                        path2 = request.DisplayUrlPath2,
                        status = request.Status
                    }
                }
            }
        };

        var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        var response = await client.PostAsync($"{GoogleAdsBaseUrl}/customers/{customerId}/assetGroups:mutate", content, ct);
        await EnsureSuccessAsync(response, ct);
        
        var result = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var resourceName = result.GetProperty("results")[0].GetProperty("resourceName").GetString()!;
        
        _logger.LogInformation("Created Google Ads asset group {ResourceName}", resourceName);
        return resourceName;
    }

    /// <summary>
    /// assetGroupId is the full resource name, and only name and status are masked, so URLs and
    /// paths are not changed here.
    /// </summary>
    public async Task UpdateAssetGroupAsync(Guid connectionId, string assetGroupId, GoogleAssetGroupRequest request, CancellationToken ct = default)
    {
        var client = await CreateGoogleAdsClientAsync(connectionId, ct);
        var customerId = await GetCustomerIdAsync(connectionId, ct);
        
        var payload = new
        {
            operations = new[]
            {
                new
                {
                    update = new
                    {
                        resourceName = assetGroupId,
                        name = request.Name,
                        status = request.Status
                    },
                    updateMask = "name,status"
                }
            }
        };

        var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        var response = await client.PostAsync($"{GoogleAdsBaseUrl}/customers/{customerId}/assetGroups:mutate", content, ct);
        await EnsureSuccessAsync(response, ct);
        
        _logger.LogInformation("Updated Google Ads asset group {AssetGroupId}", assetGroupId);
    }

    public async Task<GoogleAssetGroupResponse> GetAssetGroupAsync(Guid connectionId, string assetGroupId, CancellationToken ct = default)
    {
        var client = await CreateGoogleAdsClientAsync(connectionId, ct);
        var customerId = await GetCustomerIdAsync(connectionId, ct);
        
        // Metrics are selected in the same query, so the returned group also carries its
        // impressions, clicks, conversions and cost.
        var query = $@"
            SELECT
                asset_group.id, asset_group.name, asset_group.status, asset_group.resource_name,
                asset_group.final_urls, asset_group.path1, asset_group.path2,
                metrics.impressions, metrics.clicks, metrics.conversions, metrics.cost_micros
            FROM asset_group
            WHERE asset_group.resource_name = '{EscapeGaql(assetGroupId)}'";
        
        var content = new StringContent(JsonSerializer.Serialize(new { query }), Encoding.UTF8, "application/json");
        var response = await client.PostAsync($"{GoogleAdsBaseUrl}/customers/{customerId}/googleAds:search", content, ct);
        await EnsureSuccessAsync(response, ct);
        
        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        if (json.TryGetProperty("results", out var results) && results.GetArrayLength() > 0)
        {
            // The whole result row is passed on, not just the assetGroup object, because the
            // metrics sit beside it in the row.
            return ParseAssetGroupResponse(results[0]);
        }
        
        throw new InvalidOperationException($"Asset group {assetGroupId} not found");
    }

    /// <summary>
    /// campaignId is matched against asset_group.campaign, which holds a campaign resource name, so
    /// a bare numeric id finds nothing.
    /// </summary>
    public async Task<List<GoogleAssetGroupResponse>> GetAssetGroupsAsync(Guid connectionId, string campaignId, CancellationToken ct = default)
    {
        var client = await CreateGoogleAdsClientAsync(connectionId, ct);
        var customerId = await GetCustomerIdAsync(connectionId, ct);
        
        var query = $@"
            SELECT
                asset_group.id, asset_group.name, asset_group.status, asset_group.resource_name,
                asset_group.final_urls, asset_group.path1, asset_group.path2,
                metrics.impressions, metrics.clicks, metrics.conversions, metrics.cost_micros
            FROM asset_group
            WHERE asset_group.campaign = '{EscapeGaql(campaignId)}'
            ORDER BY asset_group.id";
        
        var content = new StringContent(JsonSerializer.Serialize(new { query }), Encoding.UTF8, "application/json");
        var response = await client.PostAsync($"{GoogleAdsBaseUrl}/customers/{customerId}/googleAds:search", content, ct);
        await EnsureSuccessAsync(response, ct);
        
        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var assetGroups = new List<GoogleAssetGroupResponse>();
        
        // An empty or missing results array gives an empty list; rows come back ordered by asset
        // group id.
        if (json.TryGetProperty("results", out var results))
        {
            foreach (var result in results.EnumerateArray())
            {
                assetGroups.Add(ParseAssetGroupResponse(result));
            }
        }
        
        return assetGroups;
    }

    public async Task<string> AddAssetToGroupAsync(Guid connectionId, string assetGroupId, GoogleAssetGroupAssetRequest request, CancellationToken ct = default)
    {
        var client = await CreateGoogleAdsClientAsync(connectionId, ct);
        var customerId = await GetCustomerIdAsync(connectionId, ct);
        
        object operation;
        // A non-empty TextContent takes precedence over AssetResourceName: a new text asset is
        // created and linked instead. If the link call below fails, that text asset remains.
        if (!string.IsNullOrEmpty(request.TextContent))
        {
            // Create a text asset first
            var assetPayload = new
            {
                operations = new[]
                {
                    new
                    {
                        // The text asset is created on its own through assets:mutate, and its
                        // returned resource name is what the link below points to.
                        create = new { textAsset = new { text = request.TextContent } }
                    }
                }
            };
            
            var assetContent = new StringContent(JsonSerializer.Serialize(assetPayload), Encoding.UTF8, "application/json");
            var textResponse = await client.PostAsync($"{GoogleAdsBaseUrl}/customers/{customerId}/assets:mutate", assetContent, ct);
            await EnsureSuccessAsync(textResponse, ct);
            
            var assetJson = await textResponse.Content.ReadFromJsonAsync<JsonElement>(ct);
            var assetResourceName = assetJson.GetProperty("results")[0].GetProperty("resourceName").GetString()!;
            
            // FieldType wins when it is set; otherwise AssetType is used as the field type.
            operation = new { create = new { assetGroup = assetGroupId, asset = assetResourceName, fieldType = request.FieldType ?? request.AssetType } };
        }
        else
        {
            // When TextContent is null or empty the given AssetResourceName is linked as is, and a
            // null one is sent as null.
            operation = new { create = new { assetGroup = assetGroupId, asset = request.AssetResourceName, fieldType = request.FieldType ?? request.AssetType } };
        }

        var payload = new { operations = new[] { operation } };
        var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        // The link is created in assetGroupAssets:mutate, and its resource name, not the asset's,
        // is returned; that link name is what RemoveAssetFromGroupAsync expects.
        var response = await client.PostAsync($"{GoogleAdsBaseUrl}/customers/{customerId}/assetGroupAssets:mutate", content, ct);
        await EnsureSuccessAsync(response, ct);
        
        var result = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var resourceName = result.GetProperty("results")[0].GetProperty("resourceName").GetString()!;
        
        _logger.LogInformation("Added asset to asset group {AssetGroupId}: {ResourceName}", assetGroupId, resourceName);
        return resourceName;
    }

    public async Task RemoveAssetFromGroupAsync(Guid connectionId, string assetGroupAssetResourceName, CancellationToken ct = default)
    {
        var client = await CreateGoogleAdsClientAsync(connectionId, ct);
        var customerId = await GetCustomerIdAsync(connectionId, ct);
        
        // A remove operation carries just the resource name string, not an object, so the link is
        // deleted and the asset itself remains.
        var payload = new
        {
            operations = new[]
            {
                new { remove = assetGroupAssetResourceName }
            }
        };

        var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        var response = await client.PostAsync($"{GoogleAdsBaseUrl}/customers/{customerId}/assetGroupAssets:mutate", content, ct);
        await EnsureSuccessAsync(response, ct);
        
        _logger.LogInformation("Removed asset from asset group: {ResourceName}", assetGroupAssetResourceName);
    }

    public async Task<string> CreatePerformanceMaxCampaignAsync(Guid connectionId, GooglePerformanceMaxRequest request, CancellationToken ct = default)
    {
        var client = await CreateGoogleAdsClientAsync(connectionId, ct);
        var customerId = await GetCustomerIdAsync(connectionId, ct);
        
        // First create a campaign budget
        var budgetPayload = new
        {
            operations = new[]
            {
                new
                {
                    // DailyBudget is not optional here, so a budget is always created first; for
                    // example 40 becomes 40,000,000 micros.
                    create = new
                    {
                        amountMicros = (long)(request.DailyBudget * 1000000),
                        deliveryMethod = "STANDARD"
                    }
                }
            }
        };
        
        // The budget must be created first because the campaign create below references it by its
        // returned resource name.
        var budgetContent = new StringContent(JsonSerializer.Serialize(budgetPayload), Encoding.UTF8, "application/json");
        var budgetResponse = await client.PostAsync($"{GoogleAdsBaseUrl}/customers/{customerId}/campaignBudgets:mutate", budgetContent, ct);
        await EnsureSuccessAsync(budgetResponse, ct);
        
        var budgetResult = await budgetResponse.Content.ReadFromJsonAsync<JsonElement>(ct);
        var budgetResourceName = budgetResult.GetProperty("results")[0].GetProperty("resourceName").GetString()!;
        
        // Create Performance Max campaign
        var campaignPayload = new
        {
            operations = new[]
            {
                new
                {
                    // The channel type is fixed to PERFORMANCE_MAX regardless of the request, and
                    // FinalUrlExpansionOptOut is sent as urlExpansionOptOut.
                    create = new
                    {
                        name = request.Name,
                        advertisingChannelType = "PERFORMANCE_MAX",
                        status = request.Status,
                        campaignBudget = budgetResourceName,
                        startDate = request.StartDate?.ToString("yyyy-MM-dd"),
                        endDate = request.EndDate?.ToString("yyyy-MM-dd"),
                        urlExpansionOptOut = request.FinalUrlExpansionOptOut
                    }
                }
            }
        };
        
        var campaignContent = new StringContent(JsonSerializer.Serialize(campaignPayload), Encoding.UTF8, "application/json");
        var campaignResponse = await client.PostAsync($"{GoogleAdsBaseUrl}/customers/{customerId}/campaigns:mutate", campaignContent, ct);
        await EnsureSuccessAsync(campaignResponse, ct);
        
        var campaignResult = await campaignResponse.Content.ReadFromJsonAsync<JsonElement>(ct);
        var campaignResourceName = campaignResult.GetProperty("results")[0].GetProperty("resourceName").GetString()!;
        
        // Budget and campaign are created in separate requests, so a failure at this point leaves
        // an orphaned budget. If the later asset group call throws, the campaign already exists.
        _logger.LogInformation("Created Performance Max campaign {ResourceName}", campaignResourceName);
        
        // Create initial asset group if provided
        if (request.InitialAssetGroup != null)
        {
            // This changes the caller's request object in place, setting its campaign to the new
            // one.
            request.InitialAssetGroup.CampaignResourceName = campaignResourceName;
            // CreateAssetGroupAsync fetches the token and customer id again, so this step makes
            // its own OAuth service calls. The asset group's resource name is not returned to the
            // caller.
            await CreateAssetGroupAsync(connectionId, request.InitialAssetGroup, ct);
        }
        
        return campaignResourceName;
    }

    public async Task<GoogleKeywordPlanResponse> GenerateKeywordIdeasAsync(Guid connectionId, GoogleKeywordPlanRequest request, CancellationToken ct = default)
    {
        var client = await CreateGoogleAdsClientAsync(connectionId, ct);
        var customerId = await GetCustomerIdAsync(connectionId, ct);
        
        // The customer id is sent both in the URL and in the body.
        var payload = new
        {
            customerId = customerId,
            language = $"languageConstants/{GetLanguageId(request.Language)}",
            geoTargetConstants = request.GeoTargetConstants ?? new List<string> { "geoTargetConstants/2840" }, // US
            keywordSeed = request.SeedKeywords.Count > 0 ? new { keywords = request.SeedKeywords } : null,
            urlSeed = !string.IsNullOrEmpty(request.SeedUrl) ? new { url = request.SeedUrl } : null,
            pageSize = request.MaxResults,
            includeAdultKeywords = request.IncludeAdultKeywords
        };

        var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        // The planner call is a customer-level method, so the path ends in :generateKeywordIdeas
        // instead of a resource collection.
        var response = await client.PostAsync($"{GoogleAdsBaseUrl}/customers/{customerId}:generateKeywordIdeas", content, ct);
        await EnsureSuccessAsync(response, ct);
        
        var result = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var keywordPlanResponse = new GoogleKeywordPlanResponse();
        
        if (result.TryGetProperty("results", out var results))
        {
            foreach (var item in results.EnumerateArray())
            {
                // An idea without text gets an empty keyword rather than being skipped.
                var idea = new GoogleKeywordIdea
                {
                    Keyword = item.TryGetProperty("text", out var text) ? text.GetString()! : string.Empty
                };
                
                if (item.TryGetProperty("keywordIdeaMetrics", out var metrics))
                {
                    // Search volume and competition stay null when absent, which keeps "unknown"
                    // apart from zero.
                    idea.AvgMonthlySearches = metrics.TryGetProperty("avgMonthlySearches", out var searches) 
                        ? searches.GetInt64() : null;
                    idea.Competition = metrics.TryGetProperty("competition", out var comp) 
                        ? comp.GetString() : null;
                    // Bids arrive in micros and are divided as decimal, so 1,230,000 becomes 1.23;
                    // a missing bid stays null.
                    idea.LowTopOfPageBidMicros = metrics.TryGetProperty("lowTopOfPageBidMicros", out var low) 
                        ? low.GetInt64() / 1000000m : null;
                    idea.HighTopOfPageBidMicros = metrics.TryGetProperty("highTopOfPageBidMicros", out var high) 
                        ? high.GetInt64() / 1000000m : null;
                    
                    if (metrics.TryGetProperty("monthlySearchVolumes", out var volumes))
                    {
                        idea.MonthlySearchVolumes = new List<GoogleMonthlySearchVolume>();
                        // Each monthly entry defaults missing year, month or count to 0.
                        foreach (var vol in volumes.EnumerateArray())
                        {
                            idea.MonthlySearchVolumes.Add(new GoogleMonthlySearchVolume
                            {
                                Year = vol.TryGetProperty("year", out var year) ? year.GetInt32() : 0,
                                Month = vol.TryGetProperty("month", out var month) ? month.GetInt32() : 0,
                                MonthlySearches = vol.TryGetProperty("monthlySearches", out var monthlySearches) ? monthlySearches.GetInt64() : 0
                            });
                        }
                    }
                }
                
                keywordPlanResponse.KeywordIdeas.Add(idea);
            }
        }
        
        // Only this one page is fetched; the next page token is handed back so that a caller can
        // ask for more.
        if (result.TryGetProperty("nextPageToken", out var nextToken))
        {
            keywordPlanResponse.NextPageToken = nextToken.GetString();
        }
        
        _logger.LogInformation("Generated {Count} keyword ideas", keywordPlanResponse.KeywordIdeas.Count);
        return keywordPlanResponse;
    }

    public async Task<GoogleKeywordForecastResponse> GetKeywordForecastAsync(Guid connectionId, GoogleKeywordForecastRequest request, CancellationToken ct = default)
    {
        var client = await CreateGoogleAdsClientAsync(connectionId, ct);
        var customerId = await GetCustomerIdAsync(connectionId, ct);
        
        // A null list falls back to the single US geo target. An empty list is kept as it is and
        // sends no geo modifiers at all.
        var geoTargets = request.GeoTargetConstants ?? new List<string> { "geoTargetConstants/2840" }; // US
        
        // Currency is fixed to USD, the channel to GOOGLE_SEARCH, and every keyword is sent with
        // BROAD match inside one ad group.
        var payload = new
        {
            customerId = customerId,
            currencyCode = "USD",
            forecastPeriod = new
            {
                startDate = request.StartDate.ToString("yyyy-MM-dd"),
                endDate = request.EndDate.ToString("yyyy-MM-dd")
            },
            campaignForecastMetrics = new
            {
                advertisingChannelType = "GOOGLE_SEARCH",
                campaignBudget = new { budget = new { amountMicros = (long)(request.DailyBudget * 1000000) } },
                geoModifiers = geoTargets.Select(g => new { geoTargetConstant = g }).ToList(),
                adGroupForecastMetrics = new[]
                {
                    new
                    {
                        keywords = request.Keywords.Select(k => new
                        {
                            text = k,
                            matchType = "BROAD"
                        }).ToList()
                    }
                }
            }
        };

        var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        var response = await client.PostAsync($"{GoogleAdsBaseUrl}/customers/{customerId}:generateKeywordForecastMetrics", content, ct);
        await EnsureSuccessAsync(response, ct);
        
        var result = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        // Forecasts and AggregateForecast start non-null, so a response without
        // campaignForecastMetrics still returns zeros and an empty list.
        var forecastResponse = new GoogleKeywordForecastResponse
        {
            Forecasts = new List<GoogleKeywordForecast>(),
            AggregateForecast = new GoogleAggregateForecast()
        };
        
        if (result.TryGetProperty("campaignForecastMetrics", out var campaignMetrics))
        {
            // Impressions, clicks and conversions come back as doubles and are truncated toward
            // zero. Cost comes in micros and is divided into currency units.
            forecastResponse.AggregateForecast.TotalImpressions = campaignMetrics.TryGetProperty("impressions", out var imps) 
                ? (long)imps.GetDouble() : 0;
            forecastResponse.AggregateForecast.TotalClicks = campaignMetrics.TryGetProperty("clicks", out var clicks) 
                ? (long)clicks.GetDouble() : 0;
            // Cost is read as a JSON integer in micros and divided as decimal; for example
            // 12,500,000 becomes 12.5.
            forecastResponse.AggregateForecast.TotalCost = campaignMetrics.TryGetProperty("costMicros", out var cost) 
                ? cost.GetInt64() / 1000000m : 0;
            forecastResponse.AggregateForecast.TotalConversions = campaignMetrics.TryGetProperty("conversions", out var convs) 
                ? (int)convs.GetDouble() : 0;
            
            if (forecastResponse.AggregateForecast.TotalImpressions > 0)
            {
                // The decimal cast keeps the ratio fractional: 50 clicks over 1,000 impressions
                // gives 0.05 rather than the 0 that long division would give. Both divisions are
                // guarded against a zero denominator.
                forecastResponse.AggregateForecast.AverageCtr = (decimal)forecastResponse.AggregateForecast.TotalClicks / forecastResponse.AggregateForecast.TotalImpressions;
            }
            if (forecastResponse.AggregateForecast.TotalClicks > 0)
            {
                // Average CPC is total cost divided by clicks as decimal, so 12.50 over 50 clicks
                // gives 0.25.
                forecastResponse.AggregateForecast.AverageCpc = forecastResponse.AggregateForecast.TotalCost / forecastResponse.AggregateForecast.TotalClicks;
            }
        }
        
        _logger.LogInformation("Generated keyword forecast with {Impressions} projected impressions", 
            forecastResponse.AggregateForecast?.TotalImpressions ?? 0);
        return forecastResponse;
    }

    private static string GetLanguageId(string languageCode)
    {
        // The comparison is case-insensitive because the code is lowered first. A null code throws
        // here, since ToLower is called on it.
        return languageCode.ToLower() switch
        {
            "en" => "1000",
            "es" => "1003",
            "de" => "1001",
            "fr" => "1002",
            "ja" => "1005",
            "pt" => "1014",
            "it" => "1004",
            "nl" => "1010",
            "ru" => "1031",
            "zh" => "1017",
            _ => "1000" // Default to English
        };
    }

    // ==================== SHOPPING CAMPAIGNS ====================

    public async Task<string> CreateShoppingCampaignAsync(Guid connectionId, GoogleShoppingCampaignRequest request, CancellationToken ct = default)
    {
        // Shopping campaigns follow the same budget-then-campaign order as the other create
        // methods, with no optional asset group step.
        var client = await CreateGoogleAdsClientAsync(connectionId, ct);
        var customerId = await GetCustomerIdAsync(connectionId, ct);
        
        // First create a campaign budget
        var budgetPayload = new
        {
            operations = new[]
            {
                new
                {
                    // DailyBudget is converted to micros by multiplying by 1,000,000 and
                    // truncating, as in the other create methods.
                    create = new
                    {
                        amountMicros = (long)(request.DailyBudget * 1000000),
                        deliveryMethod = "STANDARD"
                    }
                }
            }
        };
        
        var budgetContent = new StringContent(JsonSerializer.Serialize(budgetPayload), Encoding.UTF8, "application/json");
        var budgetResponse = await client.PostAsync($"{GoogleAdsBaseUrl}/customers/{customerId}/campaignBudgets:mutate", budgetContent, ct);
        await EnsureSuccessAsync(budgetResponse, ct);
        
        var budgetResult = await budgetResponse.Content.ReadFromJsonAsync<JsonElement>(ct);
        var budgetResourceName = budgetResult.GetProperty("results")[0].GetProperty("resourceName").GetString()!;
        
        // Create Shopping campaign
        var campaignPayload = new
        {
            operations = new[]
            {
                new
                {
                    // long.Parse on MerchantId runs while this payload is built, after the budget
                    // request has succeeded, so a non-numeric merchant id throws FormatException
                    // with that budget already created.
                    create = new
                    {
                        name = request.Name,
                        advertisingChannelType = "SHOPPING",
                        status = request.Status,
                        campaignBudget = budgetResourceName,
                        startDate = request.StartDate?.ToString("yyyy-MM-dd"),
                        endDate = request.EndDate?.ToString("yyyy-MM-dd"),
                        shoppingSetting = new
                        {
                            merchantId = long.Parse(request.MerchantId),
                            salesCountry = request.SalesCountry,
                            campaignPriority = request.CampaignPriority,
                            enableLocalInventoryAds = request.EnableLocalInventoryAds
                        }
                    }
                }
            }
        };
        
        var campaignContent = new StringContent(JsonSerializer.Serialize(campaignPayload), Encoding.UTF8, "application/json");
        var campaignResponse = await client.PostAsync($"{GoogleAdsBaseUrl}/customers/{customerId}/campaigns:mutate", campaignContent, ct);
        await EnsureSuccessAsync(campaignResponse, ct);
        
        var campaignResult = await campaignResponse.Content.ReadFromJsonAsync<JsonElement>(ct);
        var campaignResourceName = campaignResult.GetProperty("results")[0].GetProperty("resourceName").GetString()!;
        
        _logger.LogInformation("Created Shopping campaign {ResourceName} for merchant {MerchantId}", campaignResourceName, request.MerchantId);
        return campaignResourceName;
    }

    /// <summary>
    /// adGroupId is matched against ad_group_criterion.ad_group, so it must be an ad group resource
    /// name; only listing group criteria are returned, ordered by criterion id.
    /// </summary>
    public async Task<List<GoogleProductGroupResponse>> GetProductGroupsAsync(Guid connectionId, string adGroupId, CancellationToken ct = default)
    {
        var client = await CreateGoogleAdsClientAsync(connectionId, ct);
        var customerId = await GetCustomerIdAsync(connectionId, ct);
        
        // Metrics are selected together with the criteria, so each product group also carries its
        // own performance figures.
        var query = $@"
            SELECT
                ad_group_criterion.criterion_id,
                ad_group_criterion.resource_name,
                ad_group_criterion.listing_group.type,
                ad_group_criterion.listing_group.parent_ad_group_criterion,
                ad_group_criterion.listing_group.case_value.product_brand.value,
                ad_group_criterion.listing_group.case_value.product_category.category_id,
                ad_group_criterion.cpc_bid_micros,
                metrics.impressions, metrics.clicks, metrics.cost_micros, metrics.conversions
            FROM ad_group_criterion
            WHERE ad_group_criterion.ad_group = '{EscapeGaql(adGroupId)}'
            AND ad_group_criterion.type = 'LISTING_GROUP'
            ORDER BY ad_group_criterion.criterion_id";
        
        var content = new StringContent(JsonSerializer.Serialize(new { query }), Encoding.UTF8, "application/json");
        var response = await client.PostAsync($"{GoogleAdsBaseUrl}/customers/{customerId}/googleAds:search", content, ct);
        await EnsureSuccessAsync(response, ct);
        
        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var productGroups = new List<GoogleProductGroupResponse>();
        
        if (json.TryGetProperty("results", out var results))
        {
            foreach (var result in results.EnumerateArray())
            {
                // Each row is mapped by ParseProductGroupResponse, which reads both the criterion
                // and its metrics.
                productGroups.Add(ParseProductGroupResponse(result));
            }
        }
        
        return productGroups;
    }

    public async Task<string> CreateProductGroupAsync(Guid connectionId, GoogleProductGroupRequest request, CancellationToken ct = default)
    {
        var client = await CreateGoogleAdsClientAsync(connectionId, ct);
        var customerId = await GetCustomerIdAsync(connectionId, ct);
        
        object caseValue;
        // The two branches differ only in the listing group type. Parent and case value are taken
        // from the request in the same way for both.
        if (request.IsSubdivision)
        {
            caseValue = new
            {
                type = "SUBDIVISION",
                parentAdGroupCriterion = request.ParentResourceName,
                caseValue = request.Dimension != null ? BuildCaseValue(request.Dimension) : null
            };
        }
        else
        {
            caseValue = new
            {
                type = "UNIT",
                parentAdGroupCriterion = request.ParentResourceName,
                caseValue = request.Dimension != null ? BuildCaseValue(request.Dimension) : null
            };
        }
        
        // The listingGroup field receives the whole object built above, holding type, parent and
        // case value, not just the case value.
        var payload = new
        {
            operations = new[]
            {
                new
                {
                    create = new
                    {
                        adGroup = request.AdGroupResourceName,
                        listingGroup = caseValue,
                        cpcBidMicros = request.CpcBidMicros.HasValue ? (long)(request.CpcBidMicros.Value * 1000000) : (long?)null
                    }
                }
            }
        };

        var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        // Product groups are created as ad group criteria, so the returned resource name
        // identifies a criterion.
        var response = await client.PostAsync($"{GoogleAdsBaseUrl}/customers/{customerId}/adGroupCriteria:mutate", content, ct);
        await EnsureSuccessAsync(response, ct);
        
        var result = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var resourceName = result.GetProperty("results")[0].GetProperty("resourceName").GetString()!;
        
        _logger.LogInformation("Created product group {ResourceName}", resourceName);
        return resourceName;
    }

    private static object BuildCaseValue(GoogleProductDimension dimension)
    {
        // An unrecognised dimension type returns null, which serialises caseValue as null. The
        // null-forgiving operator only silences the compiler; it does not reject the value.
        return dimension.Type.ToUpper() switch
        {
            "BRAND" => new { productBrand = new { value = dimension.Value } },
            "CATEGORY" => new { productCategory = new { categoryId = dimension.Value, level = $"LEVEL{dimension.Level}" } },
            "ITEM_ID" => new { productItemId = new { value = dimension.Value } },
            "PRODUCT_TYPE" => new { productType = new { value = dimension.Value, level = $"LEVEL{dimension.Level}" } },
            "CHANNEL" => new { productChannel = new { channel = dimension.Value } },
            "CONDITION" => new { productCondition = new { condition = dimension.Value } },
            _ => null!
        };
    }

    // ==================== DEMAND GEN CAMPAIGNS ====================

    public async Task<string> CreateDemandGenCampaignAsync(Guid connectionId, GoogleDemandGenCampaignRequest request, CancellationToken ct = default)
    {
        // Demand Gen creation repeats the budget-then-campaign sequence and then builds its own
        // asset group request from the nested input.
        var client = await CreateGoogleAdsClientAsync(connectionId, ct);
        var customerId = await GetCustomerIdAsync(connectionId, ct);
        
        // First create a campaign budget
        var budgetPayload = new
        {
            operations = new[]
            {
                new
                {
                    // The daily budget is scaled to micros here too, so 10 becomes 10,000,000.
                    create = new
                    {
                        amountMicros = (long)(request.DailyBudget * 1000000),
                        deliveryMethod = "STANDARD"
                    }
                }
            }
        };
        
        var budgetContent = new StringContent(JsonSerializer.Serialize(budgetPayload), Encoding.UTF8, "application/json");
        var budgetResponse = await client.PostAsync($"{GoogleAdsBaseUrl}/customers/{customerId}/campaignBudgets:mutate", budgetContent, ct);
        await EnsureSuccessAsync(budgetResponse, ct);
        
        var budgetResult = await budgetResponse.Content.ReadFromJsonAsync<JsonElement>(ct);
        var budgetResourceName = budgetResult.GetProperty("results")[0].GetProperty("resourceName").GetString()!;
        
        // Create Demand Gen campaign
        var campaignPayload = new
        {
            operations = new[]
            {
                new
                {
                    create = new
                    {
                        name = request.Name,
                        advertisingChannelType = "DEMAND_GEN",
                        status = request.Status,
                        campaignBudget = budgetResourceName,
                        startDate = request.StartDate?.ToString("yyyy-MM-dd"),
                        endDate = request.EndDate?.ToString("yyyy-MM-dd")
                    }
                }
            }
        };
        
        var campaignContent = new StringContent(JsonSerializer.Serialize(campaignPayload), Encoding.UTF8, "application/json");
        var campaignResponse = await client.PostAsync($"{GoogleAdsBaseUrl}/customers/{customerId}/campaigns:mutate", campaignContent, ct);
        await EnsureSuccessAsync(campaignResponse, ct);
        
        var campaignResult = await campaignResponse.Content.ReadFromJsonAsync<JsonElement>(ct);
        var campaignResourceName = campaignResult.GetProperty("results")[0].GetProperty("resourceName").GetString()!;
        
        _logger.LogInformation("Created Demand Gen campaign {ResourceName}", campaignResourceName);
        
        // Create initial asset group if provided
        if (request.InitialAssetGroup != null)
        {
            // Only the fields shown are copied. CreateAssetGroupAsync sends just the name, URLs,
            // paths and status, so the headline, image and video lists copied here are not
            // transmitted.
            var assetGroupRequest = new GoogleAssetGroupRequest
            {
                CampaignResourceName = campaignResourceName,
                Name = request.InitialAssetGroup.Name,
                FinalUrl = request.InitialAssetGroup.FinalUrl,
                MobileFinalUrl = request.InitialAssetGroup.MobileFinalUrl,
                Status = request.InitialAssetGroup.Status,
                Headlines = request.InitialAssetGroup.Headlines,
                Descriptions = request.InitialAssetGroup.Descriptions,
                MarketingImageAssets = request.InitialAssetGroup.MarketingImages,
                SquareMarketingImageAssets = request.InitialAssetGroup.SquareMarketingImages,
                PortraitMarketingImageAssets = request.InitialAssetGroup.PortraitMarketingImages,
                LogoAssets = request.InitialAssetGroup.LogoAssets,
                VideoAssets = request.InitialAssetGroup.VideoAssets,
                BusinessName = request.InitialAssetGroup.BusinessName,
                CallToActionSelection = request.InitialAssetGroup.CallToAction
            };
            // The asset group's resource name is discarded and only the campaign's resource name
            // is returned.
            await CreateAssetGroupAsync(connectionId, assetGroupRequest, ct);
        }
        
        return campaignResourceName;
    }

    public async Task<string> CreateDemandGenAdAsync(Guid connectionId, GoogleDemandGenAdRequest request, CancellationToken ct = default)
    {
        var client = await CreateGoogleAdsClientAsync(connectionId, ct);
        var customerId = await GetCustomerIdAsync(connectionId, ct);
        
        // The ad kinds are checked in the order carousel, video, image; when several are set, only
        // the first non-null one is sent.
        object adData;
        if (request.CarouselAd != null)
        {
            adData = new
            {
                adGroup = request.AdGroupResourceName,
                ad = new
                {
                    demandGenCarouselAd = new
                    {
                        businessName = request.CarouselAd.BusinessName,
                        headline = new { text = request.CarouselAd.Headline },
                        description = new { text = request.CarouselAd.Description },
                        callToAction = request.CarouselAd.CallToAction,
                        carouselCards = request.CarouselAd.Cards.Select(c => new
                        {
                            headline = c.Headline,
                            description = c.Description,
                            asset = c.ImageAsset,
                            finalUrl = c.FinalUrl
                        }).ToList()
                    },
                    finalUrls = request.CarouselAd.FinalUrls
                }
            };
        }
        else if (request.VideoAd != null)
        {
            adData = new
            {
                adGroup = request.AdGroupResourceName,
                ad = new
                {
                    demandGenVideoResponsiveAd = new
                    {
                        headlines = new[] { new { text = request.VideoAd.Headline } },
                        longHeadlines = new[] { new { text = request.VideoAd.LongHeadline } },
                        descriptions = new[] { new { text = request.VideoAd.Description } },
                        businessName = request.VideoAd.BusinessName,
                        videos = new[] { new { asset = request.VideoAd.VideoAsset } },
                        callToActions = !string.IsNullOrEmpty(request.VideoAd.CallToAction) 
                            ? new[] { new { text = request.VideoAd.CallToAction } } 
                            : null,
                        logoImages = !string.IsNullOrEmpty(request.VideoAd.LogoAsset)
                            ? new[] { new { asset = request.VideoAd.LogoAsset } }
                            : null
                    },
                    finalUrls = request.VideoAd.FinalUrls
                }
            };
        }
        else if (request.ImageAd != null)
        {
            adData = new
            {
                adGroup = request.AdGroupResourceName,
                ad = new
                {
                    demandGenMultiAssetAd = new
                    {
                        headlines = new[] { new { text = request.ImageAd.Headline } },
                        descriptions = new[] { new { text = request.ImageAd.Description } },
                        businessName = request.ImageAd.BusinessName,
                        images = new[] { new { asset = request.ImageAd.ImageAsset } },
                        callToAction = request.ImageAd.CallToAction,
                        logoImages = !string.IsNullOrEmpty(request.ImageAd.LogoAsset)
                            ? new[] { new { asset = request.ImageAd.LogoAsset } }
                            : null
                    },
                    finalUrls = request.ImageAd.FinalUrls
                }
            };
        }
        else
        {
            // As in CreateAdAsync, this is raised after the token and customer id lookups but
            // before any Ads request.
            throw new ArgumentException("Must provide CarouselAd, VideoAd, or ImageAd");
        }

        var payload = new { operations = new[] { new { create = adData } } };
        var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        var response = await client.PostAsync($"{GoogleAdsBaseUrl}/customers/{customerId}/adGroupAds:mutate", content, ct);
        await EnsureSuccessAsync(response, ct);
        
        var result = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var resourceName = result.GetProperty("results")[0].GetProperty("resourceName").GetString()!;
        
        _logger.LogInformation("Created Demand Gen ad {ResourceName}", resourceName);
        return resourceName;
    }

    // ==================== CUSTOMER MATCH AUDIENCES ====================

    public async Task<string> CreateCustomerMatchAudienceAsync(Guid connectionId, GoogleCustomerMatchRequest request, CancellationToken ct = default)
    {
        var client = await CreateGoogleAdsClientAsync(connectionId, ct);
        var customerId = await GetCustomerIdAsync(connectionId, ct);
        
        var payload = new
        {
            operations = new[]
            {
                new
                {
                    // The source is fixed to FIRST_PARTY and the lifespan is sent in days exactly
                    // as given in MembershipLifeSpanDays.
                    create = new
                    {
                        name = request.Name,
                        description = request.Description,
                        membershipStatus = request.MembershipStatus,
                        membershipLifeSpan = request.MembershipLifeSpanDays,
                        dataSources = new { uploadKeyType = request.UploadKeyType, source = "FIRST_PARTY" }
                    }
                }
            }
        };

        var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        var response = await client.PostAsync($"{GoogleAdsBaseUrl}/customers/{customerId}/userLists:mutate", content, ct);
        await EnsureSuccessAsync(response, ct);
        
        var result = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var resourceName = result.GetProperty("results")[0].GetProperty("resourceName").GetString()!;
        
        _logger.LogInformation("Created Customer Match audience {ResourceName}: {Name}", resourceName, request.Name);
        return resourceName;
    }

    public async Task<string> AddCustomerMatchMembersAsync(Guid connectionId, string audienceResourceName, GoogleCustomerMatchMembersRequest request, CancellationToken ct = default)
    {
        var client = await CreateGoogleAdsClientAsync(connectionId, ct);
        var customerId = await GetCustomerIdAsync(connectionId, ct);
        
        // Members that carry none of the identifiers are dropped, so the job can contain fewer
        // identifiers than request.Members. The count logged afterwards is the count before this
        // filter.
        var userIdentifiers = request.Members.Select(m => BuildUserIdentifier(m)).Where(u => u != null).ToList();
        
        // All members go into one job; the create wrapper carries the audience's resource name and
        // the identifier list.
        var payload = new
        {
            customerId = customerId,
            jobs = new[]
            {
                new
                {
                    create = new
                    {
                        userList = audienceResourceName,
                        userIdentifiers = userIdentifiers
                    }
                }
            }
        };

        var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        var response = await client.PostAsync($"{GoogleAdsBaseUrl}/customers/{customerId}/offlineUserDataJobs:create", content, ct);
        await EnsureSuccessAsync(response, ct);
        
        var result = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        // This endpoint returns the job resource name at the top level, not inside a results
        // array.
        var jobResourceName = result.GetProperty("resourceName").GetString()!;
        
        // Run the job
        var runResponse = await client.PostAsync($"{GoogleAdsBaseUrl}/{jobResourceName}:run", new StringContent("{}", Encoding.UTF8, "application/json"), ct);
        await EnsureSuccessAsync(runResponse, ct);
        
        _logger.LogInformation("Added {Count} members to Customer Match audience {Audience}", request.Members.Count, audienceResourceName);
        // The method returns once the run request succeeds; it does not wait for or check the
        // job's outcome.
        return jobResourceName;
    }

    public async Task RemoveCustomerMatchMembersAsync(Guid connectionId, string audienceResourceName, GoogleCustomerMatchMembersRequest request, CancellationToken ct = default)
    {
        var client = await CreateGoogleAdsClientAsync(connectionId, ct);
        var customerId = await GetCustomerIdAsync(connectionId, ct);
        
        // Identifiers are built and filtered the same way as for adding; only the operation name
        // in the job differs.
        var userIdentifiers = request.Members.Select(m => BuildUserIdentifier(m)).Where(u => u != null).ToList();
        
        var payload = new
        {
            customerId = customerId,
            jobs = new[]
            {
                new
                {
                    // A remove operation names the same audience and identifiers, so members are
                    // taken out by matching identifiers.
                    remove = new
                    {
                        userList = audienceResourceName,
                        userIdentifiers = userIdentifiers
                    }
                }
            }
        };

        var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        var response = await client.PostAsync($"{GoogleAdsBaseUrl}/customers/{customerId}/offlineUserDataJobs:create", content, ct);
        await EnsureSuccessAsync(response, ct);
        
        var result = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var jobResourceName = result.GetProperty("resourceName").GetString()!;
        
        // Run the job
        var runResponse = await client.PostAsync($"{GoogleAdsBaseUrl}/{jobResourceName}:run", new StringContent("{}", Encoding.UTF8, "application/json"), ct);
        await EnsureSuccessAsync(runResponse, ct);
        
        // Nothing is returned here, so the job resource name is only used for the run request.
        _logger.LogInformation("Removed {Count} members from Customer Match audience {Audience}", request.Members.Count, audienceResourceName);
    }

    public async Task<List<GoogleAudienceResponse>> GetAudiencesAsync(Guid connectionId, CancellationToken ct = default)
    {
        var client = await CreateGoogleAdsClientAsync(connectionId, ct);
        var customerId = await GetCustomerIdAsync(connectionId, ct);
        
        // Every user list of the customer is returned, with no filter on type, ordered by name.
        var query = @"
            SELECT
                user_list.id, user_list.name, user_list.description, user_list.resource_name,
                user_list.type, user_list.membership_status,
                user_list.size_for_display, user_list.size_for_search
            FROM user_list
            ORDER BY user_list.name";
        
        var content = new StringContent(JsonSerializer.Serialize(new { query }), Encoding.UTF8, "application/json");
        var response = await client.PostAsync($"{GoogleAdsBaseUrl}/customers/{customerId}/googleAds:search", content, ct);
        await EnsureSuccessAsync(response, ct);
        
        var json = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var audiences = new List<GoogleAudienceResponse>();
        
        if (json.TryGetProperty("results", out var results))
        {
            foreach (var result in results.EnumerateArray())
            {
                audiences.Add(ParseAudienceResponse(result));
            }
        }
        
        // The count logged is the number of lists mapped, and an empty or missing results array
        // returns an empty list.
        _logger.LogInformation("Retrieved {Count} audiences", audiences.Count);
        return audiences;
    }

    private static object? BuildUserIdentifier(GoogleCustomerMatchMember member)
    {
        // Only the first non-empty identifier is used, in the order email, phone, user id, mobile
        // id, then address. Address needs both hashed names and is used only when nothing earlier
        // is present.
        if (!string.IsNullOrEmpty(member.HashedEmail))
            return new { hashedEmail = member.HashedEmail };
        if (!string.IsNullOrEmpty(member.HashedPhoneNumber))
            return new { hashedPhoneNumber = member.HashedPhoneNumber };
        if (!string.IsNullOrEmpty(member.UserId))
            return new { userId = member.UserId };
        if (!string.IsNullOrEmpty(member.MobileId))
            return new { mobileId = member.MobileId };
        // The address form requires both hashed names; country and postal code are sent as given,
        // including null.
        if (!string.IsNullOrEmpty(member.HashedFirstName) && !string.IsNullOrEmpty(member.HashedLastName))
            return new
            {
                addressInfo = new
                {
                    hashedFirstName = member.HashedFirstName,
                    hashedLastName = member.HashedLastName,
                    countryCode = member.CountryCode,
                    postalCode = member.ZipCode
                }
            };
        // A null here is dropped by the Where filter in the callers, so such a member is left out
        // of the job.
        return null;
    }

    // ==================== PARSE HELPERS ====================

    private static GoogleProductGroupResponse ParseProductGroupResponse(JsonElement result)
    {
        // The criterion and its metrics are siblings in the row, so the whole row is passed in and
        // each is read separately.
        var criterion = result.GetProperty("adGroupCriterion");
        var response = new GoogleProductGroupResponse
        {
            ResourceName = criterion.GetProperty("resourceName").GetString()!,
            Id = criterion.GetProperty("criterionId").GetInt64()
        };
        
        if (criterion.TryGetProperty("listingGroup", out var listingGroup))
        {
            // IsSubdivision is true only for the exact text SUBDIVISION; UNIT, a missing type and
            // a missing listing group all give false.
            response.IsSubdivision = listingGroup.TryGetProperty("type", out var type) && type.GetString() == "SUBDIVISION";
            response.ParentResourceName = listingGroup.TryGetProperty("parentAdGroupCriterion", out var parent) 
                ? parent.GetString() : null;
        }
        
        // The bid arrives in micros and is converted to currency units. It stays null when no bid
        // is present.
        response.CpcBidMicros = criterion.TryGetProperty("cpcBidMicros", out var bid) 
            ? bid.GetInt64() / 1000000m : null;
        
        if (result.TryGetProperty("metrics", out var metrics))
        {
            // Every metric defaults to 0 when absent; conversions are read as a double and
            // truncated, so 2.9 becomes 2.
            response.Impressions = metrics.TryGetProperty("impressions", out var imps) ? imps.GetInt64() : 0;
            response.Clicks = metrics.TryGetProperty("clicks", out var clicks) ? clicks.GetInt64() : 0;
            response.Cost = metrics.TryGetProperty("costMicros", out var cost) ? cost.GetInt64() / 1000000m : 0;
            response.Conversions = metrics.TryGetProperty("conversions", out var convs) ? (int)convs.GetDouble() : 0;
        }
        
        return response;
    }

    private static GoogleAudienceResponse ParseAudienceResponse(JsonElement result)
    {
        // Sizes default to 0 and text fields to empty strings when the list omits them.
        var userList = result.GetProperty("userList");
        return new GoogleAudienceResponse
        {
            ResourceName = userList.GetProperty("resourceName").GetString()!,
            Id = userList.GetProperty("id").GetInt64(),
            Name = userList.TryGetProperty("name", out var name) ? name.GetString()! : string.Empty,
            Description = userList.TryGetProperty("description", out var desc) ? desc.GetString()! : string.Empty,
            Type = userList.TryGetProperty("type", out var typeVal) ? typeVal.GetString()! : string.Empty,
            MembershipStatus = userList.TryGetProperty("membershipStatus", out var status) ? status.GetString()! : string.Empty,
            SizeForDisplay = userList.TryGetProperty("sizeForDisplay", out var sizeDisplay) ? sizeDisplay.GetInt64() : 0,
            SizeForSearch = userList.TryGetProperty("sizeForSearch", out var sizeSearch) ? sizeSearch.GetInt64() : 0
        };
    }

    private async Task<HttpClient> CreateGoogleAdsClientAsync(Guid connectionId, CancellationToken ct)
    {
        // A new client is built for each call and is given the caller's bearer token.
        var accessToken = await _oauthService.GetValidAccessTokenAsync(connectionId, ct);
        // The token is set on this instance's DefaultRequestHeaders, so it applies to every
        // request sent through the returned client.
        var client = _httpClientFactory.CreateClient("GoogleAds");
        client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        
        // Use operator-level Developer Token from DPP settings, fallback to appsettings
        var developerToken = await _oauthService.GetGoogleDeveloperTokenAsync(ct)
            ?? _configuration["Dpp:Google:DeveloperToken"];
        
        if (!string.IsNullOrEmpty(developerToken))
        {
            client.DefaultRequestHeaders.Add("developer-token", developerToken);
        }
        else
        {
            // The client is still returned without the header, so the requests are sent and any
            // rejection appears through EnsureSuccessAsync.
            _logger.LogWarning("Google Ads Developer Token not configured - API calls may fail");
        }
        
        return client;
    }

    /// <summary>
    /// The YouTube client carries only the bearer token, with no developer token.
    /// </summary>
    private async Task<HttpClient> CreateYouTubeClientAsync(Guid connectionId, CancellationToken ct)
    {
        var accessToken = await _oauthService.GetValidAccessTokenAsync(connectionId, ct);
        var client = _httpClientFactory.CreateClient("YouTube");
        client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        return client;
    }

    private async Task<string> GetCustomerIdAsync(Guid connectionId, CancellationToken ct)
    {
        // Each public Ads method calls this separately, so the connection is loaded again on every
        // call.
        var connection = await _oauthService.GetConnectionAsync(connectionId, ct);
        // A missing connection or a null account id throws. An empty id is passed through as it
        // is.
        return connection?.ExternalAccountId ?? throw new InvalidOperationException("No Google Ads customer ID configured");
    }

    /// <summary>
    /// Doubles backslashes before escaping quotes so that the backslash added for a quote is not
    /// itself escaped again. For example, a'b becomes a\'b and a\b becomes a\\b. The GAQL string
    /// literal built from the result therefore cannot be closed early by a quote in the id. A null
    /// value gives an empty string, and a query built from it matches no row.
    /// </summary>
    private static string EscapeGaql(string? value)
    {
        // Order matters here: running the quote replacement first would let the backslash pass
        // double the backslash that the quote replacement had just added.
        return value?.Replace("\\", "\\\\").Replace("'", "\\'") ?? string.Empty;
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken ct)
    {
        // Any 2xx status passes without reading the body; any other status reads the full body as
        // text before throwing.
        if (!response.IsSuccessStatusCode)
        {
            var content = await response.Content.ReadAsStringAsync(ct);
            // The response body is included in the exception message so that the API's own error
            // detail reaches the caller.
            throw new HttpRequestException($"Google API error: {response.StatusCode} - {content}");
        }
    }

    private static GoogleCampaignResponse ParseCampaignResponse(JsonElement campaign)
    {
        // Resource name and id are required and throw KeyNotFoundException when missing, while
        // name, status and channel type default to empty strings.
        return new GoogleCampaignResponse
        {
            ResourceName = campaign.GetProperty("resourceName").GetString()!,
            Id = campaign.GetProperty("id").GetInt64(),
            Name = campaign.TryGetProperty("name", out var name) ? name.GetString()! : string.Empty,
            Status = campaign.TryGetProperty("status", out var status) ? status.GetString()! : string.Empty,
            AdvertisingChannelType = campaign.TryGetProperty("advertisingChannelType", out var type) ? type.GetString()! : string.Empty
        };
    }

    private static GoogleMetricsResponse ParseMetricsResponse(JsonElement json)
    {
        // Totals start at zero, so a response without results, or whose rows lack metrics, returns
        // an all-zero object.
        var response = new GoogleMetricsResponse();
        
        if (json.TryGetProperty("results", out var results))
        {
            foreach (var result in results.EnumerateArray())
            {
                if (result.TryGetProperty("metrics", out var metrics))
                {
                    response.Impressions += metrics.TryGetProperty("impressions", out var imps) ? imps.GetInt64() : 0;
                    response.Clicks += metrics.TryGetProperty("clicks", out var clicks) ? clicks.GetInt64() : 0;
                    // Cost arrives in micros, where 1,000,000 micros is one currency unit. For
                    // example, 2,500,000 becomes 2.5.
                    response.Cost += metrics.TryGetProperty("costMicros", out var cost) ? cost.GetInt64() / 1000000m : 0;
                    // Ctr and AverageCpc are assigned rather than summed, so when the query
                    // returns several rows (for example with a date segment) they hold only the
                    // last row's values. Impressions, clicks, cost, conversions and video views
                    // are accumulated across all rows.
                    response.Ctr = metrics.TryGetProperty("ctr", out var ctr) ? (decimal)ctr.GetDouble() : 0;
                    response.AverageCpc = metrics.TryGetProperty("averageCpc", out var avgCpc) ? avgCpc.GetInt64() / 1000000m : 0;
                    // Fractional conversions are truncated per row before they are summed, so 0.6
                    // + 0.6 adds 0 rather than 1.
                    response.Conversions += metrics.TryGetProperty("conversions", out var convs) ? (int)convs.GetDouble() : 0;
                    // Video views are read as 32-bit integers and summed across rows like
                    // impressions and clicks.
                    response.VideoViews += metrics.TryGetProperty("videoViews", out var views) ? views.GetInt32() : 0;
                }
            }
        }
        
        return response;
    }

    private static GoogleAssetGroupResponse ParseAssetGroupResponse(JsonElement result)
    {
        // Resource name and id are required; name and status default to empty strings when absent.
        var assetGroup = result.GetProperty("assetGroup");
        var response = new GoogleAssetGroupResponse
        {
            ResourceName = assetGroup.GetProperty("resourceName").GetString()!,
            Id = assetGroup.GetProperty("id").GetInt64(),
            Name = assetGroup.TryGetProperty("name", out var name) ? name.GetString()! : string.Empty,
            Status = assetGroup.TryGetProperty("status", out var status) ? status.GetString()! : string.Empty
        };
        
        if (assetGroup.TryGetProperty("finalUrls", out var urls) && urls.GetArrayLength() > 0)
        {
            // Only the first final URL is kept, matching the single URL that creation sends.
            response.FinalUrl = urls[0].GetString();
        }
        
        // Missing display paths stay null here rather than becoming empty strings.
        response.DisplayUrlPath1 = assetGroup.TryGetProperty("path1", out var path1) ? path1.GetString() : null;
        response.DisplayUrlPath2 = assetGroup.TryGetProperty("path2", out var path2) ? path2.GetString() : null;
        
        if (result.TryGetProperty("metrics", out var metrics))
        {
            // Metrics default to 0; cost is divided from micros, so 7,000,000 becomes 7, and
            // conversions are truncated to whole numbers.
            response.Impressions = metrics.TryGetProperty("impressions", out var imps) ? imps.GetInt64() : 0;
            response.Clicks = metrics.TryGetProperty("clicks", out var clicks) ? clicks.GetInt64() : 0;
            response.Conversions = metrics.TryGetProperty("conversions", out var convs) ? (int)convs.GetDouble() : 0;
            response.Cost = metrics.TryGetProperty("costMicros", out var cost) ? cost.GetInt64() / 1000000m : 0;
        }
        
        return response;
    }
}
