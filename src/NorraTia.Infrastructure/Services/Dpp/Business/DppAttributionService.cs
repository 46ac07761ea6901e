/*
 * Records ad-click touchpoints and later conversions for an organization, links each to a campaign
 * by its UTM campaign value, and splits conversion credit across the clicks of a session.
 * TrackClickAsync stores clicks. TrackConversionAsync then picks up that session's clicks not yet
 * marked converted, weights them through ApplyAttributionModel, marks them converted and saves the
 * conversion. The read methods query clicks by their ConversionId or session, or conversions by
 * date range, and build DTOs for reports, touchpoint lists and path analysis. All database work
 * goes through the single injected TenantDbContext, and each write method saves its own changes
 * before returning.
 */
#nullable enable

using NorraTia.Application.DTOs.Dpp;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces.Dpp;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services.Dpp.Business;

/// <summary>
/// Multi-touch attribution tracking service.
/// Implements first-touch, last-touch, and weighted attribution models.
/// </summary>
public class DppAttributionService : IDppAttributionService
{
    /// <summary>
    /// Shared by every method; entities added or changed here are persisted only by the
    /// SaveChangesAsync calls inside each method.
    /// </summary>
    private readonly TenantDbContext _dbContext;
    private readonly ILogger<DppAttributionService> _logger;

    /// <summary>
    /// Both dependencies are stored as given; nothing else is set up, so the service holds no state
    /// of its own between calls.
    /// </summary>
    public DppAttributionService(
        TenantDbContext dbContext,
        ILogger<DppAttributionService> logger)
    {
        _dbContext = dbContext;
        _logger = logger;
    }

    /// <summary>
    /// Builds a click from the request, fills in optional UTM, click-id, referrer and device data,
    /// then links a campaign when one matches, and saves. It returns the new click's Guid as a
    /// string.
    /// </summary>
    public async Task<string> TrackClickAsync(Guid organizationId, TrackClickRequest request, CancellationToken ct = default)
    {
        var click = DppClick.Create(
            organizationId,
            request.SessionId,
            request.Platform,
            request.LandingPage);

        click.SetUtmParameters(
            request.UtmSource,
            request.UtmMedium,
            request.UtmCampaign,
            request.UtmTerm,
            request.UtmContent);

        // Platform click id and referrer are only set when non-empty, so empty strings in the
        // request never reach the entity setters.
        if (!string.IsNullOrEmpty(request.PlatformClickId))
        {
            click.SetPlatformClickId(request.PlatformClickId);
        }

        if (!string.IsNullOrEmpty(request.Referrer))
        {
            click.SetReferrer(request.Referrer);
        }

        // Hash IP address for GDPR compliance
        var hashedIp = !string.IsNullOrEmpty(request.IpAddress)
            ? HashIpAddress(request.IpAddress)
            : null;

        // The IP reaches the entity only as the 16-character hash from HashIpAddress, or as null
        // when none was sent.
        click.SetDeviceInfo(hashedIp, request.UserAgent, request.DeviceType, request.Country);

        // Try to link to existing campaign
        if (!string.IsNullOrEmpty(request.UtmCampaign))
        {
            // Campaign lookup is scoped to this organization and matches UtmCampaign exactly; when
            // nothing matches, the click is saved with no campaign link.
            var campaign = await _dbContext.Set<DppCampaign>()
                .FirstOrDefaultAsync(c =>
                    c.OrganizationId == organizationId &&
                    c.UtmCampaign == request.UtmCampaign, ct);

            if (campaign != null)
            {
                click.LinkToCampaign(campaign.Id);
            }
        }

        _dbContext.Set<DppClick>().Add(click);
        // Saving here makes the click visible to a later TrackConversionAsync call with the same
        // session id.
        await _dbContext.SaveChangesAsync(ct);

        _logger.LogInformation(
            "Tracked click {ClickId} for session {SessionId}",
            click.Id,
            request.SessionId);

        return click.Id.ToString();
    }

    /// <summary>
    /// Creates a conversion and, when a session id is given, attributes it to that session's
    /// still-unconverted clicks. It falls back to a UTM campaign match when no campaign was linked
    /// from a click.
    /// </summary>
    public async Task<Guid> TrackConversionAsync(Guid organizationId, TrackConversionRequest request, CancellationToken ct = default)
    {
        var conversion = DppConversion.Create(
            organizationId,
            request.ConversionType,
            request.ConversionValue,
            request.Currency);

        conversion.SetUtmParameters(
            request.UtmSource,
            request.UtmMedium,
            request.UtmCampaign);

        if (!string.IsNullOrEmpty(request.Referrer) || !string.IsNullOrEmpty(request.LandingPage))
        {
            conversion.SetPageData(request.Referrer, request.LandingPage);
        }

        if (!string.IsNullOrEmpty(request.DeviceType) || !string.IsNullOrEmpty(request.Country))
        {
            conversion.SetDeviceData(request.DeviceType, request.Country);
        }

        if (request.UserId.HasValue)
        {
            conversion.LinkToUser(request.UserId.Value);
        }

        // Find attribution clicks and calculate weights
        if (!string.IsNullOrEmpty(request.SessionId))
        {
            // Clicks are ordered oldest first because the attribution models read position in the
            // list: index 0 is the first touch and the last index is the last touch.
            var clicks = await _dbContext.Set<DppClick>()
                .Where(c => c.OrganizationId == organizationId && c.SessionId == request.SessionId && !c.IsConverted)
                .OrderBy(c => c.ClickedAt)
                .ToListAsync(ct);

            if (clicks.Count > 0)
            {
                // A missing conversion value is passed as 0; the weights computed by the models do
                // not depend on this value.
                var attributionResults = ApplyAttributionModel(clicks, request.AttributionModel, request.ConversionValue ?? 0);

                foreach (var (click, weight) in attributionResults)
                {
                    // Every click in the session is stamped with this conversion's id, including
                    // zero-weight ones. That id is what GetTouchpointAnalysisAsync,
                    // CalculateAttributionAsync and GetConversionPathAsync later query by.
                    click.MarkConverted(conversion.Id);

                    // Campaign linking from clicks happens only under LastTouch. It is called for
                    // each click with a campaign, in time order, so the latest such click is the
                    // last call.
                    if (click.CampaignId.HasValue && request.AttributionModel == DppAttributionModel.LastTouch)
                    {
                        conversion.LinkToCampaign(click.CampaignId.Value, click.CampaignPlatformId);
                    }

                    // Click data is likewise set once per click whose platform is known, with
                    // later clicks' calls coming after earlier ones.
                    if (click.Platform != DppPlatform.Unknown)
                    {
                        conversion.SetClickData(click.PlatformClickId, click.SessionId, click.Platform);
                    }
                }

                // The list is already sorted by ClickedAt, so this is the earliest click; time to
                // convert is measured from it.
                var firstClick = clicks.OrderBy(c => c.ClickedAt).First();
                conversion.SetTimeToConvert(firstClick.ClickedAt);

                // The stored weight is the first entry of the results, which is the earliest
                // click's weight.
                conversion.SetAttribution(request.AttributionModel, attributionResults.FirstOrDefault().Weight);
            }
        }

        // Try to link to campaign by UTM
        if (!string.IsNullOrEmpty(request.UtmCampaign) && conversion.CampaignId == null)
        {
            // Runs only if no click supplied a campaign, so a campaign set through the LastTouch
            // path is not replaced by the UTM match.
            var campaign = await _dbContext.Set<DppCampaign>()
                .FirstOrDefaultAsync(c =>
                    c.OrganizationId == organizationId &&
                    c.UtmCampaign == request.UtmCampaign, ct);

            if (campaign != null)
            {
                conversion.LinkToCampaign(campaign.Id);
            }
        }

        _dbContext.Set<DppConversion>().Add(conversion);
        await _dbContext.SaveChangesAsync(ct);

        _logger.LogInformation(
            "Tracked conversion {ConversionId} type {Type} value {Value}",
            conversion.Id,
            request.ConversionType,
            request.ConversionValue);

        return conversion.Id;
    }

    /// <summary>
    /// Matches on session id alone, without an organization filter, and returns the most recent
    /// click or null when the session has none.
    /// </summary>
    public async Task<ClickDto?> GetClickBySessionAsync(string sessionId, CancellationToken ct = default)
    {
        var click = await _dbContext.Set<DppClick>()
            .Where(c => c.SessionId == sessionId)
            .Include(c => c.Campaign)
            .OrderByDescending(c => c.ClickedAt)
            .FirstOrDefaultAsync(ct);

        return click != null ? MapToClickDto(click) : null;
    }

    /// <summary>
    /// Same filter as GetClickBySessionAsync, newest first, capped at maxClicks (default 10).
    /// </summary>
    public async Task<List<ClickDto>> GetClicksBySessionAsync(string sessionId, int maxClicks = 10, CancellationToken ct = default)
    {
        var clicks = await _dbContext.Set<DppClick>()
            .Where(c => c.SessionId == sessionId)
            .Include(c => c.Campaign)
            .OrderByDescending(c => c.ClickedAt)
            .Take(maxClicks)
            .ToListAsync(ct);

        return clicks.Select(MapToClickDto).ToList();
    }

    public async Task<List<ConversionDetailDto>> GetCampaignConversionsAsync(
        Guid campaignId,
        DateRange range,
        CancellationToken ct = default)
    {
        // Both ends of the date range are inclusive.
        var conversions = await _dbContext.Set<DppConversion>()
            .Where(c => c.CampaignId == campaignId && c.ConvertedAt >= range.Start && c.ConvertedAt <= range.End)
            .Include(c => c.Campaign)
            .OrderByDescending(c => c.ConvertedAt)
            .ToListAsync(ct);

        return conversions.Select(c => new ConversionDetailDto
        {
            Id = c.Id,
            ConvertedAt = c.ConvertedAt,
            ConversionType = c.ConversionType,
            ConversionValue = c.ConversionValue,
            Currency = c.Currency,
            SourcePlatform = c.SourcePlatform,
            UtmSource = c.UtmSource,
            UtmMedium = c.UtmMedium,
            UtmCampaign = c.UtmCampaign,
            CampaignId = c.CampaignId,
            CampaignName = c.Campaign?.Name,
            TimeToConvertMinutes = c.TimeToConvertMinutes,
            AttributionModel = c.AttributionModel,
            AttributionWeight = c.AttributionWeight
        }).ToList();
    }

    /// <summary>
    /// Groups the organization's conversions in the range by channel and computes each channel's
    /// share of count and revenue. Channels are sorted by revenue, highest first.
    /// </summary>
    public async Task<AttributionReportDto> GetAttributionReportAsync(
        Guid organizationId,
        DateRange range,
        DppAttributionModel model,
        CancellationToken ct = default)
    {
        var conversions = await _dbContext.Set<DppConversion>()
            .Where(c => c.OrganizationId == organizationId && c.ConvertedAt >= range.Start && c.ConvertedAt <= range.End)
            .ToListAsync(ct);

        // Channel key falls back from UtmSource to the SourcePlatform name to "Direct". Example: 3
        // of 12 conversions in a channel gives PercentOfConversions 25; if total revenue is 0,
        // PercentOfRevenue is 0 instead of a division by zero.
        var channels = conversions
            .GroupBy(c => c.UtmSource ?? c.SourcePlatform?.ToString() ?? "Direct")
            .Select(g => new AttributionChannelDto
            {
                Channel = g.Key,
                Conversions = g.Count(),
                Revenue = g.Sum(c => c.ConversionValue ?? 0),
                PercentOfConversions = conversions.Count > 0 ? (decimal)g.Count() / conversions.Count * 100 : 0,
                PercentOfRevenue = conversions.Sum(c => c.ConversionValue ?? 0) > 0
                    ? g.Sum(c => c.ConversionValue ?? 0) / conversions.Sum(c => c.ConversionValue ?? 0) * 100
                    : 0
            })
            .OrderByDescending(c => c.Revenue)
            .ToList();

        return new AttributionReportDto
        {
            OrganizationId = organizationId,
            DateRange = range,
            Channels = channels,
            TotalConversions = conversions.Count,
            TotalRevenue = conversions.Sum(c => c.ConversionValue ?? 0)
        };
    }

    /// <summary>
    /// Throws InvalidOperationException when the conversion does not exist. If it exists but has no
    /// linked clicks, both lists come back empty.
    /// </summary>
    public async Task<TouchpointAnalysisDto> GetTouchpointAnalysisAsync(
        Guid conversionId,
        CancellationToken ct = default)
    {
        var conversion = await _dbContext.Set<DppConversion>()
            .FirstOrDefaultAsync(c => c.Id == conversionId, ct);

        if (conversion == null)
        {
            throw new InvalidOperationException($"Conversion {conversionId} not found");
        }

        var clicks = await _dbContext.Set<DppClick>()
            .Where(c => c.ConversionId == conversionId)
            .Include(c => c.Campaign)
            .OrderBy(c => c.ClickedAt)
            .ToListAsync(ct);

        // Order is 1-based by click time, and each touchpoint gets 1/n whatever model was used at
        // tracking time, e.g. 0.25 each for four clicks.
        var touchpoints = clicks.Select((c, i) => new TouchpointDto
        {
            Order = i + 1,
            OccurredAt = c.ClickedAt,
            Platform = c.Platform,
            Channel = c.UtmSource ?? c.Platform.ToString(),
            CampaignName = c.Campaign?.Name,
            AttributionWeight = 1.0m / clicks.Count // Equal weight
        }).ToList();

        // Contribution is a fraction, not a percent: 2 of 4 clicks on one platform gives 0.5.
        var platformContribution = clicks
            .GroupBy(c => c.Platform)
            .ToDictionary(g => g.Key, g => (decimal)g.Count() / clicks.Count);

        return new TouchpointAnalysisDto
        {
            ConversionId = conversionId,
            ConvertedAt = conversion.ConvertedAt,
            TotalTouchpoints = clicks.Count,
            TimeToConvertMinutes = conversion.TimeToConvertMinutes,
            Touchpoints = touchpoints,
            PlatformContribution = platformContribution
        };
    }

    /// <summary>
    /// Finds the campaign by id and does nothing when none exists. The stored UtmCampaign is the
    /// value TrackClickAsync and TrackConversionAsync match incoming UTM campaigns against.
    /// </summary>
    public async Task LinkCampaignToUtmAsync(Guid campaignId, string utmCampaign, CancellationToken ct = default)
    {
        var campaign = await _dbContext.Set<DppCampaign>()
            .FirstOrDefaultAsync(c => c.Id == campaignId, ct);

        if (campaign != null)
        {
            campaign.SetUtmParameters(null, null, utmCampaign);
            await _dbContext.SaveChangesAsync(ct);

            _logger.LogInformation(
                "Linked campaign {CampaignId} to UTM {UtmCampaign}",
                campaignId,
                utmCampaign);
        }
    }

    /// <summary>
    /// Builds the URL synchronously and wraps it in a completed task. Parameters already in
    /// BaseUrl's query are kept unless one of the keys below replaces them.
    /// </summary>
    public Task<string> GenerateTrackingUrlAsync(GenerateTrackingUrlRequest request, CancellationToken ct = default)
    {
        var uri = new UriBuilder(request.BaseUrl);
        var queryParams = System.Web.HttpUtility.ParseQueryString(uri.Query);

        // utm_source prefers the explicit Source, then the lower-cased platform name; with
        // neither, no utm_source is added.
        if (!string.IsNullOrEmpty(request.Source))
        {
            queryParams["utm_source"] = request.Source;
        }
        else if (request.Platform != DppPlatform.Unknown)
        {
            queryParams["utm_source"] = request.Platform.ToString().ToLower();
        }

        if (!string.IsNullOrEmpty(request.Medium))
        {
            queryParams["utm_medium"] = request.Medium;
        }
        else
        {
            // Medium always ends up present, defaulting to "cpc" when none is given.
            queryParams["utm_medium"] = "cpc";
        }

        if (!string.IsNullOrEmpty(request.CampaignName))
        {
            queryParams["utm_campaign"] = request.CampaignName;
        }

        if (!string.IsNullOrEmpty(request.Term))
        {
            queryParams["utm_term"] = request.Term;
        }

        if (!string.IsNullOrEmpty(request.Content))
        {
            queryParams["utm_content"] = request.Content;
        }

        if (request.CampaignId.HasValue)
        {
            // A campaign Guid, when given, is carried in its own dpp_cid parameter alongside the
            // UTM values.
            queryParams["dpp_cid"] = request.CampaignId.Value.ToString();
        }

        // The collection returned by ParseQueryString URL-encodes keys and values when turned back
        // into a string.
        uri.Query = queryParams.ToString();

        _logger.LogDebug("Generated tracking URL: {Url}", uri.ToString());

        return Task.FromResult(uri.ToString());
    }

    /// <summary>
    /// Re-scores an existing conversion's linked clicks under any model, which can differ from the
    /// one used when it was tracked. Returns an empty list when the conversion is not found.
    /// </summary>
    public async Task<List<AttributedTouchpointDto>> CalculateAttributionAsync(
        Guid conversionId,
        DppAttributionModel model,
        CancellationToken ct = default)
    {
        var conversion = await _dbContext.Set<DppConversion>()
            .FirstOrDefaultAsync(c => c.Id == conversionId, ct);

        if (conversion == null)
        {
            return new List<AttributedTouchpointDto>();
        }

        var clicks = await _dbContext.Set<DppClick>()
            .Where(c => c.ConversionId == conversionId)
            .Include(c => c.Campaign)
            .OrderBy(c => c.ClickedAt)
            .ToListAsync(ct);

        // A conversion without a value yields AttributedValue 0 for every touch. With value 200
        // and a 0.4 weight, that touch gets 80.
        var conversionValue = conversion.ConversionValue ?? 0;

        return ApplyAttributionModel(clicks, model, conversionValue)
            .Select(ac => new AttributedTouchpointDto
            {
                ClickId = ac.Click.Id,
                ClickedAt = ac.Click.ClickedAt,
                Platform = ac.Click.Platform,
                Channel = ac.Click.UtmSource ?? ac.Click.Platform.ToString(),
                CampaignId = ac.Click.CampaignId,
                CampaignName = ac.Click.Campaign?.Name,
                AttributionWeight = ac.Weight,
                AttributedValue = conversionValue * ac.Weight
            })
            .ToList();
    }

    /// <summary>
    /// Loads the organization's conversions in the range, then all clicks linked to them, and
    /// builds path, first-touch, last-touch and assist statistics from each conversion's
    /// time-ordered clicks.
    /// </summary>
    public async Task<ConversionPathDto> GetConversionPathAsync(
        Guid organizationId,
        DateRange range,
        CancellationToken ct = default)
    {
        var conversions = await _dbContext.Set<DppConversion>()
            .Where(c => c.OrganizationId == organizationId && c.ConvertedAt >= range.Start && c.ConvertedAt <= range.End)
            .ToListAsync(ct);

        var conversionIds = conversions.Select(c => c.Id).ToList();

        // The id list is sent to the database through Contains; conversions with no linked clicks
        // drop out of all the per-path figures.
        var clicks = await _dbContext.Set<DppClick>()
            .Where(c => c.ConversionId != null && conversionIds.Contains(c.ConversionId.Value))
            .ToListAsync(ct);

        // Each conversion's clicks are sorted oldest first, so First() and Last() below are the
        // first and last touches.
        var clicksByConversion = clicks
            .GroupBy(c => c.ConversionId!.Value)
            .ToDictionary(g => g.Key, g => g.OrderBy(c => c.ClickedAt).ToList());

        // Build top paths
        var topPaths = clicksByConversion.Values
            .Select(path => string.Join(" → ", path.Select(c => c.UtmSource ?? c.Platform.ToString())))
            .GroupBy(p => p)
            .Select(g => new PathSequenceDto
            {
                Path = g.Key,
                Conversions = g.Count(),
                TotalValue = conversions
                    .Where(c => clicksByConversion.ContainsKey(c.Id) &&
                        string.Join(" → ", clicksByConversion[c.Id].Select(cl => cl.UtmSource ?? cl.Platform.ToString())) == g.Key)
                    .Sum(c => c.ConversionValue ?? 0),
                PercentOfTotal = conversions.Count > 0 ? (decimal)g.Count() / conversions.Count * 100 : 0
            })
            .OrderByDescending(p => p.Conversions)
            .Take(10)
            .ToList();

        // Channel first/last touch analysis
        var channelFirstTouch = clicksByConversion.Values
            .Where(c => c.Count > 0)
            .GroupBy(c => c.First().UtmSource ?? c.First().Platform.ToString())
            .ToDictionary(g => g.Key, g => g.Count());

        // Counts conversions per channel of their final click, mirroring the first-touch
        // dictionary built just above.
        var channelLastTouch = clicksByConversion.Values
            .Where(c => c.Count > 0)
            .GroupBy(c => c.Last().UtmSource ?? c.Last().Platform.ToString())
            .ToDictionary(g => g.Key, g => g.Count());

        // Channel assist count (all touchpoints before the last)
        var channelAssistedConversions = clicksByConversion.Values
            .Where(c => c.Count > 1)
            .SelectMany(c => c.Take(c.Count - 1))
            .GroupBy(c => c.UtmSource ?? c.Platform.ToString())
            .ToDictionary(g => g.Key, g => (decimal)g.Count());

        // AveragePathLength covers only conversions with clicks. AverageTimeToConvert ignores
        // conversions without a value and is 0 when none have one.
        return new ConversionPathDto
        {
            OrganizationId = organizationId,
            DateRange = range,
            TotalConversions = conversions.Count,
            AveragePathLength = clicksByConversion.Values.Count > 0
                ? (decimal)clicksByConversion.Values.Average(c => c.Count)
                : 0,
            AverageTimeToConvert = (decimal)(conversions.Where(c => c.TimeToConvertMinutes.HasValue)
                .Average(c => c.TimeToConvertMinutes) ?? 0),
            TopPaths = topPaths,
            ChannelFirstTouch = channelFirstTouch,
            ChannelLastTouch = channelLastTouch,
            ChannelAssistedConversions = channelAssistedConversions
        };
    }

    #region Attribution Models

    /// <summary>
    /// Returns one (click, weight) pair per click in the input order. For every model except Linear
    /// the weights sum to 1; Linear's decimal thirds can sum to slightly under 1. Any model value
    /// not listed falls back to last-touch.
    /// </summary>
    private static List<(DppClick Click, decimal Weight)> ApplyAttributionModel(
        List<DppClick> clicks,
        DppAttributionModel model,
        decimal conversionValue)
    {
        if (clicks.Count == 0)
        {
            return new List<(DppClick, decimal)>();
        }

        return model switch
        {
            DppAttributionModel.LastTouch => clicks
                .Select((c, i) => (c, 
                    i == clicks.Count - 1 ? 1m : 0m))
                .ToList(),

            DppAttributionModel.FirstTouch => clicks
                .Select((c, i) => (c,
                    i == 0 ? 1m : 0m))
                .ToList(),

            DppAttributionModel.Linear => clicks
                .Select(c => (c, 1m / clicks.Count))
                .ToList(),

            DppAttributionModel.TimeDecay => ApplyTimeDecay(clicks),

            DppAttributionModel.Position => ApplyPositionBased(clicks),

            _ => clicks
                .Select((c, i) => (c,
                    i == clicks.Count - 1 ? 1m : 0m))
                .ToList()
        };
    }

    /// <summary>
    /// Weights halve for every 168 hours a click precedes the last click, then are normalized to
    /// sum to 1. Example: clicks 168 hours before the last and at the last give raw 0.5 and 1,
    /// total 1.5, so 0.333… and 0.666….
    /// </summary>
    private static List<(DppClick Click, decimal Weight)> ApplyTimeDecay(List<DppClick> clicks)
    {
        if (clicks.Count == 0)
        {
            return new List<(DppClick, decimal)>();
        }

        if (clicks.Count == 1)
        {
            return new List<(DppClick, decimal)> { (clicks[0], 1m) };
        }

        // The list is assumed sorted oldest first, so the last element is the reference time and
        // its raw weight is 1.
        var lastClick = clicks.Last().ClickedAt;
        var halfLifeHours = 168; // 7 days

        var weights = clicks
            .Select(c =>
            {
                var hoursSince = (lastClick - c.ClickedAt).TotalHours;
                var weight = Math.Pow(0.5, hoursSince / halfLifeHours);
                return (c, weight: (decimal)weight);
            })
            .ToList();

        var totalWeight = weights.Sum(w => w.weight);
        // Normalizing is safe from division by zero here because the last click always contributes
        // a raw weight of 1.
        return weights.Select(w => (w.c, w.weight / totalWeight)).ToList();
    }

    /// <summary>
    /// Gives 40% each to the first and last click and splits the remaining 20% evenly over the
    /// middle. Example: four clicks give 0.4, 0.1, 0.1, 0.4. One click gets 1 and two clicks get
    /// 0.5 each.
    /// </summary>
    private static List<(DppClick Click, decimal Weight)> ApplyPositionBased(List<DppClick> clicks)
    {
        if (clicks.Count == 0)
        {
            return new List<(DppClick, decimal)>();
        }

        if (clicks.Count == 1)
        {
            return new List<(DppClick, decimal)> { (clicks[0], 1m) };
        }

        if (clicks.Count == 2)
        {
            return new List<(DppClick, decimal)>
            {
                (clicks[0], 0.5m),
                (clicks[1], 0.5m)
            };
        }

        // Reached only with three or more clicks, so the divisor is at least 1.
        var middleWeight = 0.2m / (clicks.Count - 2);
        var result = new List<(DppClick Click, decimal Weight)>();

        for (var i = 0; i < clicks.Count; i++)
        {
            if (i == 0)
            {
                result.Add((clicks[i], 0.4m));
            }
            else if (i == clicks.Count - 1)
            {
                result.Add((clicks[i], 0.4m));
            }
            else
            {
                result.Add((clicks[i], middleWeight));
            }
        }

        return result;
    }

    #endregion

    #region Helper Methods

    /// <summary>
    /// SHA-256 of the UTF-8 text, Base64-encoded (44 characters for 32 bytes) and cut to the first
    /// 16 characters. The same input therefore always gives the same short value.
    /// </summary>
    private static string HashIpAddress(string ipAddress)
    {
        using var sha256 = System.Security.Cryptography.SHA256.Create();
        var hashBytes = sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(ipAddress));
        return Convert.ToBase64String(hashBytes)[..16];
    }

    /// <summary>
    /// CampaignName is filled only when the Campaign navigation was loaded, which the session
    /// queries do through Include; otherwise it is null.
    /// </summary>
    private static ClickDto MapToClickDto(DppClick click)
    {
        return new ClickDto
        {
            Id = click.Id,
            ClickedAt = click.ClickedAt,
            SessionId = click.SessionId,
            Platform = click.Platform,
            UtmSource = click.UtmSource,
            UtmMedium = click.UtmMedium,
            UtmCampaign = click.UtmCampaign,
            LandingPage = click.LandingPage,
            Referrer = click.Referrer,
            CampaignId = click.CampaignId,
            CampaignName = click.Campaign?.Name,
            IsConverted = click.IsConverted
        };
    }

    #endregion
}
