namespace NorraTia.Domain.Enums.Hardware;

/// <summary>
/// Type of a DCC command.
/// </summary>
public enum DccCommandType
{
    Speed = 0,
    Emergency = 1,
    Accessory = 2,
    Function = 3,
    Power = 4
}
