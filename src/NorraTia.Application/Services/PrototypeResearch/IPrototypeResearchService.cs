using NorraTia.Domain.Entities;

namespace NorraTia.Application.Services.PrototypeResearch;

/// <summary>
/// Service for researching prototype equipment using the waterfall of data sources.
/// </summary>
public interface IPrototypeResearchService
{
    /// <summary>
    /// Researches equipment using the waterfall of data sources.
    /// </summary>
    /// <param name="reportingMark">The reporting mark of the equipment (e.g., "BN")</param>
    /// <param name="roadNumber">The road number of the equipment (e.g., "1234")</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Research result containing the found equipment and research metadata</returns>
    Task<PrototypeResearchResult> ResearchEquipmentAsync(string reportingMark, string roadNumber, CancellationToken cancellationToken = default);

    /// <summary>
    /// Researches a railroad by name/mark.
    /// </summary>
    /// <param name="reportingMark">The reporting mark or name of the railroad</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Research result containing the found railroad</returns>
    Task<RailroadResearchResult> ResearchRailroadAsync(string reportingMark, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets available data sources for a given reporting mark.
    /// </summary>
    Task<List<DataSourceAvailability>> GetAvailableSourcesAsync(string reportingMark, CancellationToken cancellationToken = default);
}
