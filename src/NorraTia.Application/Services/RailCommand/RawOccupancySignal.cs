namespace NorraTia.Application.Services.RailCommand;

/// <summary>
/// A single occupancy measurement for one block, as reported by whichever feed is in use. This
/// is deliberately feed-agnostic: a dispatcher driven case toggling a sensor and a future live
/// AEMP detection feed (sample-data.md Part 4) produce identical signals. Nothing here implies
/// track power or a signal aspect - those are projections, derived elsewhere (spec B5).
/// </summary>
public sealed record RawOccupancySignal(
    Guid LayoutId,
    Guid SessionId,
    Guid OrganizationId,
    Guid BlockNodeId,
    bool IsOccupied,
    int? DetectionAddress = null,
    string? DetectionSystem = null);
