/*
 * Pulls today's per-campaign performance figures from Meta, Google and Reddit and upserts one
 * metrics row per campaign, platform and UTC day. ExecuteAsync loads active campaigns with their
 * platform links and all connected platform connections, then pairs each campaign with those
 * connections of its organization that carry an external campaign id. Each pair goes through
 * FetchPlatformMetricsAsync to a per-platform fetcher, which maps the connector response into
 * PlatformMetrics. Inserts and updates are all tracked in one context and written by a single
 * SaveChangesAsync at the end. A failure on one pair is counted and logged and the loop continues,
 * while a failure in loading or saving aborts the run and is rethrown.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.Metrics;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces.Dpp;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Jobs.Dpp;

/// <summary>
/// Scheduled job that syncs performance metrics from advertising platforms.
/// Runs every 6 hours to keep campaign metrics up to date.
/// </summary>
public class DppMetricsSyncJob : IScheduledJob
{
    /// <summary>
    /// One context serves the whole run, so every row added or changed in the loop stays tracked
    /// until the final save.
    /// </summary>
    private readonly IApplicationDbContext _dbContext;
    private readonly IMetaConnector _metaConnector;
    private readonly IGoogleConnector _googleConnector;
    private readonly IRedditConnector _redditConnector;
    private readonly ILogger<DppMetricsSyncJob> _logger;

    // Observability metrics
    private readonly Counter<int> _metricsRecordsSynced;
    /// <summary>
    /// Incremented once per failed campaign/platform pair, and once more if the whole run fails.
    /// </summary>
    private readonly Counter<int> _syncErrors;
    /// <summary>
    /// Elapsed milliseconds are recorded on the success, cancellation and fatal-error paths alike.
    /// </summary>
    private readonly Histogram<double> _executionDuration;

    public string JobName => "dpp-metrics-sync";
    /// <summary>
    /// Minute 0 of every sixth hour, i.e. at 00:00, 06:00, 12:00 and 18:00.
    /// </summary>
    public string CronExpression => "0 */6 * * *"; // Every 6 hours
    public TimeSpan? Interval => null;
    public TimeSpan ExpectedDuration => TimeSpan.FromMinutes(30);
    public bool IsEnabled => true;
    public string Description => "Syncs performance metrics from Meta, Google, and Reddit platforms";

    public DppMetricsSyncJob(
        IApplicationDbContext dbContext,
        IMetaConnector metaConnector,
        IGoogleConnector googleConnector,
        IRedditConnector redditConnector,
        IMeterFactory meterFactory,
        ILogger<DppMetricsSyncJob> logger)
    {
        _dbContext = dbContext;
        _metaConnector = metaConnector;
        _googleConnector = googleConnector;
        _redditConnector = redditConnector;
        _logger = logger;

        // Initialize metrics
        var meter = meterFactory.Create("NorraTia.Jobs.Dpp");
        _metricsRecordsSynced = meter.CreateCounter<int>("dpp.metrics.records.synced", "records", "Number of metrics records synced from platforms");
        _syncErrors = meter.CreateCounter<int>("dpp.metrics.sync.errors", "errors", "Number of metrics sync errors");
        _executionDuration = meter.CreateHistogram<double>("dpp.metrics.sync.duration", "ms", "Metrics sync job execution duration");
    }

    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        // Distributed tracing span
        using var activity = Activity.Current?.Source.StartActivity("DppMetricsSync", ActivityKind.Internal);
        var stopwatch = Stopwatch.StartNew();
        // Counts pairs whose fetch returned figures, whether the row was inserted or updated.
        var recordsSynced = 0;
        var errors = 0;

        _logger.LogInformation("Starting DPP metrics sync job");

        try
        {
            // Get all active campaigns
            var activeCampaigns = await _dbContext.DppCampaigns
                .Include(c => c.Platforms)
                .Where(c => c.Status == DppCampaignStatus.Active)
                .ToListAsync(cancellationToken);

            _logger.LogInformation("Found {Count} active campaigns for metrics sync", activeCampaigns.Count);

            // Get all active platform connections
            var activeConnections = await _dbContext.DppPlatformConnections
                .Where(pc => pc.Status == ConnectionStatus.Connected)
                .ToListAsync(cancellationToken);

            // Taken once, so every row written in this run is keyed to the same UTC day even if
            // the run crosses midnight.
            var today = DateTime.UtcNow.Date;

            foreach (var campaign in activeCampaigns)
            {
                // Cancellation is checked before each campaign.
                cancellationToken.ThrowIfCancellationRequested();

                // Only connections the campaign runs on with an external campaign id are fetched,
                // and each fetch asks for that campaign's own figures, not the account's.
                var campaignConnections = activeConnections
                    .Where(pc => pc.OrganizationId == campaign.OrganizationId)
                    .Select(pc => (Connection: pc, ExternalCampaignId: campaign.Platforms
                        .FirstOrDefault(p => p.ConnectionId == pc.Id && p.ExternalCampaignId != null)?.ExternalCampaignId))
                    .Where(c => c.ExternalCampaignId != null);

                // Example: a campaign in organization A has a Meta link with external id "123" and
                // a Google link with no id; with Meta and Google connections in A and a Reddit one
                // in B, only the Meta pair is fetched. If two links share a connection, the first
                // with an id is used.
                foreach (var (connection, externalCampaignId) in campaignConnections)
                {
                    try
                    {
                        // The filter above already dropped null ids, so the null-forgiving
                        // operator holds.
                        var metrics = await FetchPlatformMetricsAsync(connection, externalCampaignId!, cancellationToken);
                        // Null comes back for platforms other than the three handled; such pairs
                        // are skipped and not counted.
                        if (metrics != null)
                        {
                            // Check if metrics already exist for today
                            var existing = await _dbContext.DppCampaignMetrics
                                .FirstOrDefaultAsync(m =>
                                    m.CampaignId == campaign.Id &&
                                    m.Platform == connection.Platform &&
                                    m.RecordedAt.Date == today,
                                    cancellationToken);

                            // With the job running four times a day, later runs overwrite the
                            // day's row in place instead of adding rows.
                            if (existing == null)
                            {
                                // The row covers midnight UTC to the next midnight.
                                var newMetrics = DppCampaignMetrics.Create(
                                    campaign.Id,
                                    connection.Platform,
                                    today,
                                    today.AddDays(1));

                                newMetrics.SetCoreMetrics(
                                    metrics.Impressions,
                                    metrics.Reach,
                                    metrics.Clicks,
                                    metrics.Spend,
                                    metrics.Conversions);

                                _dbContext.DppCampaignMetrics.Add(newMetrics);
                            }
                            else
                            {
                                existing.SetCoreMetrics(
                                    metrics.Impressions,
                                    metrics.Reach,
                                    metrics.Clicks,
                                    metrics.Spend,
                                    metrics.Conversions);
                            }

                            // Counted once per pair, inserted or updated.
                            recordsSynced++;
                        }
                    }
                    catch (Exception ex)
                    {
                        // The local count goes to the summary log, while the counter is emitted
                        // for each failure.
                        errors++;
                        _syncErrors.Add(1);
                        _logger.LogError(ex, "Failed to sync metrics for campaign {CampaignId} on {Platform}",
                            campaign.Id, connection.Platform);
                    }
                }
            }

            // One save for the whole run; if it throws, none of this run's changes are written and
            // the fatal handler runs.
            await _dbContext.SaveChangesAsync(cancellationToken);

            // Added only after a successful save, so failed runs report no synced records.
            _metricsRecordsSynced.Add(recordsSynced);
            _executionDuration.Record(stopwatch.Elapsed.TotalMilliseconds);
            activity?.SetStatus(ActivityStatusCode.Ok);
            _logger.LogInformation("DPP metrics sync completed: RecordsSynced={RecordsSynced}, Errors={Errors}",
                recordsSynced, errors);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Cancellation records duration only: no error count and no activity status, then it
            // rethrows.
            _executionDuration.Record(stopwatch.Elapsed.TotalMilliseconds);
            _logger.LogWarning("DPP metrics sync job cancelled");
            throw;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // An OperationCanceledException raised while the job's token is not cancelled matches
            // neither handler and propagates without metrics or logging.
            _syncErrors.Add(1);
            _executionDuration.Record(stopwatch.Elapsed.TotalMilliseconds);
            activity?.SetStatus(ActivityStatusCode.Error, ex.Message);
            _logger.LogError(ex, "Fatal error in DPP metrics sync job");
            throw;
        }
    }

    private async Task<PlatformMetrics?> FetchPlatformMetricsAsync(
        DppPlatformConnection connection,
        string externalCampaignId,
        CancellationToken ct)
    {
        // Dispatches on the connection's platform; any other value yields null, which the caller
        // skips.
        return connection.Platform switch
        {
            DppPlatform.Meta => await FetchMetaMetricsAsync(connection, externalCampaignId, ct),
            DppPlatform.Google => await FetchGoogleMetricsAsync(connection, externalCampaignId, ct),
            DppPlatform.Reddit => await FetchRedditMetricsAsync(connection, externalCampaignId, ct),
            _ => null
        };
    }

    private async Task<PlatformMetrics?> FetchMetaMetricsAsync(
        DppPlatformConnection connection,
        string externalCampaignId,
        CancellationToken ct)
    {
        // Meta is asked through a date preset instead of the explicit UTC range the other two
        // fetchers build.
        var request = new MetaInsightsRequest
        {
            DatePreset = MetaDatePreset.Today,
            Fields = ["impressions", "clicks", "spend", "reach", "actions"]
        };

        var response = await _metaConnector.GetInsightsAsync(
            connection.Id,
            externalCampaignId,
            request,
            ct);

        // Meta is the only platform here whose response supplies reach.
        return new PlatformMetrics
        {
            Impressions = response.Impressions,
            Clicks = response.Clicks,
            Spend = response.Spend,
            Conversions = response.Conversions,
            Reach = response.Reach
        };
    }

    private async Task<PlatformMetrics?> FetchGoogleMetricsAsync(
        DppPlatformConnection connection,
        string externalCampaignId,
        CancellationToken ct)
    {
        // Computed again here, so near midnight it can differ from the day key used by
        // ExecuteAsync.
        var today = DateTime.UtcNow.Date;
        var request = new GoogleMetricsRequest
        {
            StartDate = today,
            EndDate = today.AddDays(1)
        };

        var response = await _googleConnector.GetMetricsAsync(
            connection.Id,
            externalCampaignId,
            request,
            ct);

        return new PlatformMetrics
        {
            Impressions = response.Impressions,
            Clicks = response.Clicks,
            Spend = response.Cost,
            Conversions = response.Conversions,
            Reach = 0
        };
    }

    private async Task<PlatformMetrics?> FetchRedditMetricsAsync(
        DppPlatformConnection connection,
        string externalCampaignId,
        CancellationToken ct)
    {
        var today = DateTime.UtcNow.Date;
        // Daily granularity over the same one-day UTC window as Google.
        var request = new RedditMetricsRequest
        {
            StartDate = today,
            EndDate = today.AddDays(1),
            Granularity = "DAY"
        };

        var response = await _redditConnector.GetMetricsAsync(
            connection.Id,
            externalCampaignId,
            request,
            ct);

        return new PlatformMetrics
        {
            Impressions = response.Impressions,
            Clicks = response.Clicks,
            Spend = response.Spend,
            Conversions = response.Conversions,
            Reach = 0
        };
    }

    /// <summary>
    /// The common shape all three fetchers map into before the figures are passed to
    /// SetCoreMetrics.
    /// </summary>
    private class PlatformMetrics
    {
        public long Impressions { get; set; }
        public long Clicks { get; set; }
        public decimal Spend { get; set; }
        public int Conversions { get; set; }
        public long Reach { get; set; }
    }
}
