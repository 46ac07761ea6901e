/*
 * Defines validation severities ordered from Info to Error, plus the string codes that identify
 * each kind of validation finding.
 */
namespace NorraTia.Application.SpatialGraph;

/// <summary>
/// Values rise with severity, so a check like severity &gt;= Warning selects warnings and errors.
/// </summary>
public enum SpatialGraphValidationSeverity
{
    Info = 0,
    Warning = 1,
    Error = 2
}

public static class SpatialGraphValidationCodes
{
    public const string DuplicateCellOccupancy = "DUPLICATE_CELL_OCCUPANCY";
    public const string MissingTopologyPorts = "MISSING_TOPOLOGY_PORTS";
    public const string UnboundTopologySymbol = "UNBOUND_TOPOLOGY_SYMBOL";
    public const string EdgeEndpointMissingNode = "EDGE_ENDPOINT_MISSING_NODE";
    public const string EdgePortUnbound = "EDGE_PORT_UNBOUND";
    public const string MissingEdgeBinding = "MISSING_EDGE_BINDING";
}
