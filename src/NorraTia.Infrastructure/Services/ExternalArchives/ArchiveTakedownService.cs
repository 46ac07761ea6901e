/*
 * Records takedowns of external archive items in the tenant database and answers whether a given
 * source and external id has been taken down. Each method opens its own short-lived
 * TenantDbContext from the factory and disposes it on return, so calls never share a context or
 * tracked entities. Single and bulk requests both skip pairs that already have a row, and they
 * store new rows already marked processed, which is the flag IsTakenDownAsync checks.
 * GetTakedownsAsync returns at most 1000 stored rows, newest first, copied into
 * ArchiveTakedownRecord values.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Services.ExternalArchives;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services.ExternalArchives;

public class ArchiveTakedownService : IArchiveTakedownService
{
    private readonly IDbContextFactory<TenantDbContext> _dbContextFactory;
    private readonly ILogger<ArchiveTakedownService> _logger;

    public ArchiveTakedownService(
        IDbContextFactory<TenantDbContext> dbContextFactory,
        ILogger<ArchiveTakedownService> logger)
    {
        _dbContextFactory = dbContextFactory;
        _logger = logger;
    }

    public async Task<bool> RequestTakedownAsync(ExternalArchiveSource source, string externalId, string reason, CancellationToken cancellationToken = default)
    {
        // The context is disposed by await using whether the method returns or throws, so nothing
        // tracked here outlives the call.
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        // Check if already taken down
        var existing = await db.Set<ArchiveTakedownEntity>()
            .FirstOrDefaultAsync(t => t.Source == source && t.ExternalId == externalId, cancellationToken);

        // An existing row for the same source and external id counts as success, so repeating a
        // request returns true without changing the stored reason or timestamps.
        if (existing != null)
        {
            _logger.LogInformation("Takedown already exists for {Source} item {ExternalId}", source, externalId);
            return true;
        }

        // The row is created with IsProcessed already true and ProcessedAt set, so
        // IsTakenDownAsync reports it at once; RequestedBy stays null on this path, unlike the
        // bulk path.
        var takedown = new ArchiveTakedownEntity
        {
            Id = Guid.NewGuid(),
            Source = source,
            ExternalId = externalId,
            Reason = reason,
            RequestedAt = DateTimeOffset.UtcNow,
            IsProcessed = true,
            ProcessedAt = DateTimeOffset.UtcNow
        };

        db.Set<ArchiveTakedownEntity>().Add(takedown);
        await db.SaveChangesAsync(cancellationToken);

        _logger.LogWarning("Takedown requested for {Source} item {ExternalId}: {Reason}", source, externalId, reason);

        // Both paths return true, so failures from the query or SaveChangesAsync reach the caller
        // as exceptions rather than as false.
        return true;
    }

    /// <summary>
    /// Only rows with IsProcessed set count, so a row stored unprocessed would not be reported as
    /// taken down.
    /// </summary>
    public async Task<bool> IsTakenDownAsync(ExternalArchiveSource source, string externalId, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        return await db.Set<ArchiveTakedownEntity>()
            .AnyAsync(t => t.Source == source && t.ExternalId == externalId && t.IsProcessed, cancellationToken);
    }

    public async Task<List<ArchiveTakedownRecord>> GetTakedownsAsync(ExternalArchiveSource? source = null, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        var query = db.Set<ArchiveTakedownEntity>().AsQueryable();

        // With no source given, takedowns from all sources are listed.
        if (source.HasValue)
        {
            query = query.Where(t => t.Source == source.Value);
        }

        // Sorting comes before Take, so the 1000-row cap keeps the most recent requests and drops
        // the oldest.
        var list = await query
            .OrderByDescending(t => t.RequestedAt)
            .Take(1000)
            .ToListAsync(cancellationToken);

        // Mapping runs in memory after the query has been materialized.
        return list.Select(e => new ArchiveTakedownRecord
        {
            Id = e.Id,
            Source = e.Source,
            ExternalId = e.ExternalId,
            Reason = e.Reason,
            RequestedAt = e.RequestedAt,
            RequestedBy = e.RequestedBy,
            IsProcessed = e.IsProcessed,
            ProcessedAt = e.ProcessedAt
        }).ToList();
    }

    /// <summary>
    /// Returns the number of rows actually inserted; for example, ids [a, b, c] where b already
    /// exists for this source returns 2.
    /// </summary>
    public async Task<int> ProcessBulkTakedownAsync(ExternalArchiveSource source, IEnumerable<string> externalIds, string reason, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        // The input is materialized once, and the query checks that list with idList.Contains,
        // which EF Core translates into an IN list.
        var idList = externalIds.ToList();
        var existing = await db.Set<ArchiveTakedownEntity>()
            .Where(t => t.Source == source && idList.Contains(t.ExternalId))
            .Select(t => t.ExternalId)
            .ToListAsync(cancellationToken);

        // Except uses set semantics, so duplicate input ids collapse to one row; for example, [a,
        // a, b] with a already stored leaves [b].
        var newIds = idList.Except(existing).ToList();
        // When nothing is new, no save happens and 0 is returned.
        if (newIds.Count == 0)
        {
            _logger.LogInformation("All {Count} items already taken down for {Source}", idList.Count, source);
            return 0;
        }

        // All rows share the reason and the fixed RequestedBy marker, and each row gets its own
        // Guid.
        var takedowns = newIds.Select(id => new ArchiveTakedownEntity
        {
            Id = Guid.NewGuid(),
            Source = source,
            ExternalId = id,
            Reason = reason,
            RequestedAt = DateTimeOffset.UtcNow,
            RequestedBy = "BulkTakedown",
            IsProcessed = true,
            ProcessedAt = DateTimeOffset.UtcNow
        }).ToList();

        // All new rows are added together and written by a single SaveChangesAsync call.
        db.Set<ArchiveTakedownEntity>().AddRange(takedowns);
        await db.SaveChangesAsync(cancellationToken);

        _logger.LogWarning("Bulk takedown processed for {Source}: {Count} new items (reason: {Reason})",
            source, newIds.Count, reason);

        return newIds.Count;
    }
}

/// <summary>
/// Entity for tracking takedown requests.
/// </summary>
public class ArchiveTakedownEntity
{
    public Guid Id { get; set; }
    public ExternalArchiveSource Source { get; set; }
    public string ExternalId { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public DateTimeOffset RequestedAt { get; set; }
    /// <summary>
    /// Null for single requests made through RequestTakedownAsync; the bulk path stores a fixed
    /// marker.
    /// </summary>
    public string? RequestedBy { get; set; }
    /// <summary>
    /// Both writers in this service set this flag at creation, and IsTakenDownAsync filters on it.
    /// </summary>
    public bool IsProcessed { get; set; }
    public DateTimeOffset? ProcessedAt { get; set; }
}
