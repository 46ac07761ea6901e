using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Represents speed code definitions for signaling systems.
/// Each speed code has different maximum speeds for passenger vs freight traffic.
/// </summary>
public class SpeedDefinition : BaseEntity
{
    public Guid SignalingSystemId { get; private set; }
    public virtual SignalingSystem SignalingSystem { get; private set; } = null!;

    /// <summary>
    /// Speed code identifier (e.g., "limited", "medium")
    /// </summary>
    public string SpeedCode { get; private set; } = string.Empty;

    /// <summary>
    /// Maximum speed for passenger trains in MPH
    /// </summary>
    public int? PassengerMaxMph { get; private set; }

    /// <summary>
    /// Maximum speed for freight trains in MPH
    /// </summary>
    public int? FreightMaxMph { get; private set; }

    /// <summary>
    /// Maximum speed for passenger trains in KPH
    /// </summary>
    public int? PassengerMaxKph { get; private set; }

    /// <summary>
    /// Maximum speed for freight trains in KPH
    /// </summary>
    public int? FreightMaxKph { get; private set; }

    /// <summary>
    /// Description and usage context of this speed code
    /// </summary>
    public string? Description { get; private set; }

    // EF Core constructor
    private SpeedDefinition() : base() { }

    public static SpeedDefinition Create(
        Guid signalingSystemId,
        string speedCode,
        int? passengerMaxMph = null,
        int? freightMaxMph = null,
        int? passengerMaxKph = null,
        int? freightMaxKph = null,
        string? description = null)
    {
        if (signalingSystemId == Guid.Empty)
            throw new ArgumentException("Signaling system ID is required", nameof(signalingSystemId));

        // SpeedCode is stored untrimmed; all speed limits are optional and not checked for sign.
        if (string.IsNullOrWhiteSpace(speedCode))
            throw new ArgumentException("Speed code is required", nameof(speedCode));

        return new SpeedDefinition
        {
            SignalingSystemId = signalingSystemId,
            SpeedCode = speedCode,
            PassengerMaxMph = passengerMaxMph,
            FreightMaxMph = freightMaxMph,
            PassengerMaxKph = passengerMaxKph,
            FreightMaxKph = freightMaxKph,
            Description = description,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Gets the maximum speed for the given train type in MPH
    /// </summary>
    public int? GetMaxSpeedMph(bool isPassenger)
    {
        // Null means no limit is defined for that train type; there is no fallback to the other
        // type or unit.
        return isPassenger ? PassengerMaxMph : FreightMaxMph;
    }

    /// <summary>
    /// Gets the maximum speed for the given train type in KPH
    /// </summary>
    public int? GetMaxSpeedKph(bool isPassenger)
    {
        // KPH and MPH are stored independently with no conversion, so a system may define only one
        // unit.
        return isPassenger ? PassengerMaxKph : FreightMaxKph;
    }
}
