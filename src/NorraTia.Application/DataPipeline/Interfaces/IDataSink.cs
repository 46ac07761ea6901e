namespace NorraTia.Application.DataPipeline.Interfaces;

/// <summary>
/// Defines the contract for a data sink that stores/publishes processed data.
/// Sinks are the final stage in the Data Pipeline (after ingestion and transformation).
/// </summary>
/// <typeparam name="TData">The data model type this sink accepts</typeparam>
public interface IDataSink<in TData>
{
    /// <summary>
    /// The name of this data sink (e.g., "SQL Server", "PostGIS", "Data Lake").
    /// </summary>
    string SinkName { get; }

    /// <summary>
    /// The category of data this sink handles.
    /// </summary>
    DataCategory Category { get; }

    /// <summary>
    /// Checks whether this sink can accept the given data.
    /// </summary>
    bool CanAccept(TData data, RoutingContext context);

    /// <summary>
    /// Writes a single record to this sink.
    /// </summary>
    Task<SinkResult> WriteAsync(
        TData data,
        RoutingContext context,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Writes a batch of records. Implementations SHOULD use bulk insert for efficiency.
    /// </summary>
    Task<SinkResult> WriteBatchAsync(
        IEnumerable<TData> dataBatch,
        RoutingContext context,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Checks the health of this sink's underlying storage.
    /// </summary>
    Task<SinkHealthStatus> CheckHealthAsync(CancellationToken cancellationToken = default);
}
