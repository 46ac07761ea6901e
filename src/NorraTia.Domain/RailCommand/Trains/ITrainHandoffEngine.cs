using NorraTia.Domain.RailCommand.State;
using NorraTia.Domain.Topology;

namespace NorraTia.Domain.RailCommand.Trains;

/// <summary>
/// Infers which train moved into a newly occupied block.
/// </summary>
public interface ITrainHandoffEngine
{
    TrainHandoffResult Infer(
        Guid newlyOccupiedBlockId,
        TrackGraph graph,
        IReadOnlyDictionary<Guid, BlockState> blocks,
        IReadOnlyDictionary<Guid, TrainState> trains,
        Guid? crossCheckTrainId = null);
}
