namespace NorraTia.Infrastructure.Services.Economy.Ingestion;

/// <summary>
/// Ingestion runner: runs a loader and persists its records.
/// </summary>
public interface IEconomyIngestionRunner
{
    /// <summary>
    /// Runs one loader and returns counts of inserted and skipped rows per table.
    /// </summary>
    Task<EconomyIngestionResult> RunAsync(
        IEconomyDataLoader loader,
        CancellationToken cancellationToken = default);
}
