/*
 * Runs on a schedule and brings every Active or Paused campaign up to date from the advertising
 * platforms connected to its organization. For each campaign and each Connected platform
 * connection in its organization, it first asks the campaign service to import from that
 * connection. It then pulls roughly the last 30 days of metrics from the matching connector and
 * writes them onto both the per-platform record and the campaign itself. Campaigns with a positive
 * lifetime budget are then checked against their newest stored metrics row for high spend. All
 * entity changes stay tracked in one context and are saved by a single SaveChangesAsync after the
 * loop, and meters report the run's totals.
 */
using System.Diagnostics;
using System.Diagnostics.Metrics;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces.Dpp;

namespace NorraTia.Application.Jobs.Dpp;

/// <summary>
/// Background job that synchronizes campaign status and metrics with advertising platforms.
/// </summary>
public class DppCampaignSyncJob : IScheduledJob
{
    /// <summary>
    /// Compared with &gt;= against spend divided by lifetime budget: spend 800 on a budget of 1000
    /// gives 0.80 and alerts, while 799 gives 0.799 and does not.
    /// </summary>
    private const decimal BudgetAlertThreshold = 0.80m; // 80% threshold

    private readonly IApplicationDbContext _dbContext;
    private readonly IDppCampaignService _campaignService;
    private readonly IMetaConnector _metaConnector;
    private readonly IGoogleConnector _googleConnector;
    private readonly IRedditConnector _redditConnector;
    private readonly ILogger<DppCampaignSyncJob> _logger;

    private readonly Counter<int> _campaignsSynced;
    /// <summary>
    /// Incremented once for each campaign that fails, and once more when the whole run fails, so it
    /// mixes both kinds of error.
    /// </summary>
    private readonly Counter<int> _syncErrors;
    private readonly Counter<int> _budgetAlerts;
    private readonly Histogram<double> _executionDuration;

    public string JobName => "dpp-campaign-sync";
    /// <summary>
    /// Fires at minutes 0 and 30 of every hour, which gives the 15-minute ExpectedDuration half the
    /// gap between runs.
    /// </summary>
    public string CronExpression => "*/30 * * * *"; // Every 30 minutes
    public TimeSpan? Interval => null;
    public TimeSpan ExpectedDuration => TimeSpan.FromMinutes(15);
    public bool IsEnabled => true;
    public string Description => "Syncs campaign status and budget with Meta, Google, and Reddit";

    public DppCampaignSyncJob(
        IApplicationDbContext dbContext,
        IDppCampaignService campaignService,
        IMetaConnector metaConnector,
        IGoogleConnector googleConnector,
        IRedditConnector redditConnector,
        IMeterFactory meterFactory,
        ILogger<DppCampaignSyncJob> logger)
    {
        _dbContext = dbContext;
        _campaignService = campaignService;
        _metaConnector = metaConnector;
        _googleConnector = googleConnector;
        _redditConnector = redditConnector;
        _logger = logger;

        // Every instrument comes from this one meter and is created once per job instance, not
        // once per run.
        var meter = meterFactory.Create("NorraTia.Jobs.Dpp");
        _campaignsSynced = meter.CreateCounter<int>("dpp.campaign.sync.count", "campaigns", "Number of campaigns synced");
        _syncErrors = meter.CreateCounter<int>("dpp.campaign.sync.errors", "errors", "Number of campaign sync errors");
        _budgetAlerts = meter.CreateCounter<int>("dpp.campaign.budget.alerts", "alerts", "Number of budget alerts triggered");
        _executionDuration = meter.CreateHistogram<double>("dpp.campaign.sync.duration", "ms", "Campaign sync job execution duration");
    }

    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        // Activity.Current?.Source yields null when there is no ambient activity, and
        // StartActivity yields null when nothing listens. In those cases activity is null and the
        // later SetStatus calls do nothing.
        using var activity = Activity.Current?.Source.StartActivity("DppCampaignSync", ActivityKind.Internal);
        var sw = Stopwatch.StartNew();

        try
        {
            _logger.LogInformation("Starting DPP campaign sync job");

            // campaignsSynced counts campaign-connection pairs, not campaigns: a campaign whose
            // organization has Meta and Google connected adds 2.
            var campaignsSynced = 0;
            var errors = 0;
            var budgetAlerts = 0;

            // Get campaigns that need syncing (active campaigns)
            var activeCampaigns = await _dbContext.DppCampaigns
                .Include(c => c.Platforms)
                .Where(c => c.Status == Domain.Enums.DppCampaignStatus.Active ||
                           c.Status == Domain.Enums.DppCampaignStatus.Paused)
                .ToListAsync(cancellationToken);

            // The connection query that follows loads Connected connections for all organizations
            // once. Each campaign then filters them in memory by OrganizationId.
            _logger.LogInformation("Found {Count} campaigns to sync", activeCampaigns.Count);

            // Get platform connections
            var platformConnections = await _dbContext.DppPlatformConnections
                .Where(pc => pc.Status == Domain.Enums.ConnectionStatus.Connected)
                .ToListAsync(cancellationToken);

            foreach (var campaign in activeCampaigns)
            {
                // This check sits outside the per-campaign try, so cancellation between campaigns
                // reaches the outer OperationCanceledException handler instead of being counted as
                // an error.
                cancellationToken.ThrowIfCancellationRequested();

                // A failure here affects only this campaign. The loop moves on, and any changes
                // already made to tracked entities before the throw are still saved at the end.
                try
                {
                    // Sync with each connected platform
                    foreach (var connection in platformConnections.Where(pc => pc.OrganizationId == campaign.OrganizationId))
                    {
                        // The pair is counted only after the import and metric sync return. Metric
                        // failures are caught inside the helpers, so they still count as synced.
                        await SyncCampaignWithPlatformAsync(campaign, connection, cancellationToken);
                        campaignsSynced++;
                    }

                    // Check for budget alerts
                    if (campaign.LifetimeBudget.HasValue && campaign.LifetimeBudget > 0)
                    {
                        // This query reads from the database. It sees rows stored by earlier runs,
                        // not metrics entities added in this run and not yet saved.
                        var latestMetrics = await _dbContext.DppCampaignMetrics
                            .Where(m => m.CampaignId == campaign.Id)
                            .OrderByDescending(m => m.RecordedAt)
                            .FirstOrDefaultAsync(cancellationToken);

                        // The positive-budget check above keeps the division from being by zero. A
                        // campaign with no metrics row raises no alert. The alert is only logged
                        // and counted, and nothing is persisted.
                        if (latestMetrics != null && latestMetrics.Spend / campaign.LifetimeBudget.Value >= BudgetAlertThreshold)
                        {
                            budgetAlerts++;
                            _logger.LogWarning(
                                "Budget alert for campaign {CampaignId}: approaching limit",
                                campaign.Id);
                        }
                    }
                }
                catch (Exception ex)
                {
                    errors++;
                    _syncErrors.Add(1);
                    _logger.LogError(ex, "Failed to sync campaign {CampaignId}", campaign.Id);
                }
            }

            // One save covers the whole run. If it throws, the fatal handler below runs and no
            // change from this run is persisted.
            await _dbContext.SaveChangesAsync(cancellationToken);

            // These counters are added once per run, with 0 when nothing happened.
            _campaignsSynced.Add(campaignsSynced);
            _budgetAlerts.Add(budgetAlerts);
            // The duration is recorded on the success, cancellation and fatal paths alike.
            _executionDuration.Record(sw.Elapsed.TotalMilliseconds);

            activity?.SetStatus(ActivityStatusCode.Ok);
            _logger.LogInformation(
                "DPP campaign sync completed: CampaignsSynced={CampaignsSynced}, BudgetAlerts={BudgetAlerts}, Errors={Errors}",
                campaignsSynced, budgetAlerts, errors);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The filter matches only when this job's own token was cancelled. The activity status
            // is left unset, and the exception is rethrown to the scheduler.
            _executionDuration.Record(sw.Elapsed.TotalMilliseconds);
            _logger.LogWarning("DPP campaign sync job cancelled");
            throw;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // An OperationCanceledException not caused by this token matches neither handler. It
            // leaves the method without being logged and without a duration being recorded.
            _syncErrors.Add(1);
            _executionDuration.Record(sw.Elapsed.TotalMilliseconds);
            activity?.SetStatus(ActivityStatusCode.Error, ex.Message);
            _logger.LogError(ex, "Fatal error in DPP campaign sync job");
            throw;
        }
    }

    /// <summary>
    /// Import takes only the connection id, so a connection shared by several campaigns of one
    /// organization is imported once for each of those campaigns. A platform value outside the
    /// three cases gets the import only, with no metric sync.
    /// </summary>
    private async Task SyncCampaignWithPlatformAsync(
        Domain.Entities.Dpp.DppCampaign campaign,
        Domain.Entities.Dpp.DppPlatformConnection connection,
        CancellationToken ct)
    {
        var result = await _campaignService.ImportFromPlatformAsync(connection.Id, ct);

        _logger.LogDebug("Synced {Platform} for org {OrgId}: {Imported} imported, {Updated} updated",
            connection.Platform, campaign.OrganizationId, result.CampaignsImported, result.CampaignsUpdated);

        // Platform-specific metric syncing
        switch (connection.Platform)
        {
            case Domain.Enums.DppPlatform.Meta:
                await SyncMetaMetricsAsync(campaign, connection, ct);
                break;
            case Domain.Enums.DppPlatform.Google:
                await SyncGoogleMetricsAsync(campaign, connection, ct);
                break;
            case Domain.Enums.DppPlatform.Reddit:
                await SyncRedditMetricsAsync(campaign, connection, ct);
                break;
        }
    }

    private async Task SyncMetaMetricsAsync(
        Domain.Entities.Dpp.DppCampaign campaign,
        Domain.Entities.Dpp.DppPlatformConnection connection,
        CancellationToken ct)
    {
        // The platform link is matched by connection id. A campaign with no link for this
        // connection, or no external id, returns quietly and writes no metrics.
        var platformCampaign = campaign.Platforms.FirstOrDefault(p => p.ConnectionId == connection.Id);
        if (platformCampaign?.ExternalCampaignId == null) return;

        try
        {
            // Meta is given a last-30-days preset, while Google and Reddit are given an explicit
            // UTC date window.
            var insights = await _metaConnector.GetInsightsAsync(connection.Id, platformCampaign.ExternalCampaignId,
                new MetaInsightsRequest { DatePreset = MetaDatePreset.Last30Days }, ct);

            // The same four values go to the per-platform record and to the campaign aggregate.
            // How they combine is decided by the entity methods.
            platformCampaign.UpdateMetrics(insights.Impressions, insights.Clicks, insights.Spend, insights.Conversions);
            campaign.UpdateAggregatedMetrics(insights.Impressions, insights.Clicks, insights.Spend, insights.Conversions);

            _logger.LogDebug("Synced Meta metrics for campaign {CampaignId}", campaign.Id);
        }
        catch (Exception ex)
        {
            // The error is stored on the platform record and swallowed, so the caller neither
            // counts this as a campaign error nor stops.
            platformCampaign.RecordSyncError(ex.Message);
            _logger.LogWarning(ex, "Failed to sync Meta metrics for campaign {CampaignId}", campaign.Id);
        }
    }

    private async Task SyncGoogleMetricsAsync(
        Domain.Entities.Dpp.DppCampaign campaign,
        Domain.Entities.Dpp.DppPlatformConnection connection,
        CancellationToken ct)
    {
        var platformCampaign = campaign.Platforms.FirstOrDefault(p => p.ConnectionId == connection.Id);
        if (platformCampaign?.ExternalCampaignId == null) return;

        try
        {
            // UtcNow is read twice, so the window spans 30 days ending at about the moment of the
            // call.
            var startDate = DateTime.UtcNow.AddDays(-30);
            var endDate = DateTime.UtcNow;

            var metrics = await _googleConnector.GetMetricsAsync(connection.Id, platformCampaign.ExternalCampaignId,
                new GoogleMetricsRequest { StartDate = startDate, EndDate = endDate }, ct);

            // Google reports Cost, which is passed in the spend position.
            platformCampaign.UpdateMetrics(metrics.Impressions, metrics.Clicks, metrics.Cost, metrics.Conversions);
            campaign.UpdateAggregatedMetrics(metrics.Impressions, metrics.Clicks, metrics.Cost, metrics.Conversions);

            _logger.LogDebug("Synced Google metrics for campaign {CampaignId}", campaign.Id);
        }
        catch (Exception ex)
        {
            platformCampaign.RecordSyncError(ex.Message);
            _logger.LogWarning(ex, "Failed to sync Google metrics for campaign {CampaignId}", campaign.Id);
        }
    }

    private async Task SyncRedditMetricsAsync(
        Domain.Entities.Dpp.DppCampaign campaign,
        Domain.Entities.Dpp.DppPlatformConnection connection,
        CancellationToken ct)
    {
        var platformCampaign = campaign.Platforms.FirstOrDefault(p => p.ConnectionId == connection.Id);
        if (platformCampaign?.ExternalCampaignId == null) return;

        try
        {
            // Same 30-day UTC window as the Google sync.
            var startDate = DateTime.UtcNow.AddDays(-30);
            var endDate = DateTime.UtcNow;

            var metrics = await _redditConnector.GetMetricsAsync(connection.Id, platformCampaign.ExternalCampaignId,
                new RedditMetricsRequest { StartDate = startDate, EndDate = endDate }, ct);

            platformCampaign.UpdateMetrics(metrics.Impressions, metrics.Clicks, metrics.Spend, metrics.Conversions);
            campaign.UpdateAggregatedMetrics(metrics.Impressions, metrics.Clicks, metrics.Spend, metrics.Conversions);

            _logger.LogDebug("Synced Reddit metrics for campaign {CampaignId}", campaign.Id);
        }
        catch (Exception ex)
        {
            // As with the other platforms, the message is recorded on the link and the failure
            // does not reach the per-campaign error count.
            platformCampaign.RecordSyncError(ex.Message);
            _logger.LogWarning(ex, "Failed to sync Reddit metrics for campaign {CampaignId}", campaign.Id);
        }
    }
}
