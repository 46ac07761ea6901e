using NorraTia.Domain.Enums;
using NorraTia.Domain.Models;

namespace NorraTia.Application.DataPipeline.Interfaces;

/// <summary>
/// Defines the contract for a data ingestor that fetches external product (freight car/rolling stock) data.
/// Ingestors are the first stage of the Data Pipeline.
/// </summary>
public interface IProductDataIngestor
{
    /// <summary>
    /// The name of this data source (e.g., "Walthers", "AnnieOakley", "Amazon S3").
    /// </summary>
    string SourceName { get; }

    /// <summary>
    /// The type of data source this ingestor connects to.
    /// </summary>
    DataSourceType SourceType { get; }

    /// <summary>
    /// Fetches raw product data from the external source.
    /// </summary>
    Task<RawDataBatch> FetchDataAsync(IngestionContext context, CancellationToken cancellationToken = default);

    /// <summary>
    /// Normalizes raw product data into standardized ProductDataRecord objects.
    /// </summary>
    Task<IEnumerable<ProductDataRecord>> NormalizeAsync(RawDataBatch rawData, CancellationToken cancellationToken = default);

    /// <summary>
    /// Checks the health and connectivity of this data source.
    /// </summary>
    Task<IngestionHealthStatus> CheckHealthAsync(CancellationToken cancellationToken = default);
}
