/*
 * Names the side or subject an item photo shows, as a number; an unset field reads as 0, Unknown.
 */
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
    /// <summary>
    /// The six 360 views run A to F as 7 to 12, so sorting by value keeps them in letter order.
    /// </summary>
    A_360_Front = 7,
    B_360_Back = 8,
    C_360_Left = 9,
    D_360_Right = 10,
    E_360_Top = 11,
    F_360_Underside = 12,
    /// <summary>
    /// These are separate values from Left (1) and Right (2), so a check for one does not match the
    /// other.
    /// </summary>
    LeftSide = 13,
    RightSide = 14,
    Other = 15,
    General = 16,
    Unspecified = 17,
    Side = 18,
    AAR = 19,
    AngleLeftFrontDiagonal = 20,
    AngleRightRearDiagonal = 21,
    CabInterior = 22,
    ControlStand = 23,
    DOTInspection = 24,
    Diagram = 25,
    EndA = 26,
    EndB = 27,
    EquipmentView = 28,
    FrontCoupler = 29,
    FrontTruck = 30,
    Manufacturer = 31,
    PackagingLabel = 32,
    RailroadMarkings = 33,
    RearCoupler = 34,
    RearTruck = 35
}
