namespace NorraTia.Infrastructure.Services.Economy.Ingestion;

/// <summary>
/// One structured source corpus in the rail economic data layer.
/// Each loader declares its license posture and yields batches grouped per table.
/// </summary>
public interface IEconomyDataLoader
{
    /// <summary>
    /// Licence posture checked for this source.
    /// </summary>
    EconomyDataSourceDescriptor Descriptor { get; }

    /// <summary>
    /// Streams batches per table, so large sources need not be held in memory.
    /// </summary>
    IAsyncEnumerable<EconomyDataBatch> LoadAsync(CancellationToken cancellationToken = default);
}
