namespace NorraTia.Domain.Enums;

/// <summary>
/// Position from which an item photo was taken.
/// </summary>
public enum PhotoPosition
{
    Unknown = 0,
    Left = 1,
    Right = 2,
    Top = 3,
    Bottom = 4,
    Front = 5,
    Rear = 6,
    A_360_Front = 7,
    B_360_Back = 8,
    C_360_Left = 9,
    D_360_Right = 10,
    E_360_Top = 11,
    F_360_Underside = 12,
    LeftSide = 13,
    RightSide = 14,
    Other = 15,
    General = 16,
    Unspecified = 17,
    Side = 18
}
