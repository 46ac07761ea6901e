namespace NorraTia.Application.DTOs.RailCommand;

/// <summary>
/// Real-time clock state broadcast to connected SignalR clients.
/// </summary>
public sealed class ClockTickDto
{
    /// <summary>Current operational (simulated) time.</summary>
    public DateTime OpsClockTime { get; init; }

    /// <summary>Estimated real-world time derived from wall-clock estimate.</summary>
    public DateTime RealTime { get; init; }

    /// <summary>Current speed multiplier (1x, 2x, 5x, 10x).</summary>
    public double SpeedMultiplier { get; init; }
}
