namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// How a spur schedule is chosen.
/// </summary>
public enum SpurScheduleSelectionMode
{
    RandomOne = 0,
    FirstMatch = 1,
    Random = RandomOne
}
