/*
 * Runs each injected economy data loader whose source key does not start with "fixture"
 * (case-insensitive) through the ingestion runner, one after another. Inserted and skipped counts
 * are summed across sources. A source that throws is recorded with its error message and the loop
 * continues, while cancellation of the job's own token is rethrown. After the loop a text summary
 * and a JSON breakdown go to the output sink. The job then throws only if every selected source
 * failed.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Jobs;
using NorraTia.Infrastructure.Services.Economy.Ingestion;

namespace NorraTia.Infrastructure.Jobs;

/// <summary>
/// Recurring job that runs EVERY registered real (non-fixture) OE data loader through
/// <see cref="IEconomyIngestionRunner"/>.
/// </summary>
public sealed class OeDataIngestionJob : IScheduledJob
{
    private readonly IEnumerable<IEconomyDataLoader> _loaders;
    private readonly IEconomyIngestionRunner _runner;
    private readonly IJobOutputSink _outputSink;
    private readonly ILogger<OeDataIngestionJob> _logger;

    public OeDataIngestionJob(
        IEnumerable<IEconomyDataLoader> loaders,
        IEconomyIngestionRunner runner,
        IJobOutputSink outputSink,
        ILogger<OeDataIngestionJob> logger)
    {
        _loaders = loaders;
        _runner = runner;
        _outputSink = outputSink;
        _logger = logger;
    }

    public string JobName => "oe-data-ingestion";

    public string Description => "Ingests the license-clean global Operations Economy data sources (rail/ports/airports/transload/carriers) idempotently.";

    /// <summary>Monthly: 03:00 on the 1st.</summary>
    public string? CronExpression => "0 3 1 * *";

    public TimeSpan? Interval => null;

    public TimeSpan ExpectedDuration => TimeSpan.FromHours(6);

    public bool IsEnabled => true;

    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        // fixture loaders are deliberately excluded — the prod job only ingests real feeds
        var sources = _loaders
            .Where(l => !l.Descriptor.SourceKey.StartsWith("fixture", StringComparison.OrdinalIgnoreCase))
            .ToList();

        // This early return also protects the final check: with zero sources, failed ==
        // sources.Count would be 0 == 0 and the job would throw.
        if (sources.Count == 0)
        {
            _logger.LogWarning("OE data ingestion: no real data loaders registered — nothing to ingest.");
            _outputSink.SetOutput("No OE data loaders registered.", null);
            return;
        }

        _logger.LogInformation("OE data ingestion starting: {SourceCount} source(s).", sources.Count);

        var perSource = new List<object>();
        var totalInserted = 0;
        var totalSkipped = 0;
        var failed = 0;

        foreach (var loader in sources)
        {
            // Checked before each source, so a cancellation that arrives between sources stops the
            // loop before another run starts.
            cancellationToken.ThrowIfCancellationRequested();
            var key = loader.Descriptor.SourceKey;
            try
            {
                var result = await _runner.RunAsync(loader, cancellationToken).ConfigureAwait(false);
                totalInserted += result.TotalInserted;
                totalSkipped += result.TotalSkipped;
                // Default serializer options are used below, so these property names appear in the
                // JSON exactly as written; inserted is the runner's total, while nodes, edges,
                // industries and carriers are its per-kind counts.
                perSource.Add(new
                {
                    source = key,
                    inserted = result.TotalInserted,
                    skipped = result.TotalSkipped,
                    nodes = result.NodesInserted,
                    edges = result.EdgesInserted,
                    industries = result.IndustriesInserted,
                    carriers = result.CarriersInserted
                });
                _logger.LogInformation(
                    "OE source '{Source}': {Inserted} inserted, {Skipped} skipped.",
                    key, result.TotalInserted, result.TotalSkipped);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // The filter rethrows only when this job's token was cancelled; an
                // OperationCanceledException from any other source falls to the general catch and
                // counts as a failed source.
                _logger.LogInformation("OE data ingestion cancelled during source '{Source}'.", key);
                throw;
            }
            catch (Exception ex)
            {
                failed++;
                // Only the message goes into the output JSON; the full exception is logged below.
                perSource.Add(new { source = key, error = ex.Message });
                _logger.LogError(ex, "OE source '{Source}' failed; continuing with remaining sources.", key);
            }
        }

        // Example: three sources with 120 and 30 inserted, 5 and 0 skipped, and one throwing give
        // "OE ingestion: 150 inserted, 5 skipped across 3 source(s), 1 failed."
        var summary =
            $"OE ingestion: {totalInserted} inserted, {totalSkipped} skipped across {sources.Count} source(s)" +
            (failed > 0 ? $", {failed} failed." : ".");
        _outputSink.SetOutput(summary, JsonSerializer.Serialize(new { totalInserted, totalSkipped, failed, sources = perSource }));

        _logger.LogInformation("OE data ingestion complete: {Summary}", summary);

        // every source failed → fail loudly so the job status reflects it
        if (failed == sources.Count)
        {
            throw new InvalidOperationException("OE data ingestion: every source failed — see logs.");
        }
    }
}
