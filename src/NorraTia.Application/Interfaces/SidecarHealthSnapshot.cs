namespace NorraTia.Application.Interfaces;

/// <summary>
/// The last sampled health of the sidecar: whether its command station is online and the hardware ready.
/// </summary>
public sealed record SidecarHealthSnapshot(bool CommandStationOnline, bool HardwareReady, DateTimeOffset SampledAtUtc)
{
    /// <summary>Never sampled: nothing is claimed up.</summary>
    public static readonly SidecarHealthSnapshot Unknown = new(false, false, DateTimeOffset.MinValue);

    public bool IsHealthy => CommandStationOnline && HardwareReady;
}
