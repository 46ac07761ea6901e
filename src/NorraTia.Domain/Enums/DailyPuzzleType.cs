namespace NorraTia.Domain.Enums;

/// <summary>
/// Enum representing all available Daily Analyst puzzle types.
/// </summary>
public enum DailyPuzzleType
{
    // Yard Basics (Level 1)
    Timesaver = 6,
    /// <summary>
    /// Values are sparse and grouped by level: Timesaver is 6, and later levels start at 12, 15, 30
    /// and 40. Never step through them by adding one.
    /// </summary>
    TimesaverDuo = 10,
    InglenookSidings = 11,

    // Yard Operations (Level 2)
    SwitchmansNightmare = 12,
    IndustrySwitching = 13,
    ClassificationYard = 14,

    // Main Line Operations (Level 3)
    MeetAndPass = 15,
    CrewAssignment = 20,
    PowerAssignment = 21,
    YardFlow = 22,

    // Division Operations (Level 4)
    DivisionBudget = 30,
    NetworkSchedule = 31,

    // Railroad Business (Levels 5-7)
    FleetPlanning = 40,
    CapacityPlanning = 41,
    CapitalAllocation = 42,
    RouteStrategy = 43,
    RailroadEmpire = 44
}
