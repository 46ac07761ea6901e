namespace NorraTia.Domain.Enums;

/// <summary>
/// Role a participant takes in a multiplayer operating session.
/// </summary>
public enum ParticipantRole
{
    Dispatcher = 0,
    Engineer = 1,
    Yardmaster = 2,
    Conductor = 3,
    TowerOperator = 4,
    Observer = 5,
    NodeOperator = 6,
    VisionOperator = 7
}
