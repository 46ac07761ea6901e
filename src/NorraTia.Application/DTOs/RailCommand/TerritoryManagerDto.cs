/*
 * Describes one layout for territory management. It carries headline counts of blocks, signals,
 * turnouts and active participants, the layout's sessions with their participants, and three lists
 * of graph nodes with grid positions. Graph nodes, docks and controllable nodes share one node
 * type, and nothing here keeps a node out of more than one list. Per-type node counts travel in a
 * nested object that starts non-null.
 */
namespace NorraTia.Application.DTOs.RailCommand;

public class TerritoryManagerDto
{
    public Guid LayoutId { get; set; }
    public string LayoutName { get; set; } = string.Empty;
    public int TotalBlocks { get; set; }
    public int TotalSignals { get; set; }
    public int TotalTurnouts { get; set; }
    public int ActiveParticipants { get; set; }
    public List<TerritorySessionDto> Sessions { get; set; } = new();
    public List<TerritoryGraphNodeDto> GraphNodes { get; set; } = new();
    public List<TerritoryGraphNodeDto> Docks { get; set; } = new();
    public List<TerritoryGraphNodeDto> ControllableNodes { get; set; } = new();
    public LayoutTypeCountsDto LayoutCounts { get; set; } = new();
}

/// <summary>
/// Per-type node counts from which the layout's "type" is read.
/// </summary>
public class LayoutTypeCountsDto
{
    public int Turnouts { get; set; }
    public int Turntables { get; set; }
    public int DockStations { get; set; }
}

public class TerritorySessionDto
{
    public Guid SessionId { get; set; }
    public string SessionName { get; set; } = string.Empty;
    /// <summary>
    /// Status is a free-form string rather than an enum, so its values depend on whatever fills it.
    /// </summary>
    public string Status { get; set; } = string.Empty;
    public DateTime StartedAtUtc { get; set; }
    public DateTime? CompletedAtUtc { get; set; }
    public List<TerritoryParticipantDto> Participants { get; set; } = new();
}

public class TerritoryParticipantDto
{
    public Guid ParticipantId { get; set; }
    public string UserId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string ParticipantType { get; set; } = string.Empty;
    public string AuthorityLevel { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public DateTime JoinedAtUtc { get; set; }
    /// <summary>
    /// LeftAtUtc is null while no leave time is recorded; IsActive is a separate flag and is not
    /// derived from it.
    /// </summary>
    public DateTime? LeftAtUtc { get; set; }
}

public class TerritoryGraphNodeDto
{
    public Guid NodeId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string NodeType { get; set; } = string.Empty;
    public int GridX { get; set; }
    public int GridY { get; set; }
}
