/*
 * Gathers visitor, cost and attribution figures for analytics reporting and talks to an external
 * log-export endpoint over HTTP. The constructor reads the endpoint, bucket, subscription and
 * workspace settings once, and the cost and visitor methods return zeroed data when their setting
 * is empty. Visitor figures come from three Kusto queries run against an Application Insights Log
 * Analytics workspace, whose result rows are parsed into a VisitorAnalytics; costs and attribution
 * come back as zeroed objects on every path. Most methods log failures and return empty or "error"
 * results, but the log export rethrows so its caller sees the failure.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using System.Net.Http;
using System.Text.Json;
using System.Text;
using NorraTia.Application.DTOs.Analytics;
using Azure.Identity;
using Azure.Monitor.Query;
using Azure.Monitor.Query.Models;

namespace NorraTia.Application.Services;

/// <summary>
/// Analytics service for visitor analytics from Azure Application Insights,
/// cost tracking, and attribution data.
/// </summary>
public class AnalyticsService : IAnalyticsService
{
    private readonly ILogger<AnalyticsService> _logger;
    private readonly IConfiguration _configuration;
    private readonly HttpClient _httpClient;
    private readonly string _onPremEndpoint;
    private readonly string _exportBucket;
    private readonly string _azureSubscriptionId;
    private readonly string _applicationInsightsWorkspaceId;

    public AnalyticsService(
        ILogger<AnalyticsService> logger,
        IConfiguration configuration,
        IHttpClientFactory httpClientFactory)
    {
        _logger = logger;
        _configuration = configuration;
        // A plain client from the factory with no name, so no per-client handlers or base address
        // apply; every request below uses an absolute URL.
        _httpClient = httpClientFactory.CreateClient();
        // Both the export and the status calls append their paths directly to this value, falling
        // back to a built-in default when the setting is absent.
        _onPremEndpoint = configuration["Analytics:OnPremEndpoint"] ??
                          "https://analytics.onprem.example";
        _exportBucket = configuration["Analytics:ExportBucket"] ??
                        "norratia-log-exports";
        // An absent setting becomes an empty string, which the methods test with IsNullOrEmpty to
        // mean "not configured".
        _azureSubscriptionId = configuration["Azure:SubscriptionId"] ?? string.Empty;
        _applicationInsightsWorkspaceId = configuration["Azure:ApplicationInsights:WorkspaceId"] ?? string.Empty;
    }

    /// <summary>
    /// Get Azure subscription costs for the current billing period.
    /// Returns empty cost data until Cost Management access is configured.
    /// </summary>
    public async Task<GCPCostData> GetGCPCostsAsync()
    {
        try
        {
            _logger.LogInformation("Fetching Azure subscription costs");

            // An unset subscription returns zeroed data without attempting anything further.
            if (string.IsNullOrEmpty(_azureSubscriptionId))
            {
                _logger.LogWarning("Azure subscription ID not configured. Returning empty cost data.");
                return new GCPCostData
                {
                    TotalCost = 0,
                    Services = new Dictionary<string, decimal>(),
                    Period = "Month-to-Date",
                    LastUpdated = DateTime.UtcNow
                };
            }

            // Cost Management queries need the Cost Management Reader role; empty data is returned meanwhile.
            _logger.LogInformation("Azure Cost Management requires additional setup. Returning empty costs.");

            _logger.LogInformation("To enable: Configure Azure:SubscriptionId and ensure proper RBAC permissions (Cost Management Reader role required).");

            // A configured subscription still yields zero totals; the ID is only checked for
            // presence and is never sent anywhere.
            return new GCPCostData
            {
                TotalCost = 0,
                Services = new Dictionary<string, decimal>(),
                Period = "Month-to-Date",
                LastUpdated = DateTime.UtcNow
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fetching Azure costs. Returning empty cost data.");
            return new GCPCostData
            {
                TotalCost = 0,
                Services = new Dictionary<string, decimal>(),
                Period = "Month-to-Date",
                LastUpdated = DateTime.UtcNow
            };
        }
    }

    /// <summary>
    /// Get visitor analytics from Azure Application Insights.
    /// Queries App Insights Log Analytics for page views, sessions, bounce rate, and top pages.
    /// </summary>
    public async Task<VisitorAnalytics> GetVisitorAnalyticsAsync(DateTime startDate, DateTime endDate)
    {
        try
        {
            _logger.LogInformation(
                "Fetching visitor analytics from Application Insights for {StartDate} to {EndDate}",
                startDate, endDate);

            // Without a workspace ID no Azure call is made and the empty result from
            // CreateEmptyAnalytics is returned.
            if (string.IsNullOrEmpty(_applicationInsightsWorkspaceId))
            {
                _logger.LogWarning("Application Insights workspace ID not configured. Returning empty analytics.");
                return CreateEmptyAnalytics(startDate, endDate);
            }

            // The credential and client are built fresh on each call; DefaultAzureCredential looks
            // for credentials in the environment, managed identity and developer tools.
            var credential = new DefaultAzureCredential();
            var logsQueryClient = new LogsQueryClient(credential);

            // Query page views from Application Insights
            var query = $@"
                AppPageViews
                | where TimeGenerated >= datetime({startDate:O}) and TimeGenerated <= datetime({endDate:O})
                | summarize TotalPageViews = count(), UniqueUsers = dcount(UserId)
                | project TotalPageViews, UniqueUsers
            ";

            // Counts page views per session, then the share of sessions with exactly one view.
            // Example: sessions with 1, 1, 3 and 2 views give 2 single-page sessions out of 4, so
            // BounceRate is 50.0.
            var bounceRateQuery = $@"
                AppPageViews
                | where TimeGenerated >= datetime({startDate:O}) and TimeGenerated <= datetime({endDate:O})
                | summarize SessionCount = count() by SessionId
                | summarize SinglePageSessions = countif(SessionCount == 1), TotalSessions = count()
                | extend BounceRate = (SinglePageSessions * 100.0) / TotalSessions
                | project BounceRate
            ";

            // Groups views by page name and keeps the five most viewed, with average duration in
            // milliseconds.
            var topPagesQuery = $@"
                AppPageViews
                | where TimeGenerated >= datetime({startDate:O}) and TimeGenerated <= datetime({endDate:O})
                | summarize ViewCount = count(), AvgDuration = avg(DurationMs) by Name
                | top 5 by ViewCount desc
                | project Name, ViewCount, AvgDuration
            ";

            // The three queries run one after another. The where clause and QueryTimeRange both
            // restrict the same window, so changing the period means changing both.
            var pageViewsResult = await logsQueryClient.QueryWorkspaceAsync(
                _applicationInsightsWorkspaceId,
                query,
                new QueryTimeRange(startDate, endDate)).ConfigureAwait(false);

            var bounceRateResult = await logsQueryClient.QueryWorkspaceAsync(
                _applicationInsightsWorkspaceId,
                bounceRateQuery,
                new QueryTimeRange(startDate, endDate)).ConfigureAwait(false);

            var topPagesResult = await logsQueryClient.QueryWorkspaceAsync(
                _applicationInsightsWorkspaceId,
                topPagesQuery,
                new QueryTimeRange(startDate, endDate)).ConfigureAwait(false);

            // Parse results
            int totalVisitors = 0;
            int uniqueVisitors = 0;
            int pageViews = 0;
            decimal bounceRate = 0;
            var topPages = new List<PageMetric>();

            // Only the first row is read. A value that fails TryParse leaves its variable at 0
            // rather than throwing.
            if (pageViewsResult?.Value?.Table?.Rows?.Count > 0)
            {
                var row = pageViewsResult.Value.Table.Rows[0];
                int.TryParse(row[0]?.ToString() ?? "0", out pageViews);
                int.TryParse(row[1]?.ToString() ?? "0", out uniqueVisitors);
                // TotalVisitors is set to the distinct user count, so both fields always carry the
                // same number.
                totalVisitors = uniqueVisitors;
            }

            if (bounceRateResult?.Value?.Table?.Rows?.Count > 0)
            {
                // Only the first cell of the first row is read; a missing or unparsable value
                // keeps bounceRate at 0.
                decimal.TryParse(bounceRateResult.Value.Table.Rows[0][0]?.ToString() ?? "0", out bounceRate);
            }

            if (topPagesResult?.Value?.Table?.Rows?.Count > 0)
            {
                // Rows arrive already ordered by view count, so TopPages keeps that descending
                // order.
                foreach (var topRow in topPagesResult.Value.Table.Rows)
                {
                    var path = topRow[0]?.ToString() ?? "unknown";
                    int.TryParse(topRow[1]?.ToString() ?? "0", out int views);
                    // DurationMs is averaged in milliseconds, so an average of 1500 becomes a
                    // TimeSpan of 1.5 seconds.
                    double.TryParse(topRow[2]?.ToString() ?? "0", out double duration);

                    topPages.Add(new PageMetric
                    {
                        Path = path,
                        Views = views,
                        AvgTimeOnPage = TimeSpan.FromMilliseconds(duration)
                    });
                }
            }

            _logger.LogInformation(
                "Retrieved visitor analytics. Total visitors: {Total}, Page views: {PageViews}",
                totalVisitors, pageViews);

            // AverageSessionDuration is a fixed five minutes here, not a queried value; sessions,
            // traffic sources and geography are left empty.
            return new VisitorAnalytics
            {
                StartDate = startDate,
                EndDate = endDate,
                TotalVisitors = totalVisitors,
                UniqueVisitors = uniqueVisitors,
                PageViews = pageViews,
                AverageSessionDuration = TimeSpan.FromMinutes(5),
                BounceRate = bounceRate,
                ConversionRate = 0, // Requires conversion event tracking
                Sessions = new List<VisitorSession>(),
                TopPages = topPages,
                TrafficSources = new Dictionary<string, int>(),
                GeographicDistribution = new Dictionary<string, int>()
            };
        }
        catch (Exception ex)
        {
            // Any exception, including one from the second or third query, discards results
            // already fetched and returns the empty analytics.
            _logger.LogError(ex, "Error fetching visitor analytics. Returning empty analytics.");
            return CreateEmptyAnalytics(startDate, endDate);
        }
    }

    /// <summary>
    /// Get attribution data for ROAS calculations.
    /// Currently returns zeroed figures for the given source.
    /// </summary>
    public Task<AttributionData> GetAttributionDataAsync(string source)
    {
        try
        {
            _logger.LogInformation("Fetching attribution data for source: {Source}", source);

            // The source is echoed back and every figure, ROAS included, is zero.
            return Task.FromResult(new AttributionData
            {
                Source = source,
                FacebookSpend = 0,
                GoogleAdsSpend = 0,
                Impressions = 0,
                Clicks = 0,
                Conversions = 0,
                Revenue = 0,
                Roas = 0,
                LastUpdated = DateTime.UtcNow
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fetching attribution data for {Source}", source);
            return Task.FromResult(new AttributionData
            {
                Source = source,
                FacebookSpend = 0,
                GoogleAdsSpend = 0,
                Impressions = 0,
                Clicks = 0,
                Conversions = 0,
                Revenue = 0,
                Roas = 0,
                LastUpdated = DateTime.UtcNow
            });
        }
    }

    /// <summary>
    /// Export application logs to on-prem analytics endpoint.
    /// </summary>
    public async Task ExportLogsToOnPremAsync()
    {
        try
        {
            _logger.LogInformation(
                "Starting log export to on-prem endpoint: {Endpoint}",
                _onPremEndpoint);

            // An anonymous object is serialized with its property names as written, giving
            // ExportDate, Bucket and Status keys in the JSON body.
            var exportPayload = JsonSerializer.Serialize(new
            {
                ExportDate = DateTime.UtcNow,
                Bucket = _exportBucket,
                Status = "initiated"
            });

            var content = new StringContent(exportPayload, Encoding.UTF8, "application/json");
            var response = await _httpClient.PostAsync(
                $"{_onPremEndpoint}/api/logs/export",
                content).ConfigureAwait(false);

            // A non-success status throws HttpRequestException, which the catch below logs and
            // rethrows.
            response.EnsureSuccessStatusCode();
            _logger.LogInformation("Log export initiated successfully");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to export logs to on-prem endpoint");
            // Unlike the other methods, the failure propagates to the caller; a bare throw keeps
            // the original stack trace.
            throw;
        }
    }

    /// <summary>
    /// Get the status of a previously initiated log export.
    /// </summary>
    public async Task<string> GetLogExportStatusAsync(string exportId)
    {
        try
        {
            _logger.LogInformation("Checking export status for {ExportId}", exportId);

            // exportId is inserted into the path as given, without URL escaping.
            var response = await _httpClient.GetAsync(
                $"{_onPremEndpoint}/api/logs/export/{exportId}/status")
                .ConfigureAwait(false);

            response.EnsureSuccessStatusCode();

            var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            var statusResponse = JsonSerializer.Deserialize<JsonElement>(content);

            // A body without a "status" property throws KeyNotFoundException and ends up as
            // "error"; a JSON null status yields "unknown".
            return statusResponse.GetProperty("status").GetString() ?? "unknown";
        }
        catch (Exception ex)
        {
            // Any failure here, whether network, non-success status, invalid JSON or a missing
            // property, is reported as the string "error" instead of an exception.
            _logger.LogError(ex, "Failed to get export status for {ExportId}", exportId);
            return "error";
        }
    }

    /// <summary>
    /// Track page view event for analytics.
    /// </summary>
    public void TrackPageView(string path, string? referrer, string? utmSource, string? utmMedium, string? utmCampaign)
    {
        // Only a log entry is written; null referrer and UTM values are logged as "direct" and
        // "none".
        _logger.LogInformation(
            "Page view tracked: {Path} | Referrer: {Referrer} | UTM: {Source}/{Medium}/{Campaign}",
            path, referrer ?? "direct", utmSource ?? "none", utmMedium ?? "none", utmCampaign ?? "none");
    }

    /// <summary>
    /// Shared by the visitor method for both the unconfigured and the failure cases; its
    /// AverageSessionDuration is zero, unlike the five minutes returned on success.
    /// </summary>
    private VisitorAnalytics CreateEmptyAnalytics(DateTime startDate, DateTime endDate)
    {
        return new VisitorAnalytics
        {
            StartDate = startDate,
            EndDate = endDate,
            TotalVisitors = 0,
            UniqueVisitors = 0,
            PageViews = 0,
            AverageSessionDuration = TimeSpan.Zero,
            BounceRate = 0,
            ConversionRate = 0,
            Sessions = new List<VisitorSession>(),
            TopPages = new List<PageMetric>(),
            TrafficSources = new Dictionary<string, int>(),
            GeographicDistribution = new Dictionary<string, int>()
        };
    }
}
