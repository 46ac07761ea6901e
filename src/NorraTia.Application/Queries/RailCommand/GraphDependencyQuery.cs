using NorraTia.SharedKernel;
using NorraTia.Domain.RailCommand.Routing;

namespace NorraTia.Application.Queries.RailCommand;

// Returns the operational elements that depend on a specific node or edge of a layout graph.
public class GraphDependencyQuery : IQuery<GraphDependents>
{
    /// <summary>
    /// Either NodeId or EdgeId names the element whose dependents are requested.
    /// </summary>
    public Guid LayoutId { get; set; }
    public Guid? NodeId { get; set; }
    public Guid? EdgeId { get; set; }
}
