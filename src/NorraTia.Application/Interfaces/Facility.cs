/*
 * Defines a configurable facility made of blocks, with designated entry and exit blocks and
 * nullable settings that apply by facility type. A free-form parameter dictionary holds anything
 * else. Request and result classes describe asking to admit a train and what applies once it
 * enters. Further classes hold runtime state for yard tracks, single-track authority and station
 * platforms, plus result shapes for meet/pass resolution and hump classification.
 */
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Application.Interfaces;

public class Facility
{
    /// <summary>
    /// Each instance gets a fresh Guid unless one is supplied, so two facilities built without an
    /// Id never share one.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; init; } = string.Empty;
    public string? Description { get; init; }
    public FacilityType Type { get; init; }
    public bool IsEnabled { get; init; } = true;
    /// <summary>
    /// Holds every block of the facility; nothing here checks that the entry and exit lists are
    /// drawn from it.
    /// </summary>
    public List<string> BlockIds { get; init; } = [];

    /// <summary>
    /// Designated entry point(s) into this facility — the block(s) a train
    /// crosses to OFFER itself to this facility.
    /// </summary>
    public List<string> EntryBlockIds { get; init; } = [];

    /// <summary>
    /// Designated exit point(s) out of this facility — the block(s) a train
    /// crosses to LEAVE it.
    /// </summary>
    public List<string> ExitBlockIds { get; init; } = [];

    // Type-specific settings
    public TrainDescription? AdmissionFilter { get; init; }   // only for Yard, Station
    public int? MaxCapacity { get; init; }                     // platforms, tracks
    public string? AllowedDirection { get; init; }             // SingleTrackMainline
    public int? SpeedLimitMph { get; init; }                   // Yard
    public int? DefaultDwellTimeSeconds { get; init; }         // Station

    // Extensible key-value parameters for future expansion
    public Dictionary<string, object> Parameters { get; init; } = [];
}

public class FacilityAdmissionRequest
{
    public Guid TrainId { get; init; }
    public string? Direction { get; init; }
    // Physical length (scale feet) and speed (scale mph) of the train.
    public decimal? TrainLengthScaleFeet { get; init; }
    public int? TrainSpeedMph { get; init; }
}

public class FacilityAdmissionResult
{
    /// <summary>
    /// Allowed is the only verdict field; the other three are filled only by the matching factory.
    /// </summary>
    public bool Allowed { get; init; }
    public string? DenyReason { get; init; }
    public int? SpeedLimitOverride { get; init; }      // Yard: override global speed on approach
    public string? AssignedBlockId { get; init; }      // Yard: specific track assigned

    /// <summary>
    /// Sets Allowed to true and leaves DenyReason null; Allow(10) gives a speed override of 10 with
    /// no assigned block.
    /// </summary>
    public static FacilityAdmissionResult Allow(int? speedLimit = null, string? assignedBlock = null)
        => new() { Allowed = true, SpeedLimitOverride = speedLimit, AssignedBlockId = assignedBlock };

    /// <summary>
    /// Sets Allowed to false and leaves both overrides null, so a denial carries only its reason.
    /// </summary>
    public static FacilityAdmissionResult Deny(string reason)
        => new() { Allowed = false, DenyReason = reason };
}

public class FacilityEntryResult
{
    public int? SpeedLimitMph { get; init; }
    public bool ShouldStop { get; init; }
    public int? DwellTimeSeconds { get; init; }
    public string? AssignedTrack { get; init; }
    /// <summary>
    /// Starts as an empty list, so callers can append messages without a null check.
    /// </summary>
    public List<string> Messages { get; init; } = [];
}

// Facility-specific state
public class YardTrackState
{
    public string BlockId { get; init; } = string.Empty;
    public int TrackIndex { get; init; }
    public bool IsOccupied { get; init; }
    public Guid? OccupyingTrainId { get; init; }
    public string? OccupyingTrainName { get; init; }
}

public class SingleTrackAuthorityState
{
    public Guid? AuthorizedTrainId { get; init; }
    public string? AuthorizedDirection { get; init; }
    public DateTime? GrantedAtUtc { get; init; }
    /// <summary>
    /// Starts empty; nothing here enforces an order or rules out duplicate ids.
    /// </summary>
    public List<Guid> WaitingTrainIds { get; init; } = [];
}

public class StationState
{
    public List<PlatformState> Platforms { get; init; } = [];
    /// <summary>
    /// Both counts are recomputed on each read. Capacity equals the number of platform entries
    /// whatever their occupancy, so three platforms with one occupied give 3 and 1.
    /// </summary>
    public int TotalCapacity => Platforms.Count;
    public int OccupiedCount => Platforms.Count(p => p.IsOccupied);
}

public class PlatformState
{
    /// <summary>
    /// Has no default, unlike BlockId, so it is null unless the creator sets it.
    /// </summary>
    public string PlatformName { get; init; }
    public string BlockId { get; init; } = string.Empty;
    public bool IsOccupied { get; init; }
    public Guid? OccupyingTrainId { get; init; }
    public string? OccupyingTrainName { get; init; }
    public DateTime? ArrivalTime { get; init; }
    public int? ScheduledDwellSeconds { get; init; }
}

// Supporting types for algorithms
public class MeetPassResolution
{
    public Guid MainlineTrainId { get; init; }
    public Guid SidingTrainId { get; init; }
    public string SidingBlockId { get; init; } = string.Empty;
    public string Reason { get; init; } = string.Empty;
}

public class HumpClassificationPlan
{
    public Guid TrainId { get; init; }
    public List<ClassificationAssignment> Assignments { get; init; } = [];
    /// <summary>
    /// Counts assignments, not distinct CarId values, so a car listed twice counts twice.
    /// </summary>
    public int TotalCars => Assignments.Count;
}

public class ClassificationAssignment
{
    public Guid CarId { get; init; }
    /// <summary>
    /// Has no default and is null unless the creator sets it.
    /// </summary>
    public string Destination { get; init; }
    public string ClassificationTrackId { get; init; } = string.Empty;
    public int SequenceNumber { get; init; }
}
