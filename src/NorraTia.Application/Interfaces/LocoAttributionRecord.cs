namespace NorraTia.Application.Interfaces;

/// <summary>
/// One locomotive's role and position within a consist.
/// </summary>
public class LocoAttributionRecord
{
    /// <summary>The inventory item this attribution row is about.</summary>
    public Guid LocomotiveId { get; init; }

    /// <summary>
    /// Role of the locomotive in the consist; defaults to "Trailing".
    /// </summary>
    public string ConsistRole { get; init; } = "Trailing";

    /// <summary>Position of the locomotive within the consist.</summary>
    public int PositionInConsist { get; init; }

    /// <summary>Cab direction; defaults to "Forward".</summary>
    public string Orientation { get; init; } = "Forward";

    /// <summary>
    /// True when the locomotive was running in the DCC forward direction.
    /// </summary>
    public bool WasRunningDccFwd { get; init; }
}
