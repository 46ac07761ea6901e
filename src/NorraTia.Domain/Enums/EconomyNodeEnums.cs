namespace NorraTia.Domain.Enums;

/// <summary>
/// The physical source authority recording an occupancy signal.
/// </summary>
public enum OccupancySource
{
    /// <summary>Physical hardware detector.</summary>
    Physical = 0,

    /// <summary>Simulated state projection.</summary>
    Virtual = 1,

    /// <summary>Dispatcher override entry.</summary>
    Manual = 2
}

/// <summary>
/// The physical classification of link staging operational cells.
/// </summary>
public enum OperationsLocationType
{
    /// <summary>Operational classification track.</summary>
    Yard = 0,

    /// <summary>Industry spur track.</summary>
    Spur = 1,

    /// <summary>Storage departure track.</summary>
    Staging = 2,

    /// <summary>Terminal link crossing point.</summary>
    Interchange = 3,

    /// <summary>Main line switch node.</summary>
    Junction = 4,
    Industrial = 5,
    FiddleYard = 6
}

/// <summary>
/// The diagnostic action mode of a hardware switch controller.
/// </summary>
public enum OperationMode
{
    /// <summary>Direct manual trigger.</summary>
    Manual = 0,

    /// <summary>Full programmatic control.</summary>
    Automatic = 1,

    /// <summary>Fleeting / interactive guarded mode.</summary>
    SemiAutomatic = 2,

    /// <summary>Hardware port testing.</summary>
    Test = 3,

    /// <summary>Emergency kill lock.</summary>
    EmergencyStop = 4
}
