namespace NorraTia.Application.Interfaces;

/// <summary>
/// Summary report of yard car inventory.
/// </summary>
public record YardInventoryReport
{
    /// <summary>Indicates if the report was generated successfully.</summary>
    public bool Success { get; init; }

    /// <summary>Error message if Success is false.</summary>
    public string? ErrorMessage { get; init; }

    /// <summary>Total number of cars in the yard.</summary>
    public int TotalCars { get; init; }

    /// <summary>Number of loaded cars.</summary>
    public int LoadedCars { get; init; }

    /// <summary>Number of empty cars.</summary>
    public int EmptyCars { get; init; }

    /// <summary>Number of bad order cars.</summary>
    public int BadOrderCars { get; init; }

    /// <summary>Number of foreign railroad cars.</summary>
    public int ForeignCars { get; init; }

    /// <summary>Number of tracks with cars.</summary>
    public int TracksOccupied { get; init; }

    /// <summary>Number of available tracks.</summary>
    public int TracksAvailable { get; init; }

    /// <summary>Yard utilization percentage (0-100).</summary>
    public double YardUtilizationPercent { get; init; }

    /// <summary>Car counts by destination.</summary>
    public Dictionary<string, int> CarsByDestination { get; init; } = new();

    /// <summary>Car counts by car type.</summary>
    public Dictionary<string, int> CarsByType { get; init; } = new();

    /// <summary>Narrative summary of the report.</summary>
    public string NarrativeSummary { get; init; } = string.Empty;

    /// <summary>Simulation credits charged.</summary>
    public int CreditsCharged { get; init; }

    /// <summary>
    /// Creates a failed report.
    /// </summary>
    public static YardInventoryReport Error(string message) => new()
    {
        Success = false,
        ErrorMessage = message
    };
}
