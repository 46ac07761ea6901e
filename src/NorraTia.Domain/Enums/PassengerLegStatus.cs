namespace NorraTia.Domain.Enums;

/// <summary>
/// Status of a leg of a passenger trip (stored by name).
/// </summary>
public enum PassengerLegStatus
{
    Planned = 0
}
