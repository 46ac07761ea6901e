/*
 * Holds a host and command station health snapshot and derives readiness and degraded-mode flags
 * from it.
 */
namespace NorraTia.App.Services;

/// <summary>Immutable host health snapshot.</summary>
public sealed record HostHealthView(
    HardwareLinkState LinkState,
    string CommandStationName,
    bool CommandStationOnline,
    bool TrackPowerOn,
    int BoundSlotCount,
    int SlotPoolSize,
    DateTimeOffset SampledAtUtc,
    string? DataMode = null)
{
    /// <summary>
    /// Needs both a connected link and an online command station; track power is not checked.
    /// </summary>
    public bool IsHardwareReady => LinkState == HardwareLinkState.Connected && CommandStationOnline;

    /// <summary>
    /// Case-insensitive, so "Degraded" also matches; a null DataMode (the default) is never
    /// degraded.
    /// </summary>
    public bool IsDegraded =>
        string.Equals(DataMode, "degraded", StringComparison.OrdinalIgnoreCase);
}
