namespace NorraTia.Domain.Enums;

/// <summary>
/// Kind of passenger service.
/// </summary>
public enum PassengerServiceType
{
    Commuter = 0,
    Intercity = 1
}
