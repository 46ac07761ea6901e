using NorraTia.Domain.RailCommand.State;
using NorraTia.Domain.Topology;

namespace NorraTia.Domain.RailCommand.Routes;

/// <summary>
/// Sets and releases routes on a <see cref="LayoutState"/>.
/// </summary>
public interface IRouteManager
{
    RouteRequestResult RequestAdHocRoute(Guid source, Guid destination, TrackGraph graph, LayoutState state);
}
