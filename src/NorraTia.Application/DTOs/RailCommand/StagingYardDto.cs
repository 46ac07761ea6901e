/*
 * Shapes staging yard data at two levels: a yard with its list of tracks, and a summary of counts
 * across yards. The yard's track, occupancy and capacity counts are settable values beside its
 * Tracks list, so nothing here keeps them in step with that list.
 */
namespace NorraTia.Application.DTOs.RailCommand;

public class StagingYardDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string TrackClass { get; set; } = string.Empty;
    public int TrackCount { get; set; }
    public int OccupiedTracks { get; set; }
    public int Capacity { get; set; }
    public bool IsAutomated { get; set; }
    /// <summary>
    /// Nullable, so a yard may carry no automation mode, and nothing here ties it to IsAutomated.
    /// </summary>
    public string? AutomationMode { get; set; }
    public List<StagingYardTrackDto> Tracks { get; set; } = new();
}

public class StagingYardTrackDto
{
    public Guid NodeId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string TrackClass { get; set; } = string.Empty;
    public string? AssignedTrainSymbol { get; set; }
    public bool IsOccupied { get; set; }
    public int? MaxSpeedMph { get; set; }
    public string? ConfigJson { get; set; }
}

public class StagingYardSummaryDto
{
    public int TotalYards { get; set; }
    public int TotalTracks { get; set; }
    public int OccupiedTracks { get; set; }
    public int AvailableTracks { get; set; }
    public int AutomatedYards { get; set; }
}
