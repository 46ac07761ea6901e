namespace NorraTia.Domain.Enums;

/// <summary>
/// Status of a passenger trip (stored by name).
/// </summary>
public enum PassengerTripStatus
{
    Planned = 0
}
