using NorraTia.Application.DTOs.Dpp;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces.Dpp;

/// <summary>
/// Service for tracking and analyzing competitor performance
/// </summary>
public interface IDppCompetitorService
{
    /// <summary>
    /// Get all competitors being tracked for an organization
    /// </summary>
    Task<List<DppCompetitor>> GetCompetitorsAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Add a competitor to track
    /// </summary>
    Task<DppCompetitor> CreateCompetitorAsync(
        Guid organizationId,
        string name,
        string? website = null,
        string? notes = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Update competitor details
    /// </summary>
    Task<DppCompetitor> UpdateCompetitorAsync(
        Guid competitorId,
        string name,
        string? website,
        string? logoUrl,
        string? notes,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Delete a competitor
    /// </summary>
    Task DeleteCompetitorAsync(
        Guid competitorId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Add a platform account to track for a competitor
    /// </summary>
    Task<DppCompetitorAccount> AddAccountAsync(
        Guid competitorId,
        DppPlatform platform,
        string handle,
        string? profileUrl = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Remove a tracked account
    /// </summary>
    Task RemoveAccountAsync(
        Guid accountId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get aggregated competitor benchmarks
    /// </summary>
    Task<CompetitorBenchmark> GetBenchmarkAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get historical metrics for a competitor account
    /// </summary>
    Task<List<DppCompetitorMetrics>> GetMetricsHistoryAsync(
        Guid accountId,
        DateTime? since = null,
        DateTime? until = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Sync metrics for a specific competitor account
    /// </summary>
    Task SyncAccountMetricsAsync(
        Guid accountId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Sync all competitor accounts
    /// </summary>
    Task SyncAllCompetitorsAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default);
}
