namespace NorraTia.Domain.Enums;

/// <summary>
/// How a player is involved in a shipment or industry.
/// </summary>
public enum PlayerInvolvement
{
    None = 0,
    Shipper = 1,
    Receiver = 2,
    Ai = 3,
    Player = 4,
    PlayerRun = 5,
    Career = 6
}
