using NorraTia.Application.DTOs.TrainController;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for parsing TrainController .yrrg files and extracting railroad metadata.
/// </summary>
public interface ITrainControllerParserService
{
    /// <summary>
    /// Parses a TrainController railroad file and extracts all metadata models
    /// </summary>
    /// <param name="fileStream">Stream containing the .yrrg file (JSON format)</param>
    /// <param name="fileName">Name of the file for logging</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Parse result with extracted metadata or error information</returns>
    Task<TrainControllerParseResult> ParseYrrgFileAsync(
        Stream fileStream,
        string fileName,
        CancellationToken cancellationToken = default);
}
