using NorraTia.Application.Jobs;

namespace NorraTia.Infrastructure.Scheduling;

/// <summary>
/// No-op <see cref="IJobProgressStore"/> substituted when Redis is not configured:
/// reporting progress is free, reading it reports "nothing published".
/// Keeps jobs that report progress fully runnable without Redis.
/// </summary>
public sealed class NullJobProgressStore : IJobProgressStore
{
    /// <summary>
    /// Accepts and drops every report, so jobs need no null checks.
    /// </summary>
    public Task SetAsync(string jobName, string summary, string? detailJson = null, string? executionId = null,
        CancellationToken cancellationToken = default) => Task.CompletedTask;

    /// <summary>
    /// Always null, which matches "nothing reported" in GetJobProgressAsync.
    /// </summary>
    public Task<JobProgress?> GetAsync(string jobName, CancellationToken cancellationToken = default) =>
        Task.FromResult<JobProgress?>(null);

    public Task ClearAsync(string jobName, CancellationToken cancellationToken = default) => Task.CompletedTask;
}
