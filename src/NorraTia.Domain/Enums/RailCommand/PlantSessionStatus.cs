namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Status of a plant (industry) session.
/// </summary>
public enum PlantSessionStatus
{
    Active = 0,
    Suspended = 1,
    Completed = 2
}
