using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand;

/// <summary>
/// Aggregate state for a CTC control panel (signal aspects, block occupancy,
/// turnouts) for a given layout. Reads through the operations state provider.
/// </summary>
public class GetCtcPanelStateQuery : IQuery<CtcPanelStateResult>
{
    public Guid LayoutId { get; set; }
}

/// <summary>
/// On failure, Success is false, ErrorMessage is set and the maps are empty. Empty() gives success
/// with empty maps.
/// </summary>
public sealed class CtcPanelStateResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
    /// <summary>
    /// Each map is keyed by node id and starts empty rather than null, so callers can read it
    /// without null checks.
    /// </summary>
    public Dictionary<Guid, string> SignalAspectsByNodeId { get; init; } = new();
    public Dictionary<Guid, BlockOccupancyDto> BlockStatesByNodeId { get; init; } = new();
    public Dictionary<Guid, string> TurnoutPositionsByNodeId { get; init; } = new();
    /// <summary>
    /// Factory results stamp the time of creation, not the time of the underlying state.
    /// </summary>
    public DateTime StateTimestampUtc { get; init; }

    public static CtcPanelStateResult Empty() => new()
    {
        Success = true,
        StateTimestampUtc = DateTime.UtcNow
    };

    public static CtcPanelStateResult Failed(string error) => new()
    {
        Success = false,
        ErrorMessage = error,
        StateTimestampUtc = DateTime.UtcNow
    };
}

public sealed class BlockOccupancyDto
{
    public bool IsOccupied { get; init; }
    public Guid? OccupyingTrainId { get; init; }
    public string? OccupyingTrainName { get; init; }
}
