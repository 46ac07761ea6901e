namespace NorraTia.Domain.Enums;

/// <summary>
/// Kind of rolling stock a physics profile describes.
/// </summary>
public enum PhysicsProfileKind
{
    Car = 0,
    DieselLoco = 1,
    SteamLoco = 2
}
