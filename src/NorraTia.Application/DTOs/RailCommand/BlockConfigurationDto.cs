using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Application.DTOs.RailCommand;

/// <summary>
/// Flat block configuration DTO — exposes all Zone B tab fields as top-level
/// properties so the UI receives a single JSON object with no nesting.
/// </summary>
public class BlockConfigurationDto
{
    public Guid CellId { get; set; }

    // TrackCFG
    public Guid? GraphNodeId { get; set; }
    public OperationalTrackClass? TrackClass { get; set; }
    public string BlockName { get; set; } = string.Empty;
    public string Direction { get; set; } = "Bidirectional";

    // Block Beginning / Block Ending
    public double TotalLength { get; set; }
    /// <summary>
    /// Foul lengths at each end are kept separately from TotalLength; UsableLength is stored as its
    /// own value, not computed here.
    /// </summary>
    public double FoulLengthEndA { get; set; }
    public double FoulLengthEndB { get; set; }
    public double UsableLength { get; set; }
    /// <summary>
    /// All length fields share this unit, so changing it without converting the numbers changes
    /// their meaning.
    /// </summary>
    public string LengthUnit { get; set; } = "Inches";

    // O/U Determination
    public int? MaxSpeedMph { get; set; }
    public int? RestrictedSpeedMph { get; set; }

    // TRK/Color
    public int SensorCount { get; set; }
    public int MarkerCount { get; set; }
    public int SignalCount { get; set; }
    public bool HasDetection { get; set; }
    /// <summary>
    /// Colors are hex strings: red when occupied, green when clear, unless the block overrides
    /// them.
    /// </summary>
    public string OccupiedColor { get; set; } = "#ef4444";
    public string UnoccupiedColor { get; set; } = "#22c55e";

    // Multi-Trak
    public bool IsElectrified { get; set; }
    public bool IsTerminalStation { get; set; }
    public bool IsCriticalSection { get; set; }
    /// <summary>
    /// Stored as a plain integer; nothing here limits its range.
    /// </summary>
    public int ConfigCompleteness { get; set; }

    // Layout metadata
    public int SpanWidth { get; set; }
    public int Col { get; set; }
    public int Row { get; set; }

    /// <summary>
    /// ConfigJson is stored for persistence but should be deprecated
    /// once all consuming code reads from the flat top-level properties above.
    /// </summary>
    public string? ConfigJson { get; set; }
}
