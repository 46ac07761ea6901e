using NorraTia.RailCommand.Contracts;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Current locomotive status for device emission.
/// </summary>
public record LocomotiveStatus
{
    /// <summary>
    /// Locomotive unique ID.
    /// </summary>
    public string LocomotiveId { get; init; } = string.Empty;

    /// <summary>
    /// Locomotive model (e.g., "GE Evolution", "EMD SD60M").
    /// </summary>
    public string Model { get; init; } = string.Empty;

    /// <summary>
    /// Current throttle notch.
    /// 0 = Idle, 8 = Maximum.
    /// </summary>
    public int ThrottleNotch { get; init; }

    /// <summary>
    /// Current dynamic brake notch.
    /// 0 = Off, 8 = Maximum Brake.
    /// </summary>
    public int DynamicBrakeNotch { get; init; }

    /// <summary>
    /// Train brake pressure in PSI (90-110 typical).
    /// </summary>
    public int TrainBrakePsi { get; init; } = 90;

    /// <summary>
    /// Independent brake pressure in PSI (0-40 typical for locomotive brake).
    /// </summary>
    public int IndependentBrakePsi { get; init; }

    /// <summary>
    /// Current speed in MPH.
    /// </summary>
    public double SpeedMph { get; init; }

    /// <summary>
    /// Posted track speed limit in MPH.
    /// </summary>
    public int MaxSpeedMph { get; init; } = 70;

    /// <summary>
    /// Fuel level percentage (0-100).
    /// </summary>
    public double FuelPercent { get; init; } = 100;

    /// <summary>
    /// Water/coolant level percentage (0-100).
    /// </summary>
    public double WaterPercent { get; init; } = 100;

    /// <summary>
    /// Whether sander is active (used for wheel traction).
    /// </summary>
    public bool SanderActive { get; init; }

    /// <summary>
    /// Whether bell is ringing.
    /// </summary>
    public bool BellActive { get; init; }

    /// <summary>
    /// Whether horn/whistle is sounding.
    /// </summary>
    public bool HornActive { get; init; }

    /// <summary>
    /// Whether headlight is on.
    /// </summary>
    public bool HeadlightOn { get; init; } = true;

    /// <summary>
    /// Power type of the locomotive.
    /// </summary>
    public LocomotivePowerType PowerType { get; init; }
}
