namespace NorraTia.Application.Interfaces;

/// <summary>
/// Train consist information (aggregate data about the entire train).
/// </summary>
public record TrainConsistInfo
{
    /// <summary>
    /// Total number of cars.
    /// </summary>
    public int TotalCars { get; init; }

    /// <summary>
    /// Number of loaded cars.
    /// </summary>
    public int LoadedCars { get; init; }

    /// <summary>
    /// Number of empty cars.
    /// </summary>
    public int EmptyCars { get; init; }

    /// <summary>
    /// Total gross tonnage (weight) in US tons.
    /// </summary>
    public int TonnageGross { get; init; }

    /// <summary>
    /// Total train length in feet.
    /// </summary>
    public int LengthFeet { get; init; }

    /// <summary>
    /// Whether consist has hazardous material (HAZMAT) flags.
    /// </summary>
    public bool HasHazmat { get; init; }

    /// <summary>
    /// Whether consist has high/wide load (oversize) car(s).
    /// </summary>
    public bool HasHighWide { get; init; }

    /// <summary>
    /// Whether consist has passenger equipment.
    /// </summary>
    public bool HasPassengerEquipment { get; init; }

    /// <summary>
    /// Number of axles on the train.
    /// </summary>
    public int AxleCount { get; init; }

    /// <summary>
    /// Caboose/EOT device ID.
    /// </summary>
    public string? CabooseId { get; init; }
}
