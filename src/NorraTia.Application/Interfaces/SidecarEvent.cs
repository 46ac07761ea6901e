namespace NorraTia.Application.Interfaces;

/// <summary>
/// One sidecar event; which of the optional fields are set depends on <see cref="Kind"/>
/// (block occupancy, signal aspect or turnout position delta).
/// </summary>
public sealed record SidecarEvent
{
    public long Seq { get; init; }
    public string Kind { get; init; } = string.Empty;
    public Guid? LayoutId { get; init; }
    public Guid? BlockId { get; init; }
    public bool? IsOccupied { get; init; }
    public int? DetectionAddress { get; init; }
    public string? DetectionSystem { get; init; }
    public Guid? NodeId { get; init; }
    public string? Aspect { get; init; }
    public string? Position { get; init; }
    public bool? Confirmed { get; init; }
}
