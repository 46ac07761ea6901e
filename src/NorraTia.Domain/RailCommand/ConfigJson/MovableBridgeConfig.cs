using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Domain.RailCommand.ConfigJson;

/// <summary>Configuration for movable bridge elements.</summary>
public class MovableBridgeConfig
{
    /// <summary>
    /// The default "Lift" applies when a blob omits the key.
    /// </summary>
    public string BridgeType { get; set; } = "Lift"; // Lift, Swing, Bascule
    public int? MotorAddress { get; set; } // Accessory address that drives the bridge motor
    public int? PositionSensorAddress { get; set; } // Input address reporting the span position
    public int? LockSensorAddress { get; set; } // Input address reporting the span lock/latch
    /// <summary>
    /// Null when not configured; no unit other than milliseconds is implied.
    /// </summary>
    public int? OperationTimeMs { get; set; }
}
