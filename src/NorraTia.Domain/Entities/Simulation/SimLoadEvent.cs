/*
 * Records one step in a load's history: when it happened by episode, shift and game time, what
 * kind of event it was, where it happened and at what mile position, and who performed it. The
 * general Create fills every field and stamps a new id and CreatedAt. The second overload maps its
 * differently named arguments onto the general one.
 */
namespace NorraTia.Domain.Entities.Simulation;

public class SimLoadEvent
{
    public Guid Id { get; private set; }
    public Guid LoadId { get; private set; }
    /// <summary>
    /// Declared non-null, but Create sets only LoadId and leaves this navigation unset.
    /// </summary>
    public virtual SimLoad Load { get; private set; } = null!;
    public int EpisodeNumber { get; private set; }
    public int ShiftNumber { get; private set; }
    /// <summary>
    /// A TimeSpan, so it holds an offset of game time and carries no calendar day.
    /// </summary>
    public TimeSpan GameTime { get; private set; }
    public SimLoadEventType EventType { get; private set; }
    public string LocationName { get; private set; } = string.Empty;
    public string? Region { get; private set; }
    /// <summary>
    /// Copied from the caller; Create does not check it against the load's total distance.
    /// </summary>
    public decimal PositionMiles { get; private set; }
    public string Description { get; private set; } = string.Empty;
    public string PerformedBy { get; private set; } = string.Empty;
    public bool IsPlayerAction { get; private set; }
    public Guid? PerformedByOrganizationId { get; private set; }
    public DateTime CreatedAt { get; private set; }

    private SimLoadEvent() { }

    /// <summary>
    /// Optional arguments default to a non-player event with no organisation or region. A call with
    /// exactly ten positional arguments binds to the second overload, because C# prefers the
    /// candidate that needs no omitted optional parameters, and that overload drops the tenth bool.
    /// Pass isPlayerAction by name to reach this form.
    /// </summary>
    public static SimLoadEvent Create(
        Guid loadId,
        int episodeNumber,
        int shiftNumber,
        TimeSpan gameTime,
        SimLoadEventType eventType,
        string locationName,
        decimal positionMiles,
        string description,
        string performedBy,
        bool isPlayerAction = false,
        Guid? performedByOrganizationId = null,
        string? region = null)
    {
        return new SimLoadEvent
        {
            Id = Guid.NewGuid(),
            LoadId = loadId,
            EpisodeNumber = episodeNumber,
            ShiftNumber = shiftNumber,
            GameTime = gameTime,
            EventType = eventType,
            LocationName = locationName,
            Region = region,
            PositionMiles = positionMiles,
            Description = description,
            PerformedBy = performedBy,
            IsPlayerAction = isPlayerAction,
            PerformedByOrganizationId = performedByOrganizationId,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Form used by the daily boundary processor: the time is the elapsed time from shift start
    /// and the actor is the processor. The entity keeps no boundary flag; such events are never
    /// player actions.
    /// </summary>
    public static SimLoadEvent Create(
        Guid simLoadId,
        int episodeNumber,
        int shiftNumber,
        TimeSpan elapsedTimeFromShiftStart,
        SimLoadEventType eventType,
        string locationName,
        decimal positionMiles,
        string description,
        string processedBy,
        bool isDailyBoundaryEvent,
        string? locationRegion = null)
        => Create(simLoadId, episodeNumber, shiftNumber, elapsedTimeFromShiftStart, eventType,
            locationName, positionMiles, description, processedBy, region: locationRegion);
}
