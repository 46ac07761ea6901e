namespace NorraTia.Domain.Enums;

/// <summary>
/// Railroad department job category for functional grouping of roles.
/// </summary>
public enum JobCategory
{
    /// <summary>Executive and management positions.</summary>
    Executive = 0,

    /// <summary>Operations and dispatching positions.</summary>
    Dispatcher = 1,

    /// <summary>Locomotive operating personnel.</summary>
    Engineer = 2,

    /// <summary>Train crew positions.</summary>
    Conductor = 3,

    /// <summary>Yard operations positions.</summary>
    Yardmaster = 4,

    /// <summary>Tower and interlocking positions.</summary>
    TowerOperator = 5,

    /// <summary>Mechanical inspection positions.</summary>
    Inspector = 6,

    /// <summary>Mechanical shop positions.</summary>
    Mechanic = 7,

    /// <summary>Train service positions.</summary>
    Brakeman = 8,

    /// <summary>Signal and communications maintenance.</summary>
    SignalMaintainer = 9,

    /// <summary>Maintenance of way supervision.</summary>
    MOWForeman = 10,

    /// <summary>Station and passenger services.</summary>
    StationAgent = 11
}
