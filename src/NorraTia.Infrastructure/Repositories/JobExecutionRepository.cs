/*
 * Writes and reads JobExecutionLog rows. Every method opens its own context from the factory and
 * disposes it before returning, so no tracked state outlives a call. The list reads all go through
 * NewestAsync: it applies the caller's filter, then returns matches newest first by StartedAt,
 * capped at count. The stats method instead groups by Success in the database.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Repositories;

/// <summary>
/// Durable job execution log over the JobExecutionLogs table. Each call opens its own context
/// from the factory, because the job scheduler that records runs is a singleton.
/// </summary>
public class JobExecutionRepository(IDbContextFactory<TenantDbContext> contextFactory) : IJobExecutionRepository
{
    /// <summary>
    /// Saves at once, unlike the staged writes of BaseRepository, so the row is stored when this
    /// method returns.
    /// </summary>
    public async Task RecordExecutionAsync(JobExecutionLog execution, CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        db.JobExecutionLogs.Add(execution);
        await db.SaveChangesAsync(cancellationToken);
    }

    public Task<IReadOnlyList<JobExecutionLog>> GetExecutionsAsync(string jobName, int count = 50, CancellationToken cancellationToken = default) =>
        NewestAsync(q => q.Where(e => e.JobName == jobName), count, cancellationToken);

    public Task<IReadOnlyList<JobExecutionLog>> GetRecentExecutionsAsync(int count = 100, CancellationToken cancellationToken = default) =>
        NewestAsync(q => q, count, cancellationToken);

    public Task<IReadOnlyList<JobExecutionLog>> GetRecentFailuresAsync(int count = 50, CancellationToken cancellationToken = default) =>
        NewestAsync(q => q.Where(e => !e.Success), count, cancellationToken);

    /// <summary>
    /// Asks NewestAsync for one row, so the result is the most recent successful run of the job, or
    /// null if none exists.
    /// </summary>
    public async Task<JobExecutionLog?> GetLastSuccessfulExecutionAsync(string jobName, CancellationToken cancellationToken = default) =>
        (await NewestAsync(q => q.Where(e => e.JobName == jobName && e.Success), 1, cancellationToken)).FirstOrDefault();

    /// <summary>
    /// since is inclusive: a run that started exactly at since is counted.
    /// </summary>
    public async Task<(int Success, int Failed)> GetExecutionStatsAsync(string jobName, DateTime since, CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        var counts = await db.JobExecutionLogs
            .Where(e => e.JobName == jobName && e.StartedAt >= since)
            .GroupBy(e => e.Success)
            .Select(g => new { Success = g.Key, Count = g.Count() })
            .ToListAsync(cancellationToken);
        // counts has at most one row for true and one for false. Example: 7 successes and 2
        // failures give (7, 2); a missing group sums to 0, so a job with no runs gives (0, 0).
        return (counts.Where(c => c.Success).Sum(c => c.Count), counts.Where(c => !c.Success).Sum(c => c.Count));
    }

    /// <summary>
    /// The filter runs before OrderByDescending and Take, so count limits only matching rows. Reads
    /// are no-tracking because the context is disposed at the end of the call.
    /// </summary>
    private async Task<IReadOnlyList<JobExecutionLog>> NewestAsync(
        Func<IQueryable<JobExecutionLog>, IQueryable<JobExecutionLog>> filter, int count, CancellationToken cancellationToken)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        return await filter(db.JobExecutionLogs.AsNoTracking())
            .OrderByDescending(e => e.StartedAt)
            .Take(count)
            .ToListAsync(cancellationToken);
    }
}
