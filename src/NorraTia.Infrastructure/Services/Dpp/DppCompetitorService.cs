/*
 * Manages an organization's tracked competitors, their social platform accounts and the metric
 * snapshots stored for those accounts, all through one tenant database context. Competitors and
 * accounts are created directly, but removal only flips them inactive, and the competitor list and
 * benchmark filter on that flag. Sync calls append one snapshot row per account and stamp the
 * account, while the benchmark reads back only the newest snapshot of each active account and
 * averages them. Each write method saves before returning, so callers need no separate commit
 * step.
 */
using NorraTia.Application.DTOs.Dpp;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces.Dpp;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services.Dpp;

public class DppCompetitorService : IDppCompetitorService
{
    /// <summary>
    /// All methods share this context, so entities loaded or added by one call stay tracked for
    /// later calls on the same instance.
    /// </summary>
    private readonly TenantDbContext _context;
    private readonly ILogger<DppCompetitorService> _logger;

    public DppCompetitorService(TenantDbContext context, ILogger<DppCompetitorService> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Only active competitors are returned, sorted by name. The account include is unfiltered, so
    /// deactivated accounts come back with them.
    /// </summary>
    public async Task<List<DppCompetitor>> GetCompetitorsAsync(Guid organizationId, CancellationToken cancellationToken = default)
    {
        return await _context.DppCompetitors
            .Include(c => c.Accounts)
            .Where(c => c.OrganizationId == organizationId && c.IsActive)
            .OrderBy(c => c.Name)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Adds and saves in one step, then returns the same tracked entity that was added.
    /// </summary>
    public async Task<DppCompetitor> CreateCompetitorAsync(
        Guid organizationId, string name, string? website = null, string? notes = null,
        CancellationToken cancellationToken = default)
    {
        var competitor = DppCompetitor.Create(organizationId, name, website, notes);
        _context.DppCompetitors.Add(competitor);
        await _context.SaveChangesAsync(cancellationToken);
        _logger.LogInformation("Created competitor {Name} for org {OrgId}", name, organizationId);
        return competitor;
    }

    /// <summary>
    /// Lookup is by key alone, so a deactivated competitor, or one belonging to another
    /// organization, is still found and updated.
    /// </summary>
    public async Task<DppCompetitor> UpdateCompetitorAsync(
        Guid competitorId, string? name, string? website, string? logoUrl, string? notes,
        CancellationToken cancellationToken = default)
    {
        // Unlike delete, a missing competitor here throws instead of being ignored.
        var competitor = await _context.DppCompetitors.FindAsync(new object[] { competitorId }, cancellationToken)
                         ?? throw new InvalidOperationException($"Competitor {competitorId} not found");

        competitor.Update(name, website, logoUrl, notes);
        await _context.SaveChangesAsync(cancellationToken);
        return competitor;
    }

    public async Task DeleteCompetitorAsync(Guid competitorId, CancellationToken cancellationToken = default)
    {
        // Removal only deactivates, keeping accounts and metric history; a missing id is silently
        // ignored.
        var competitor = await _context.DppCompetitors.FindAsync(new object[] { competitorId }, cancellationToken);
        if (competitor is not null)
        {
            competitor.Deactivate();
            await _context.SaveChangesAsync(cancellationToken);
        }
    }

    /// <summary>
    /// The competitor id goes straight to the entity factory; this method does not load or check
    /// the competitor first.
    /// </summary>
    public async Task<DppCompetitorAccount> AddAccountAsync(
        Guid competitorId, DppPlatform platform, string handle, string? profileUrl = null,
        CancellationToken cancellationToken = default)
    {
        var account = DppCompetitorAccount.Create(competitorId, platform, handle, profileUrl);
        _context.DppCompetitorAccounts.Add(account);
        await _context.SaveChangesAsync(cancellationToken);
        _logger.LogInformation("Added {Platform} account @{Handle} to competitor {CompetitorId}",
            platform, handle, competitorId);
        return account;
    }

    /// <summary>
    /// Works like competitor removal: the account is only deactivated, and an unknown id is ignored
    /// without error.
    /// </summary>
    public async Task RemoveAccountAsync(Guid accountId, CancellationToken cancellationToken = default)
    {
        var account = await _context.DppCompetitorAccounts.FindAsync(new object[] { accountId }, cancellationToken);
        if (account is not null)
        {
            account.Deactivate();
            await _context.SaveChangesAsync(cancellationToken);
        }
    }

    public async Task<CompetitorBenchmark> GetBenchmarkAsync(
        Guid organizationId, CancellationToken cancellationToken = default)
    {
        // The filtered include loads at most one metric per account, the newest by RecordedAt, so
        // FirstOrDefault below yields the latest snapshot.
        var competitors = await _context.DppCompetitors
            .Include(c => c.Accounts)
            .ThenInclude(a => a.Metrics.OrderByDescending(m => m.RecordedAt).Take(1))
            .Where(c => c.OrganizationId == organizationId && c.IsActive)
            .ToListAsync(cancellationToken);

        var comparisons = new List<CompetitorComparison>();

        foreach (var competitor in competitors)
        {
            // Deactivated accounts are skipped even though their competitor is active; accounts
            // without any snapshot add no comparison row.
            foreach (var account in competitor.Accounts.Where(a => a.IsActive))
            {
                var latestMetric = account.Metrics.FirstOrDefault();
                if (latestMetric is null) continue;

                // Missing snapshot values become zero, so they pull the averages down instead of
                // being left out.
                comparisons.Add(new CompetitorComparison
                {
                    CompetitorId = competitor.Id,
                    CompetitorName = competitor.Name,
                    Platform = account.Platform,
                    FollowerCount = latestMetric.FollowerCount ?? 0,
                    EngagementRate = latestMetric.EngagementRate ?? 0m,
                    PostsThisPeriod = latestMetric.PostsThisPeriod ?? 0,
                    FollowerGrowth = latestMetric.FollowerGrowth ?? 0,
                    FollowerGrowthRate = latestMetric.FollowerGrowthRate ?? 0m
                });
            }
        }

        // Averages run over comparison rows, not competitors, so a competitor with two platform
        // accounts counts twice. TotalCompetitors counts every active competitor, including those
        // with no row. Engagement is averaged as double and cast back to decimal. The int cast
        // truncates the follower average: counts of 100 and 151 give 125.5, which becomes 125.
        return new CompetitorBenchmark
        {
            YourEngagementRate = 0m,
            AvgCompetitorEngagementRate = comparisons.Any() ? (decimal)comparisons.Average(c => (double)c.EngagementRate) : 0m,
            YourFollowers = 0,
            AvgCompetitorFollowers = comparisons.Any() ? (int)comparisons.Average(c => c.FollowerCount) : 0,
            YourPostFrequency = 0m,
            AvgCompetitorPostFrequency = comparisons.Any() ? (decimal)comparisons.Average(c => c.PostsThisPeriod) : 0m,
            Ranking = 1,
            TotalCompetitors = competitors.Count,
            Comparisons = comparisons
        };
    }

    /// <summary>
    /// There is no active-flag filter, so the history of a deactivated account stays readable.
    /// </summary>
    public async Task<List<DppCompetitorMetrics>> GetMetricsHistoryAsync(
        Guid accountId, DateTime? since = null, DateTime? until = null,
        CancellationToken cancellationToken = default)
    {
        var query = _context.DppCompetitorMetrics
            .Where(m => m.CompetitorAccountId == accountId);

        if (since.HasValue)
            query = query.Where(m => m.RecordedAt >= since.Value);
        if (until.HasValue)
            query = query.Where(m => m.RecordedAt <= until.Value);

        // Both bounds are inclusive; a null bound leaves that side open. Newest snapshots come
        // first.
        return await query.OrderByDescending(m => m.RecordedAt).ToListAsync(cancellationToken);
    }

    /// <summary>
    /// An unknown account id throws here, unlike RemoveAccountAsync. FindAsync returns an instance
    /// the context already tracks, so during a bulk sync it reuses the account loaded by the list
    /// query and skips a second fetch.
    /// </summary>
    public async Task SyncAccountMetricsAsync(Guid accountId, CancellationToken cancellationToken = default)
    {
        var account = await _context.DppCompetitorAccounts.FindAsync(new object[] { accountId }, cancellationToken)
                      ?? throw new InvalidOperationException($"Account {accountId} not found");

        // The snapshot is created from the account id alone, so each call adds a new row; calling
        // twice records two snapshots.
        var metrics = DppCompetitorMetrics.Create(accountId);
        _context.DppCompetitorMetrics.Add(metrics);

        // The new snapshot and the account's sync mark are written in one SaveChanges, so both are
        // stored or neither is.
        account.RecordSync();
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Synced metrics for competitor account {AccountId}", accountId);
    }

    public async Task SyncAllCompetitorsAsync(Guid organizationId, CancellationToken cancellationToken = default)
    {
        // Accounts are filtered by their own active flag and by their competitor's organization,
        // but not by the competitor's active flag. Active accounts of a deactivated competitor
        // therefore still sync. Each account is saved separately, so accounts that synced earlier
        // stay stored when a later one fails.
        var accounts = await _context.DppCompetitorAccounts
            .Include(a => a.Competitor)
            .Where(a => a.Competitor.OrganizationId == organizationId && a.IsActive)
            .ToListAsync(cancellationToken);

        foreach (var account in accounts)
        {
            try
            {
                // Every sync shares this context, so entities left pending by a failed
                // SaveChanges are cleared before the next account is synced.
                await SyncAccountMetricsAsync(account.Id, cancellationToken);
            }
            catch (Exception ex)
            {
                // A failing account is logged and skipped so the remaining accounts still sync; no
                // exception reaches the caller.
                _logger.LogError(ex, "Failed to sync metrics for account {AccountId}", account.Id);
                _context.ChangeTracker.Clear();
            }
        }
    }
}
