using NorraTia.Application.DTOs.OperationsPro;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Parses Operations Pro XML files from .opsfile ZIP archive into structured data.
/// Handles large files efficiently using streaming/chunked processing.
/// </summary>
public interface IOperationsProXmlParserService
{
    /// <summary>
    /// Parses all Operations Pro XML files from the provided file streams and compiles them into a unified data set.
    /// </summary>
    /// <param name="files">Dictionary mapping filename to file content stream</param>
    /// <param name="cancellationToken">Cancellation token for long-running parse operations</param>
    /// <returns>Compiled Operations Pro data set with all entities normalized</returns>
    Task<OperationsProDataSet> ParseAsync(IReadOnlyDictionary<string, Stream> files, CancellationToken cancellationToken = default);
}
