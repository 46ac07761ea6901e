namespace NorraTia.Domain.Enums.Hardware;

/// <summary>
/// Represents a single DCC command issued through a hardware connection.
/// The meaning of the fields depends on <see cref="CommandType"/>:
/// <list type="bullet">
///   <item><description>Speed: Address, Value = speed step.</description></item>
///   <item><description>Emergency: no address, no value — issues emergency stop for all locos.</description></item>
///   <item><description>Accessory: Address = accessory number, Value = state.</description></item>
///   <item><description>Function: Address = locomotive, Value = function number, Extra = on/off.</description></item>
///   <item><description>Power: Address = 0, Value = 0 (off) or 1 (on).</description></item>
/// </list>
/// </summary>
public sealed record DccCommand(
    DccCommandType CommandType,
    int            Address,
    int            Value,
    byte[]?        Extra = null)
{
    /// <summary>
    /// Convenience factory: set the speed of a locomotive.
    /// </summary>
    public static DccCommand Speed(int address, int speedStep)
        => new(DccCommandType.Speed, address, speedStep);

    /// <summary>
    /// Convenience factory: emergency stop all locomotives.
    /// </summary>
    public static DccCommand EmergencyStop()
        => new(DccCommandType.Emergency, 0, 0);

    /// <summary>
    /// Convenience factory: throw or close an accessory (turnout, signal, etc.).
    /// </summary>
    public static DccCommand Accessory(int address, int state)
        => new(DccCommandType.Accessory, address, state);

    /// <summary>
    /// Convenience factory: toggle a locomotive function (headlight, bell, sound, etc.).
    /// </summary>
    public static DccCommand Function(int address, int functionNumber, bool on)
        => new(DccCommandType.Function, address, functionNumber, new byte[] { on ? (byte)1 : (byte)0 });

    /// <summary>
    /// Convenience factory: toggle main track power.
    /// </summary>
    public static DccCommand Power(bool on)
        => new(DccCommandType.Power, 0, on ? 1 : 0);
}
