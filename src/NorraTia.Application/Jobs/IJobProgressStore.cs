namespace NorraTia.Application.Jobs;

/// <summary>
/// Durable store for the latest output snapshot of each scheduled job.
/// </summary>
public interface IJobProgressStore
{
    /// <summary>
    /// Records the latest summary and optional detail JSON for a job.
    /// </summary>
    Task SetAsync(
        string jobName,
        string summary,
        string? detailJson = null,
        string? executionId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the latest recorded output for a job.
    /// </summary>
    Task<JobProgress?> GetAsync(string jobName, CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes the recorded output for a job.
    /// </summary>
    Task ClearAsync(string jobName, CancellationToken cancellationToken = default);
}
