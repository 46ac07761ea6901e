/*
 * Describes a stretch of line shared by passenger and freight trains: its end points, length,
 * track count, daily train counts, priority rule, conflict level and dispatching challenge. The
 * class has no factory or mutators, so code outside it can read these values but cannot create or
 * change them.
 */
namespace NorraTia.Domain.Entities.Simulation;

public class SimMixedTrafficCorridor
{
    public int Id { get; private set; }
    public string CorridorName { get; private set; } = string.Empty;
    public string CountryCode { get; private set; } = string.Empty;
    public string OriginPoint { get; private set; } = string.Empty;
    public string DestinationPoint { get; private set; } = string.Empty;
    /// <summary>
    /// Nullable, unlike TrackCount, so the length and the daily train counts may be absent.
    /// </summary>
    public int? LengthKm { get; private set; }
    public int TrackCount { get; private set; }
    public int? PassengerTrainsDay { get; private set; }
    public int? FreightTrainsDay { get; private set; }
    public string? PriorityRule { get; private set; }
    // 'Medium','High','Critical'
    public string ConflictLevel { get; private set; } = string.Empty;
    public string? DispatchingChallenge { get; private set; }

    private SimMixedTrafficCorridor() { }
}
