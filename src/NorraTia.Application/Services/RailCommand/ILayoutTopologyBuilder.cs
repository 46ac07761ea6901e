using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.RailCommand.Safety;

namespace NorraTia.Application.Services.RailCommand;

/// <summary>
/// Projects a persisted graph plus signal placements and hardware bindings into
/// the immutable <see cref="LayoutTopology"/> consumed by routing and safety logic.
/// </summary>
public interface ILayoutTopologyBuilder
{
    /// <summary>
    /// Synchronous and side-effect free. The topology it returns is immutable, so it must be
    /// rebuilt whenever the nodes, edges, signals or bindings change.
    /// </summary>
    LayoutTopology Build(
        IReadOnlyList<LayoutGraphNode> nodes,
        IReadOnlyList<LayoutGraphEdge> edges,
        IReadOnlyList<LayoutSignalMast> signals,
        IReadOnlyList<HardwareBinding> bindings);
}
