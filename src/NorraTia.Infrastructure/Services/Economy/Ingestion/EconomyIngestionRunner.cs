/*
 * Pulls batches from an economy data loader once the licence guard has accepted its descriptor,
 * and writes them inside a system-content scope. Each batch is added table by table, saved, and
 * then cleared from the change tracker before the next batch is read. Inserted and skipped counts
 * build up in one dictionary keyed by the batch property's name. They come back with the loader's
 * source key and the finish time.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Infrastructure.Services.Economy.Ingestion;

/// <summary>
/// Runs a loader behind the licence guard and inserts each batch's rows whose Id is not yet
/// stored, so a re-run of the same source inserts nothing and counts every row as skipped.
/// </summary>
public sealed class EconomyIngestionRunner : IEconomyIngestionRunner
{
    private readonly IApplicationDbContext _db;
    private readonly ILicenseEnforcementGuard _guard;

    public EconomyIngestionRunner(IApplicationDbContext db, ILicenseEnforcementGuard guard)
    {
        _db = db;
        _guard = guard;
    }

    public async Task<EconomyIngestionResult> RunAsync(IEconomyDataLoader loader, CancellationToken cancellationToken = default)
    {
        // The guard sees the descriptor before the scope opens or any batch is enumerated.
        _guard.EnsurePersistable(loader.Descriptor);

        using var scope = _db.BeginSystemContentScope();
        // Keyed by table name, so counts from later batches add to the same entry.
        var counts = new Dictionary<string, (int Inserted, int Skipped)>(StringComparer.Ordinal);
        await foreach (var batch in loader.LoadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Nodes and corporations go before the rows that refer to them.
            await InsertAsync(nameof(batch.Nodes), batch.Nodes, counts, cancellationToken).ConfigureAwait(false);
            await InsertAsync(nameof(batch.Corporations), batch.Corporations, counts, cancellationToken).ConfigureAwait(false);
            await InsertAsync(nameof(batch.Edges), batch.Edges, counts, cancellationToken).ConfigureAwait(false);
            await InsertAsync(nameof(batch.TransferArcs), batch.TransferArcs, counts, cancellationToken).ConfigureAwait(false);
            await InsertAsync(nameof(batch.TradeArcs), batch.TradeArcs, counts, cancellationToken).ConfigureAwait(false);
            await InsertAsync(nameof(batch.PopulationCenters), batch.PopulationCenters, counts, cancellationToken).ConfigureAwait(false);
            await InsertAsync(nameof(batch.Industries), batch.Industries, counts, cancellationToken).ConfigureAwait(false);
            await InsertAsync(nameof(batch.IndustryCapabilities), batch.IndustryCapabilities, counts, cancellationToken).ConfigureAwait(false);
            await InsertAsync(nameof(batch.Carriers), batch.Carriers, counts, cancellationToken).ConfigureAwait(false);
            // Saving per batch lets the next batch's existence query find these rows in the
            // database, so an Id repeated in a later batch is skipped. Clearing the tracker
            // afterwards keeps tracked entities from piling up across batches.
            await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            _db.ClearChangeTracker();
        }

        return new EconomyIngestionResult(
            loader.Descriptor.SourceKey,
            counts.Select(c => new EconomyTableLoadResult(c.Key, c.Value.Inserted, c.Value.Skipped)).ToList(),
            DateTimeOffset.UtcNow);
    }

    private async Task InsertAsync<TEntity>(string table, IReadOnlyList<TEntity> rows,
        Dictionary<string, (int Inserted, int Skipped)> counts, CancellationToken ct)
        where TEntity : BaseEntity
    {
        // The first time a table is seen, count stays at (0, 0).
        counts.TryGetValue(table, out var count);
        if (rows.Count > 0)
        {
            var ids = rows.Select(r => r.Id).ToList();
            // Query filters are ignored so that rows hidden by them still count as stored and are
            // not inserted a second time.
            var existing = await _db.Set<TEntity>().IgnoreQueryFilters()
                .Where(e => ids.Contains(e.Id)).Select(e => e.Id).ToHashSetAsync(ct).ConfigureAwait(false);
            // Example: ids A, B, A with A already stored gives A skipped, B added and the second A
            // skipped, so inserted 1 and skipped 2.
            foreach (var row in rows)
            {
                // Add also catches an Id repeated within the batch.
                if (existing.Add(row.Id))
                {
                    _db.Set<TEntity>().Add(row);
                    count.Inserted++;
                }
                else
                {
                    count.Skipped++;
                }
            }
        }

        // The tuple is a value copy, so it must be written back; a table whose batch had no rows
        // still gets a (0, 0) entry in the result.
        counts[table] = count;
    }
}
