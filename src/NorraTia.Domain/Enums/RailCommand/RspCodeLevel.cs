namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Level of an RSP commodity code.
/// </summary>
public enum RspCodeLevel
{
    Commodity = 0,
    Category = 1,
    Group = 2,
    Class = 3,
    Product = 4
}
