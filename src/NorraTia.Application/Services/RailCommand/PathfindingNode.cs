/*
 * Plain data types for route search: node and edge records describe a grid-placed graph whose
 * edges join named ports, and two mutable classes hold a route's steps or its error.
 */
namespace NorraTia.Application.Services.RailCommand;

public record PathfindingNode(Guid Id, string NodeType, int Col, int Row, string PortsJson);
public record PathfindingEdge(Guid Id, Guid SourceNodeId, Guid TargetNodeId, string SourcePort, string TargetPort);

public class RoutePathStep
{
    public Guid NodeId { get; set; }
    public string NodeType { get; set; } = string.Empty;
    public string? RequiredState { get; set; }
    public string? EntryPort { get; set; }
    public string? ExitPort { get; set; }
}

public class RoutePathResult
{
    public bool Success { get; set; }
    /// <summary>
    /// Both lists start empty rather than null, so callers can enumerate them even when Success is
    /// false.
    /// </summary>
    public List<RoutePathStep> Steps { get; set; } = new();
    public List<Guid> PathNodeIds { get; set; } = new();
    public string? ErrorMessage { get; set; }
}
