/*
 * Catalogs a real-world place such as a depot, yard or industry. It holds an optional railroad id,
 * an address, coordinates, milepost and notes, plus a research score with the time it was last
 * updated. Setters overwrite their fields without validation. The score setter alone clamps its
 * input and records a timestamp.
 */
namespace NorraTia.Domain.Entities.Prototype;

// PROTOTYPE ONLY - Location/Industry catalog
public class PrototypeLocation : NorraTia.SharedKernel.BaseEntity
{
    public string Name { get; private set; } = string.Empty;
    public string? LocationType { get; private set; } // Depot, Yard, Industry, Station, etc.
    public Guid? RailroadId { get; private set; }
    public string? State { get; private set; }
    public string? City { get; private set; }
    /// <summary>
    /// Starts as "USA" both here and through SetAddress's default, so it is only null when a caller
    /// passes null explicitly.
    /// </summary>
    public string? Country { get; private set; } = "USA";
    public decimal? Latitude { get; private set; }
    public decimal? Longitude { get; private set; }
    public string? Milepost { get; private set; }
    public string? Description { get; private set; }
    public string? HistoricalNotes { get; private set; }
    public int ResearchScore { get; private set; }
    public DateTimeOffset? LastResearchedAt { get; private set; }
    public Guid? SourceId { get; private set; }
    public string? DataStatus { get; private set; }
    public string? Purpose { get; private set; }

    // Navigation properties
    public PrototypeRailroad? Railroad { get; private set; }

    private PrototypeLocation() { }

    public static PrototypeLocation Create(string name, string? locationType = null, Guid? railroadId = null)
    {
        return new PrototypeLocation
        {
            Name = name,
            LocationType = locationType,
            RailroadId = railroadId,
            ResearchScore = 0
        };
    }

    public void SetAddress(string? city, string? state, string? country = "USA")
    {
        City = city;
        State = state;
        Country = country;
    }

    /// <summary>
    /// Both values are required together, and no latitude or longitude range check is done.
    /// </summary>
    public void SetCoordinates(decimal latitude, decimal longitude)
    {
        Latitude = latitude;
        Longitude = longitude;
    }

    public void SetMilepost(string? milepost)
    {
        Milepost = milepost;
    }

    /// <summary>
    /// Leaving historicalNotes out clears any notes already stored.
    /// </summary>
    public void SetDescription(string? description, string? historicalNotes = null)
    {
        Description = description;
        HistoricalNotes = historicalNotes;
    }

    /// <summary>
    /// Clamps to 0–100 instead of throwing: 150 is stored as 100 and -5 as 0. Each call also stamps
    /// LastResearchedAt, even when the score is unchanged.
    /// </summary>
    public void UpdateResearchScore(int score)
    {
        ResearchScore = Math.Clamp(score, 0, 100);
        LastResearchedAt = DateTimeOffset.UtcNow;
    }
}
