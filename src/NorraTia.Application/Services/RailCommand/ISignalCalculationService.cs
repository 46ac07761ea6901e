using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Application.Services.RailCommand;

/// <summary>
/// Service for calculating signal aspects based on track occupancy and signal graph.
/// </summary>
public interface ISignalCalculationService
{
    /// <summary>
    /// Calculates the Absolute Block Signaling (ABS) aspect for each signal.
    /// </summary>
    /// <param name="signals">Signals to calculate aspects for</param>
    /// <param name="blocks">All blocks in the layout</param>
    /// <param name="edges">Signal-block relationship edges</param>
    /// <param name="blockOccupancy">Dictionary mapping block id → occupancy (bool)</param>
    /// <returns>List of signal aspect calculation results</returns>
    List<SignalCalculationResult> CalculateABS(
        IReadOnlyList<SignalNode> signals,
        IReadOnlyList<BlockNode> blocks,
        IReadOnlyList<SignalEdge> edges,
        IReadOnlyDictionary<Guid, bool> blockOccupancy);
}
