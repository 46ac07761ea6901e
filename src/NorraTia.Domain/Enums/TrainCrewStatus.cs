namespace NorraTia.Domain.Enums;

/// <summary>
/// Status of a train crew.
/// </summary>
public enum TrainCrewStatus
{
    Active = 0
}
