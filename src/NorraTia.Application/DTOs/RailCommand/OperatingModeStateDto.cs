namespace NorraTia.Application.DTOs.RailCommand;

/// <summary>
/// Snapshot of a DCC throttle's current mode-driven session state, suitable
/// for SignalR transport to clients (Riders Screen, dashboards, audit UI).
/// Distinct from the domain's <c>ThrottleSession</c> entity which carries
/// full engine reference tables and class metadata.
/// </summary>
public sealed class OperatingModeStateDto
{
    public required Guid TrainId { get; init; }
    public required string CurrentMode { get; init; }
    /// <summary>
    /// Starts as an empty list rather than null, so BlueFlagActive can always read Count.
    /// </summary>
    public IReadOnlyList<BlueFlagHoldDto> ActiveBlueFlags { get; init; } = Array.Empty<BlueFlagHoldDto>();
    public OperatingModeTransitionDto? LastTransition { get; init; }

    /// <summary>True when one or more Blue Flag protections are active.</summary>
    public bool BlueFlagActive => ActiveBlueFlags.Count > 0;
}
