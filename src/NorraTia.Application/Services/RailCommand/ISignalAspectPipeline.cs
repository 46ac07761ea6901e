using NorraTia.Domain.RailCommand.Safety;
using NorraTia.Domain.RailCommand.State;

namespace NorraTia.Application.Services.RailCommand;

/// <summary>
/// Recomputes signal aspects from live layout state and topology.
/// </summary>
public interface ISignalAspectPipeline
{
    /// <summary>One full pass over the topology's declared signal placements.</summary>
    void RecomputeAll(LayoutState state, LayoutTopology topology);

    /// <summary>
    /// Recomputes the signals affected by the given set of invalidated blocks.
    /// </summary>
    void RecomputeAffected(LayoutState state, LayoutTopology topology, ISet<Guid> affectedBlockIds);
}
