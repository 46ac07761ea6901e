namespace NorraTia.Application.DTOs.OperationsGaming;

/// <summary>
/// Represents puzzle car to user car mapping details
/// </summary>
public record PuzzleCarMapping
{
    /// <summary>
    /// Gets or sets the mapped cars
    /// </summary>
    public List<MappedCar> MappedCars { get; init; } = new();
    
    /// <summary>
    /// Gets or sets the unmapped car types
    /// </summary>
    public List<string> UnmappedCarTypes { get; init; } = new();
    
    /// <summary>
    /// Gets or sets the total cars from collection
    /// </summary>
    public int TotalCarsFromCollection { get; init; }
    
    /// <summary>
    /// Gets or sets the total generic cars
    /// </summary>
    public int TotalGenericCars { get; init; }
    
    /// <summary>
    /// Whether every mapped car comes from the user's collection
    /// </summary>
    public bool IsFullyPersonalized => TotalGenericCars == 0 && MappedCars.Count > 0;
    
    /// <summary>
    /// Personalization percentage (0-100)
    /// </summary>
    public int PersonalizationPercentage => 
        MappedCars.Count == 0 ? 0 : (int)Math.Round(100.0 * TotalCarsFromCollection / MappedCars.Count);
}

/// <summary>
/// Represents a single mapped car between puzzle and user car
/// </summary>
public record MappedCar
{
    /// <summary>
    /// Gets or sets the puzzle car ID
    /// </summary>
    public string PuzzleCarId { get; init; } = string.Empty;
    
    /// <summary>
    /// Gets or sets the required type
    /// </summary>
    public string RequiredType { get; init; } = string.Empty;
    
    /// <summary>
    /// Gets or sets the user's car if available
    /// </summary>
    public GameCarDto? UserCar { get; init; }
    
    /// <summary>
    /// Whether this is a user car or generic
    /// </summary>
    public bool IsFromUserCollection => UserCar != null;
}
