using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.RailCommand.Safety;

namespace NorraTia.Application.Services.RailCommand;

/// <summary>
/// Finds signal gaps in a layout topology.
/// </summary>
public interface ISignalGapAnalyzer
{
    /// <summary>
    /// Synchronous analysis of an immutable topology; an empty list means no gaps were found.
    /// </summary>
    IReadOnlyList<SignalGap> Analyze(LayoutTopology topology);
}
