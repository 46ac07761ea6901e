namespace NorraTia.Application.DTOs.RailCommand;

/// <summary>
/// Data transfer object for a graph_cell with element_type_code = 'signal'.
/// Represents a physical DCC signal joined to a routing-graph node.
/// </summary>
public class SignalConfigurationDto
{
    public Guid CellId { get; set; }
    public Guid? GraphNodeId { get; set; }
    public string SignalName { get; set; } = "Signal";
    public string SignalType { get; set; } = "2-Aspect";
    public string SignalStyle { get; set; } = "ColorLight";
    /// <summary>
    /// The defaults describe a two-aspect colour-light signal; AspectCount should match Aspects
    /// once the list is filled.
    /// </summary>
    public int AspectCount { get; set; } = 2;
    public List<SignalAspectDto> Aspects { get; set; } = [];
    public string Direction { get; set; } = "Both";
    public int? DccAddress { get; set; }
    /// <summary>
    /// Second DCC address, null for signals driven from one address.
    /// </summary>
    public int? DccAddress2 { get; set; }
    public string ElementTypeCode { get; set; } = string.Empty;
    public string? AssociatedBlockName { get; set; }
    public bool StopRestrictedMode { get; set; }
    public string? SignalingSystemCode { get; set; }
    public bool IsConfigured { get; set; }
    /// <summary>
    /// Completeness level reported alongside IsConfigured, so a partly set-up signal can be shown
    /// as in progress.
    /// </summary>
    public int ConfigCompleteness { get; set; }
    public int Col { get; set; }
    public int Row { get; set; }
    public string? ConfigJson { get; set; }
}

/// <summary>
/// A single aspect (light color) on a signal.
/// </summary>
public class SignalAspectDto
{
    public int StateIndex { get; set; }
    public string Name { get; set; } = "Stop";
    public string AspectCode { get; set; } = "R";
    /// <summary>
    /// Default aspect is Stop, code R, red, so an unset aspect shows the most restrictive
    /// indication.
    /// </summary>
    public string Color { get; set; } = "#ef4444";
}
