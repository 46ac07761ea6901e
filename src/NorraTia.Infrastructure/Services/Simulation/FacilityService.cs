/*
 * Keeps per-layout facility records along with the live state each kind needs: yard track
 * occupancy, single-track authority with a waiting list, and station platform assignments.
 * RegisterFacility stores a facility and builds its runtime state, and UnregisterFacility drops
 * both. Most other calls look a facility up by layout and id and return a neutral value when it is
 * missing. Entry and exit events are dispatched by facility type to handlers that park, assign,
 * grant or release, while grade, hump and meet/pass calls compute answers from facility parameters
 * and the simulation engine's train list. ProcessTick releases single-track authority once its
 * holder is no longer on the facility's blocks.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.ValueObjects;

namespace NorraTia.Infrastructure.Services.Simulation;

/// <summary>
/// Manages active facilities per layout session.
/// Facilities are spatial overlays bound to blocks — yard tracks, stations,
/// single-track territories, speed zones, grade sections, signal authority.
///
/// Per-layout state isolation: multiple clients on the SAME layout share the
/// same runtime state (track occupancy, single-track authority, platform assignments).
/// </summary>
public class FacilityService : IFacilityService
{
    private readonly ILogger<FacilityService> _logger;
    /// <summary>
    /// Source of the live train list (ids, names, speeds, directions, current blocks, consists); a
    /// null state is handled at every call site.
    /// </summary>
    private readonly ISimulationEngine _simulationEngine;
    /// <summary>
    /// Decides whether a train fits a description, and is used both for admission filters and for
    /// choosing which parked train to retrieve.
    /// </summary>
    private readonly ITrainDescriptionService _trainDescriptionService;

    // Facility registry: layoutId → (facilityId → Facility)
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<Guid, Facility>> _layoutFacilities = new();

    // Runtime state for each facility type
    // Yard: trackBlockId → trainId occupying it (null = empty)
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<Guid, ConcurrentDictionary<string, Guid?>>> _yardOccupancy = new();

    // Single-track: facilityId → current authorized train + waiting queue
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<Guid, SingleTrackAuthorityRuntime>> _singleTrackAuthority = new();

    // Station: facilityId → platform assignments
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<Guid, ConcurrentDictionary<string, PlatformRuntime>>> _platformAssignments = new();

    public FacilityService(
        ILogger<FacilityService> logger,
        ISimulationEngine simulationEngine,
        ITrainDescriptionService trainDescriptionService)
    {
        _logger = logger;
        _simulationEngine = simulationEngine;
        _trainDescriptionService = trainDescriptionService;
    }

    // ==================== Facility Registry ====================

    public void RegisterFacility(Guid layoutId, Facility facility)
    {
        // Facilities are keyed by Id within their layout, so registering an Id that already exists
        // replaces the earlier record. InitializeFacilityState then rebuilds that facility's
        // runtime state from scratch, so re-registering clears its parked trains, authority
        // holder, waiting list and platform assignments.
        var layoutMap = _layoutFacilities.GetOrAdd(layoutId, _ => new ConcurrentDictionary<Guid, Facility>());
        layoutMap[facility.Id] = facility;

        // Initialize runtime state for known types
        InitializeFacilityState(layoutId, facility);

        _logger.LogInformation("Registered facility '{Name}' ({Type}) with {BlockCount} blocks on layout {LayoutId}",
            facility.Name, facility.Type, facility.BlockIds.Count, layoutId);
    }

    /// <summary>
    /// Removes the record and then all runtime state for the id; cleanup runs even when the layout
    /// has no registry.
    /// </summary>
    public void UnregisterFacility(Guid layoutId, Guid facilityId)
    {
        if (_layoutFacilities.TryGetValue(layoutId, out var facilities))
        {
            facilities.TryRemove(facilityId, out _);
        }

        CleanupFacilityState(layoutId, facilityId);
    }

    /// <summary>
    /// Returns a copied list, so later registrations don't change it; an unknown layout yields an
    /// empty array rather than null.
    /// </summary>
    public IReadOnlyList<Facility> GetFacilities(Guid layoutId)
    {
        if (_layoutFacilities.TryGetValue(layoutId, out var facilities))
            return facilities.Values.ToList();
        return Array.Empty<Facility>();
    }

    public IReadOnlyList<Facility> GetFacilities(Guid layoutId, FacilityType type)
    {
        return GetFacilities(layoutId).Where(f => f.Type == type).ToList();
    }

    public Facility? GetFacilityForBlock(Guid layoutId, string blockId)
    {
        // If several facilities list the same block, the one returned is whichever comes first in
        // the registry's enumeration, which ConcurrentDictionary does not order by registration.
        return GetFacilities(layoutId).FirstOrDefault(f => f.BlockIds.Contains(blockId));
    }

    // ==================== Admission ====================

    public FacilityAdmissionResult CheckAdmission(Guid layoutId, Guid facilityId, FacilityAdmissionRequest request)
    {
        // Checks run in a fixed order and the first failing one decides the reason: missing,
        // disabled, direction, filter, capacity.
        var facility = GetFacilityById(layoutId, facilityId);
        if (facility == null)
            return FacilityAdmissionResult.Deny("Facility not found");

        if (!facility.IsEnabled)
            return FacilityAdmissionResult.Deny("Facility is disabled");

        // Direction enforcement (for one-way single-track)
        if (facility.AllowedDirection != null && request.Direction != null
            && !string.Equals(facility.AllowedDirection, request.Direction, StringComparison.OrdinalIgnoreCase))
        {
            // Direction is enforced only when both the facility and the request name one, compared
            // ignoring case; e.g. allowed "East" with request "east" passes, and a request with no
            // direction passes this step.
            return FacilityAdmissionResult.Deny($"Direction '{request.Direction}' not allowed (requires '{facility.AllowedDirection}')");
        }

        // Train filter
        if (facility.AdmissionFilter != null)
        {
            // Facilities without a filter admit any train at this step; otherwise the description
            // service decides.
            var matches = _trainDescriptionService.MatchesTrain(layoutId, request.TrainId, facility.AdmissionFilter);
            if (!matches)
                return FacilityAdmissionResult.Deny("Train does not match admission filter");
        }

        // Capacity check (simplified — trains on the facility's blocks)
        if (facility.MaxCapacity.HasValue)
        {
            // Occupancy is counted from the simulation's trains whose current block is one of the
            // facility's blocks, not from yard or platform runtime state; with no simulation state
            // the count is 0.
            var currentOccupancy = CountTrainsInFacility(layoutId, facility);
            // The test is >=, so with MaxCapacity 2 and two trains already on its blocks a third
            // is denied; MaxCapacity 0 denies every train.
            if (currentOccupancy >= facility.MaxCapacity.Value)
                return FacilityAdmissionResult.Deny($"Facility at capacity ({currentOccupancy}/{facility.MaxCapacity})");
        }

        // Admission passes on the facility's speed limit, which may be null, with null as the
        // second value.
        return FacilityAdmissionResult.Allow(facility.SpeedLimitMph, null);
    }

    // ==================== Train Lifecycle ====================

    public FacilityEntryResult OnTrainEntered(Guid layoutId, Guid facilityId, Guid trainId, string blockId)
    {
        // An unknown facility yields a default FacilityEntryResult with nothing set beyond its
        // defaults.
        var facility = GetFacilityById(layoutId, facilityId);
        if (facility == null)
            return new FacilityEntryResult();

        // This base result is returned as is only for types without a handler; each handler builds
        // a new result and sets speed and dwell its own way, so the result parameter the handlers
        // receive is not what comes back.
        var result = new FacilityEntryResult
        {
            SpeedLimitMph = facility.SpeedLimitMph,
            DwellTimeSeconds = facility.DefaultDwellTimeSeconds,
        };

        // Yard, station and single-track entries change runtime state; gradient and
        // speed-restriction entries only compute a result.
        switch (facility.Type)
        {
            case FacilityType.HiddenYard:
                return HandleYardEntry(layoutId, facilityId, trainId, blockId, facility, result);

            case FacilityType.Station:
                return HandleStationEntry(layoutId, facilityId, trainId, blockId, facility, result);

            case FacilityType.SingleTrack:
            case FacilityType.OneWayTrack:
                // OneWayTrack entries go through the same authority request as SingleTrack ones.
                return HandleSingleTrackEntry(layoutId, facilityId, trainId, facility, result);

            case FacilityType.Gradient:
                return HandleGradientEntry(layoutId, facilityId, trainId, facility, result);

            case FacilityType.SpeedRestriction:
            case FacilityType.SignalZone:
                return HandleSpeedRestrictionEntry(facility, result);

            default:
                return result;
        }
    }

    public void OnTrainExited(Guid layoutId, Guid facilityId, Guid trainId, string blockId)
    {
        // Exit undoes only the state that entry created: yard track, platform, or authority and
        // queue place; other types keep no per-train state, so nothing happens for them.
        var facility = GetFacilityById(layoutId, facilityId);
        if (facility == null) return;

        switch (facility.Type)
        {
            case FacilityType.HiddenYard:
                // A yard exit frees whichever track the yard recorded for this train.
                RemoveTrainFromYard(layoutId, facilityId, trainId);
                break;

            case FacilityType.Station:
                // Frees every platform this train holds, not just the block it left, so blockId is
                // not consulted.
                ReleasePlatformByTrain(layoutId, facilityId, trainId);
                break;

            case FacilityType.SingleTrack:
            case FacilityType.OneWayTrack:
                // Releasing also drops the train from the waiting list, so a train that exits
                // while still queued leaves no stale entry.
                ReleaseSingleTrackAuthority(layoutId, facilityId, trainId);
                break;
        }
    }

    // ==================== Yard Operations ====================

    public string? ParkTrainInYard(Guid layoutId, Guid facilityId, Guid trainId)
    {
        // Both lookups must succeed; occupancy exists only for HiddenYard facilities, so parking
        // on any other type returns null.
        var facility = GetFacilityById(layoutId, facilityId);
        var occupancy = GetYardOccupancy(layoutId, facilityId);
        if (facility == null || occupancy == null) return null;

        // Find first empty track
        foreach (var blockId in facility.BlockIds)
        {
            // Tracks are tried in BlockIds order and a block counts only if registration recorded
            // it as empty; e.g. with tracks [Y1, Y2, Y3] and Y1 taken, the train goes to Y2 and
            // "Y2" is returned.
            if (occupancy.TryGetValue(blockId, out var occupant) && occupant == null)
            {
                occupancy[blockId] = trainId;
                _logger.LogDebug("Parked train {TrainId} in yard track {BlockId}", trainId, blockId);
                return blockId;
            }
        }

        // A full yard returns null, which HandleYardEntry turns into its "Yard full" message.
        _logger.LogWarning("Hidden yard {FacilityId} is full, cannot park train {TrainId}", facilityId, trainId);
        return null;
    }

    /// <summary>
    /// Returns the first parked train, in BlockIds order, that meets matchCriteria (any parked
    /// train when it is null) and frees its track; null when the yard is empty, nothing matches, or
    /// the facility is not a yard.
    /// </summary>
    public Guid? RetrieveFromYard(Guid layoutId, Guid facilityId, TrainDescription? matchCriteria = null)
    {
        var facility = GetFacilityById(layoutId, facilityId);
        var occupancy = GetYardOccupancy(layoutId, facilityId);
        if (facility == null || occupancy == null) return null;

        foreach (var blockId in facility.BlockIds)
        {
            if (occupancy.TryGetValue(blockId, out var occupant) && occupant != null)
            {
                // Check match criteria
                if (matchCriteria != null && !_trainDescriptionService.MatchesTrain(layoutId, occupant.Value, matchCriteria))
                    continue;

                // Clearing the track is what makes the train count as gone from the yard.
                occupancy[blockId] = null;
                _logger.LogDebug("Retrieved train {TrainId} from yard track {BlockId}", occupant, blockId);
                return occupant;
            }
        }

        return null;
    }

    public IReadOnlyList<YardTrackState> GetYardState(Guid layoutId, Guid facilityId)
    {
        var facility = GetFacilityById(layoutId, facilityId);
        var occupancy = GetYardOccupancy(layoutId, facilityId);
        if (facility == null || occupancy == null) return Array.Empty<YardTrackState>();

        // The simulation state is read once and used only to turn occupant ids into names; a train
        // absent from it, or a null state, leaves the name null while the track still reads as
        // occupied.
        var state = _simulationEngine.GetState(layoutId);
        var result = new List<YardTrackState>();
        var idx = 0;

        foreach (var blockId in facility.BlockIds)
        {
            // TrackIndex counts from 0 in BlockIds order, e.g. the third listed block reports
            // TrackIndex 2.
            var trainId = occupancy.TryGetValue(blockId, out var occ) ? occ : null;
            var trainName = trainId.HasValue
                ? state?.VirtualTrains.FirstOrDefault(t => t.Id == trainId.Value)?.Name
                : null;

            result.Add(new YardTrackState
            {
                BlockId = blockId,
                TrackIndex = idx++,
                IsOccupied = trainId.HasValue,
                OccupyingTrainId = trainId,
                OccupyingTrainName = trainName,
            });
        }

        return result;
    }

    // ==================== Single Track ====================

    public bool RequestSingleTrackAuthority(Guid layoutId, Guid facilityId, Guid trainId, string direction)
    {
        // Returns false for facilities with no authority state, which covers every type except
        // SingleTrack and OneWayTrack.
        var auth = GetSingleTrackAuth(layoutId, facilityId);
        if (auth == null) return false;

        // Grant, release and the tick's holder read lock on the runtime object, so a grant and a
        // release for the same facility cannot interleave.
        lock (auth)
        {
            // Grant if no one is holding authority
            if (auth.AuthorizedTrainId == null)
            {
                auth.AuthorizedTrainId = trainId;
                auth.AuthorizedDirection = direction;
                auth.GrantedAtUtc = DateTime.UtcNow;
                // A train granted authority leaves the waiting list, so a queued train that asks
                // again after a release is not listed as both holder and waiter.
                auth.WaitingTrainIds.Remove(trainId);

                _logger.LogDebug("Single track authority granted to {TrainId} direction {Direction}", trainId, direction);
                return true;
            }

            // If requesting from same train, allow (re-entry)
            if (auth.AuthorizedTrainId == trainId)
                return true;

            // Queue the train
            if (!auth.WaitingTrainIds.Contains(trainId))
                auth.WaitingTrainIds.Add(trainId);

            // A repeat request from the holder returns true above without touching direction or
            // grant time; any other train is queued once, in arrival order, and gets false.
            // Nothing here or in release promotes the head of the queue, so a waiting train gains
            // authority only by requesting again after the holder has released.
            return false;
        }
    }

    public void ReleaseSingleTrackAuthority(Guid layoutId, Guid facilityId, Guid trainId)
    {
        var auth = GetSingleTrackAuth(layoutId, facilityId);
        if (auth == null) return;

        lock (auth)
        {
            // Only the current holder can clear authority; a release from another train only
            // removes that train from the waiting list. Direction and grant time are cleared with
            // the holder so the record reads as fully free.
            if (auth.AuthorizedTrainId == trainId)
            {
                auth.AuthorizedTrainId = null;
                auth.AuthorizedDirection = null;
                auth.GrantedAtUtc = null;
                _logger.LogDebug("Single track authority released by {TrainId}", trainId);
            }

            auth.WaitingTrainIds.Remove(trainId);
        }
    }

    public SingleTrackAuthorityState? GetSingleTrackState(Guid layoutId, Guid facilityId)
    {
        var auth = GetSingleTrackAuth(layoutId, facilityId);
        if (auth == null) return null;

        // Returns a copy, including a new list of waiting ids, so callers cannot change the live
        // queue through it; null means the facility has no authority state.
        return new SingleTrackAuthorityState
        {
            AuthorizedTrainId = auth.AuthorizedTrainId,
            AuthorizedDirection = auth.AuthorizedDirection,
            GrantedAtUtc = auth.GrantedAtUtc,
            WaitingTrainIds = auth.WaitingTrainIds.ToList(),
        };
    }

    // ==================== Station Operations ====================

    public string? AssignPlatform(Guid layoutId, Guid facilityId, Guid trainId, string? preferredPlatform = null)
    {
        // Platform state exists only for Station facilities; for other types, or an unknown id,
        // the result is null.
        var platforms = GetPlatforms(layoutId, facilityId);
        if (platforms == null) return null;

        // Try preferred platform first
        if (preferredPlatform != null && platforms.TryGetValue(preferredPlatform, out var pref) && !pref.IsOccupied)
        {
            // The preferred platform is used only when it names an existing, free platform block;
            // otherwise the search falls through to any free one, e.g. preferring a busy "B2" may
            // still yield "B3".
            pref.IsOccupied = true;
            pref.OccupyingTrainId = trainId;
            pref.ArrivalTime = DateTime.UtcNow;
            return preferredPlatform;
        }

        // Find first available platform
        foreach (var (blockId, platform) in platforms)
        {
            // ConcurrentDictionary does not promise enumeration order, so the free platform picked
            // here need not be the first one in BlockIds.
            if (!platform.IsOccupied)
            {
                platform.IsOccupied = true;
                platform.OccupyingTrainId = trainId;
                platform.ArrivalTime = DateTime.UtcNow;
                // The block id is returned, not the PlatformName such as "Platform 2".
                return blockId;
            }
        }

        return null; // No platform available
    }

    /// <summary>
    /// Frees a platform by its block id whoever occupies it; an unknown block or a non-station
    /// facility is ignored.
    /// </summary>
    public void ReleasePlatform(Guid layoutId, Guid facilityId, string platformBlockId)
    {
        var platforms = GetPlatforms(layoutId, facilityId);
        if (platforms == null) return;

        if (platforms.TryGetValue(platformBlockId, out var platform))
        {
            platform.IsOccupied = false;
            platform.OccupyingTrainId = null;
            platform.ArrivalTime = null;
        }
    }

    public StationState GetStationState(Guid layoutId, Guid facilityId)
    {
        var platforms = GetPlatforms(layoutId, facilityId);
        // A non-station or unknown facility gives an empty StationState rather than null.
        if (platforms == null) return new StationState();

        // Train names come from the simulation state; ScheduledDwellSeconds is copied from the
        // runtime record as stored.
        var state = _simulationEngine.GetState(layoutId);
        return new StationState
        {
            Platforms = platforms.Select(kvp => new PlatformState
            {
                BlockId = kvp.Key,
                PlatformName = kvp.Value.PlatformName,
                IsOccupied = kvp.Value.IsOccupied,
                OccupyingTrainId = kvp.Value.OccupyingTrainId,
                OccupyingTrainName = kvp.Value.OccupyingTrainId.HasValue
                    ? state?.VirtualTrains.FirstOrDefault(t => t.Id == kvp.Value.OccupyingTrainId.Value)?.Name
                    : null,
                ArrivalTime = kvp.Value.ArrivalTime,
                ScheduledDwellSeconds = kvp.Value.ScheduledDwellSeconds,
            }).ToList(),
        };
    }

    // ==================== Meet/Pass ====================

    public MeetPassResolution ResolveMeetPass(Guid layoutId, Guid facilityId, Guid train1Id, Guid train2Id)
    {
        var facility = GetFacilityById(layoutId, facilityId);
        var state = _simulationEngine.GetState(layoutId);

        // Without the facility or simulation state the call still answers, keeping train1 on the
        // mainline with an empty siding block and the reason "No data".
        if (facility == null || state == null)
            return new MeetPassResolution { MainlineTrainId = train1Id, SidingTrainId = train2Id, SidingBlockId = "", Reason = "No data" };

        var t1 = state.VirtualTrains.FirstOrDefault(t => t.Id == train1Id);
        var t2 = state.VirtualTrains.FirstOrDefault(t => t.Id == train2Id);

        // A train missing from the simulation counts as speed 0, so a known moving train wins the
        // mainline over it.
        var t1Speed = t1?.CurrentSpeed ?? 0;
        var t2Speed = t2?.CurrentSpeed ?? 0;

        // Mainline = higher priority (speed as proxy if no priority defined)
        var siding = facility.BlockIds.FirstOrDefault() ?? "";

        // The siding is the facility's first block (or "" if it has none), and ties go to train1;
        // e.g. speeds 30 and 45 put train2 on the mainline and train1 into the siding, while 30
        // and 30 keep train1 on the mainline.
        if (t1Speed >= t2Speed)
        {
            return new MeetPassResolution
            {
                MainlineTrainId = train1Id,
                SidingTrainId = train2Id,
                SidingBlockId = siding,
                Reason = "Train 1 has higher priority or speed",
            };
        }

        return new MeetPassResolution
        {
            MainlineTrainId = train2Id,
            SidingTrainId = train1Id,
            SidingBlockId = siding,
            Reason = "Train 2 has higher priority or speed",
        };
    }

    // ==================== Gradient ====================

    public int CalculateGradeSpeedLimit(Guid layoutId, Guid facilityId, Guid trainId)
    {
        // An unknown facility gives 60 MPH, the same base used when the facility has no
        // SpeedLimitMph.
        var facility = GetFacilityById(layoutId, facilityId);
        if (facility == null) return 60;

        var gradePct = GetDecimalParam(facility, "gradePercent", 0m);
        var maxMph = facility.SpeedLimitMph ?? 60;

        // Each percent of grade costs 8 MPH (simplified)
        var gradePenalty = (int)(Math.Abs(gradePct) * 8m);
        // The penalty is the absolute grade times 8, truncated toward zero, and the result never
        // drops below 5. E.g. grade 2.5 with a 40 MPH limit gives 40 − 20 = 20; grade −3.2 with no
        // limit gives 60 − 25 = 35; grade 8 with 40 gives −24, raised to 5. Downhill and uphill
        // grades cost the same.
        return Math.Max(5, maxMph - gradePenalty);
    }

    public bool RequiresHelperEngine(Guid layoutId, Guid facilityId, Guid trainId)
    {
        var facility = GetFacilityById(layoutId, facilityId);
        if (facility == null) return false;

        var gradePct = GetDecimalParam(facility, "gradePercent", 0m);
        var threshold = GetDecimalParam(facility, "helperThresholdPercent", 2.5m);
        // Sign is ignored here too and the comparison is inclusive: with the default threshold
        // 2.5, grades of 2.5 or −2.5 need a helper and 2.4 does not. A facility without
        // gradePercent needs one only if its threshold is 0 or less.
        return Math.Abs(gradePct) >= threshold;
    }

    // ==================== Hump ====================

    public HumpClassificationPlan? StartHumpOperation(Guid layoutId, Guid facilityId, Guid trainId)
    {
        var facility = GetFacilityById(layoutId, facilityId);
        var state = _simulationEngine.GetState(layoutId);
        // When the facility, the state or the train is missing, a plan with only TrainId set is
        // returned.
        if (facility == null || state == null) return new HumpClassificationPlan { TrainId = trainId };

        var train = state.VirtualTrains.FirstOrDefault(t => t.Id == trainId);
        if (train == null) return new HumpClassificationPlan { TrainId = trainId };

        // Simplified: distribute cars across classification tracks round-robin
        var classTracks = facility.BlockIds.Skip(1).ToList(); // First block = apron, rest = classification
        var assignments = new List<ClassificationAssignment>();
        var i = 0;
        foreach (var carId in train.ConsistCarIds)
        {
            // The first block is treated as the apron, and cars cycle over the remaining blocks in
            // consist order; e.g. blocks [H, C1, C2] with five cars give C1, C2, C1, C2, C1 with
            // sequence numbers 0 to 4. With a single block, every car is assigned to that block.
            // Math.Max keeps the modulo from dividing by zero.
            var trackIdx = i % Math.Max(1, classTracks.Count);
            assignments.Add(new ClassificationAssignment
            {
                CarId = carId,
                ClassificationTrackId = classTracks.Count > 0 ? classTracks[trackIdx] : facility.BlockIds[0],
                SequenceNumber = i++,
            });
        }

        return new HumpClassificationPlan
        {
            TrainId = trainId,
            Assignments = assignments,
        };
    }

    /// <summary>
    /// The result depends only on carWeightTons and the bounds are exclusive: 81 tons gives 2,
    /// exactly 80 gives 3, exactly 30 gives 4.
    /// </summary>
    public int GetRetarderSpeed(Guid layoutId, Guid facilityId, string classificationTrackId, decimal carWeightTons)
    {
        // Retarder setting based on car weight
        if (carWeightTons > 80m) return 2; // Heavy: slow retarder
        if (carWeightTons > 30m) return 3; // Medium
        return 4; // Light: faster
    }

    // ==================== Simulation Tick ====================

    public void ProcessTick(Guid layoutId, TimeSpan elapsed)
    {
        // Only enabled facilities are visited, and only the SingleTrack type has per-tick work; an
        // unknown layout is a no-op.
        if (!_layoutFacilities.TryGetValue(layoutId, out var facilities))
            return;

        foreach (var facility in facilities.Values.Where(f => f.IsEnabled))
        {
            switch (facility.Type)
            {
                case FacilityType.SingleTrack:
                    ProcessSingleTrackTick(layoutId, facility);
                    break;
            }
        }
    }

    // ==================== Private Helpers ====================

    private Facility? GetFacilityById(Guid layoutId, Guid facilityId)
    {
        if (_layoutFacilities.TryGetValue(layoutId, out var facilities))
            if (facilities.TryGetValue(facilityId, out var facility))
                return facility;
        return null;
    }

    private void InitializeFacilityState(Guid layoutId, Facility facility)
    {
        // Only HiddenYard, SingleTrack, OneWayTrack and Station get runtime state; yard, station
        // and authority calls on any other type find nothing and return their null or empty
        // result.
        switch (facility.Type)
        {
            case FacilityType.HiddenYard:
                var yardOccupancy = _yardOccupancy.GetOrAdd(layoutId, _ => new());
                // Each yard block starts empty (null occupant), and ParkTrainInYard considers only
                // blocks recorded here.
                var tracks = new ConcurrentDictionary<string, Guid?>();
                foreach (var blockId in facility.BlockIds)
                    tracks[blockId] = null;
                yardOccupancy[facility.Id] = tracks;
                break;

            case FacilityType.SingleTrack:
            case FacilityType.OneWayTrack:
                var auths = _singleTrackAuthority.GetOrAdd(layoutId, _ => new());
                // A new authority record starts with no holder and an empty queue.
                auths[facility.Id] = new SingleTrackAuthorityRuntime
                {
                    IsOneWay = facility.Type == FacilityType.OneWayTrack,
                    EnforcedDirection = facility.AllowedDirection,
                };
                break;

            case FacilityType.Station:
                var platforms = _platformAssignments.GetOrAdd(layoutId, _ => new());
                var platformMap = new ConcurrentDictionary<string, PlatformRuntime>();
                // Platform names are numbered from 1 in BlockIds order, e.g. blocks [S1, S2]
                // become "Platform 1" and "Platform 2"; a repeated block id is overwritten but
                // still advances the number.
                var pIdx = 1;
                foreach (var blockId in facility.BlockIds)
                    platformMap[blockId] = new PlatformRuntime { PlatformName = $"Platform {pIdx++}" };
                platforms[facility.Id] = platformMap;
                break;
        }
    }

    /// <summary>
    /// Removes the facility id from all three state maps without checking its type; missing entries
    /// are ignored.
    /// </summary>
    private void CleanupFacilityState(Guid layoutId, Guid facilityId)
    {
        if (_yardOccupancy.TryGetValue(layoutId, out var yard))
            yard.TryRemove(facilityId, out _);
        if (_singleTrackAuthority.TryGetValue(layoutId, out var auth))
            auth.TryRemove(facilityId, out _);
        if (_platformAssignments.TryGetValue(layoutId, out var platforms))
            platforms.TryRemove(facilityId, out _);
    }

    private ConcurrentDictionary<string, Guid?>? GetYardOccupancy(Guid layoutId, Guid facilityId)
    {
        if (_yardOccupancy.TryGetValue(layoutId, out var yard))
            if (yard.TryGetValue(facilityId, out var tracks))
                return tracks;
        return null;
    }

    private SingleTrackAuthorityRuntime? GetSingleTrackAuth(Guid layoutId, Guid facilityId)
    {
        if (_singleTrackAuthority.TryGetValue(layoutId, out var auths))
            if (auths.TryGetValue(facilityId, out var auth))
                return auth;
        return null;
    }

    private ConcurrentDictionary<string, PlatformRuntime>? GetPlatforms(Guid layoutId, Guid facilityId)
    {
        if (_platformAssignments.TryGetValue(layoutId, out var platforms))
            if (platforms.TryGetValue(facilityId, out var platformMap))
                return platformMap;
        return null;
    }

    private int CountTrainsInFacility(Guid layoutId, Facility facility)
    {
        var state = _simulationEngine.GetState(layoutId);
        if (state == null) return 0;
        // Block matching here ignores case, and a train with no current block is compared as an
        // empty string.
        return state.VirtualTrains.Count(t => facility.BlockIds.Contains(t.CurrentBlockId ?? "", StringComparer.OrdinalIgnoreCase));
    }

    private void RemoveTrainFromYard(Guid layoutId, Guid facilityId, Guid trainId)
    {
        var occupancy = GetYardOccupancy(layoutId, facilityId);
        if (occupancy == null) return;
        // Clears every track recorded for this train; TryUpdate writes null only while the track
        // still holds this train, so a track reassigned in the meantime keeps its new occupant.
        foreach (var (trackId, occupant) in occupancy)
            if (occupant == trainId)
                occupancy.TryUpdate(trackId, null, trainId);
    }

    private void ReleasePlatformByTrain(Guid layoutId, Guid facilityId, Guid trainId)
    {
        var platforms = GetPlatforms(layoutId, facilityId);
        if (platforms == null) return;

        // Scans all platforms, so a train holding more than one is freed from each.
        foreach (var (blockId, platform) in platforms)
        {
            if (platform.OccupyingTrainId == trainId)
            {
                platform.IsOccupied = false;
                platform.OccupyingTrainId = null;
                platform.ArrivalTime = null;
            }
        }
    }

    // ==================== Type Handlers ====================

    private FacilityEntryResult HandleYardEntry(Guid layoutId, Guid facilityId, Guid trainId, string blockId,
        Facility facility, FacilityEntryResult result)
    {
        // Parking happens on entry, so ShouldStop is true whether or not a track was found; speed
        // defaults to 10 MPH and the base dwell time is not carried over.
        var assignedTrack = ParkTrainInYard(layoutId, facilityId, trainId);
        return new FacilityEntryResult
        {
            SpeedLimitMph = facility.SpeedLimitMph ?? 10, // Yards are slow
            ShouldStop = true,
            AssignedTrack = assignedTrack,
            Messages = new() { assignedTrack != null ? $"Parked on track {assignedTrack}" : "Yard full — no track available" },
        };
    }

    private FacilityEntryResult HandleStationEntry(Guid layoutId, Guid facilityId, Guid trainId, string blockId,
        Facility facility, FacilityEntryResult result)
    {
        // Requests no preferred platform; speed defaults to 15 MPH and dwell to 60 seconds when
        // the facility sets none.
        var assignedPlatform = AssignPlatform(layoutId, facilityId, trainId);
        return new FacilityEntryResult
        {
            SpeedLimitMph = facility.SpeedLimitMph ?? 15,
            ShouldStop = true,
            DwellTimeSeconds = facility.DefaultDwellTimeSeconds ?? 60,
            AssignedTrack = assignedPlatform,
            Messages = new() { assignedPlatform != null ? $"Assigned to {assignedPlatform}" : "No platform available" },
        };
    }

    private FacilityEntryResult HandleSingleTrackEntry(Guid layoutId, Guid facilityId, Guid trainId,
        Facility facility, FacilityEntryResult result)
    {
        // Determine direction from train state
        var state = _simulationEngine.GetState(layoutId);
        var train = state?.VirtualTrains.FirstOrDefault(t => t.Id == trainId);
        // Direction is the train's Direction value as text, or "Forward" when the train isn't in
        // the simulation state; it is recorded with a grant, not checked against the current
        // holder's direction.
        var direction = train?.Direction.ToString() ?? "Forward";

        var authorized = RequestSingleTrackAuthority(layoutId, facilityId, trainId, direction);
        // A train that isn't granted is told to stop, and the request has already queued it.
        return new FacilityEntryResult
        {
            SpeedLimitMph = facility.SpeedLimitMph,
            ShouldStop = !authorized,
            Messages = new() { !authorized ? "Waiting for single track authority" : "Single track authority granted" },
        };
    }

    private FacilityEntryResult HandleGradientEntry(Guid layoutId, Guid facilityId, Guid trainId,
        Facility facility, FacilityEntryResult result)
    {
        var limit = CalculateGradeSpeedLimit(layoutId, facilityId, trainId);
        var needsHelper = RequiresHelperEngine(layoutId, facilityId, trainId);
        var gradePct = GetDecimalParam(facility, "gradePercent", 0m);

        var messages = new List<string> { $"Grade: {gradePct}%, limit: {limit} MPH" };
        if (needsHelper)
            messages.Add("Helper engine required");

        // The limit and helper check each apply the grade rules above, and a helper requirement
        // also sets ShouldStop.
        return new FacilityEntryResult
        {
            SpeedLimitMph = limit,
            ShouldStop = needsHelper,
            Messages = messages,
        };
    }

    private static FacilityEntryResult HandleSpeedRestrictionEntry(Facility facility, FacilityEntryResult result)
    {
        // SpeedRestriction and SignalZone both default to 25 MPH when no limit is set, and they
        // carry no dwell time or stop.
        return new FacilityEntryResult
        {
            SpeedLimitMph = facility.SpeedLimitMph ?? 25,
            Messages = new() { $"Speed restriction: {facility.SpeedLimitMph ?? 25} MPH" },
        };
    }

    private void ProcessSingleTrackTick(Guid layoutId, Facility facility)
    {
        var auth = GetSingleTrackAuth(layoutId, facility.Id);
        if (auth == null) return;

        // If someone was authorized but has left, release
        Guid? holder;
        // The holder is copied under the lock and the simulation is checked outside it;
        // ReleaseSingleTrackAuthority clears only if that same train still holds authority, so a
        // grant made in between is kept.
        lock (auth) holder = auth.AuthorizedTrainId;
        if (holder.HasValue)
        {
            var state = _simulationEngine.GetState(layoutId);
            var authorizedTrain = state?.VirtualTrains.FirstOrDefault(t => t.Id == holder.Value);

            // A holder missing from the simulation, or whose current block is not among the
            // facility's blocks, loses authority.
            if (authorizedTrain == null || !facility.BlockIds.Contains(authorizedTrain.CurrentBlockId ?? ""))
            {
                // Authorized train left the facility — release its authority
                ReleaseSingleTrackAuthority(layoutId, facility.Id, holder.Value);
            }
        }
    }

    private static decimal GetDecimalParam(Facility facility, string key, decimal defaultValue)
    {
        // A missing or null parameter gives the default; any other value goes through
        // Convert.ToDecimal, which throws for values it cannot convert.
        if (facility.Parameters.TryGetValue(key, out var val) && val != null)
            return Convert.ToDecimal(val);
        return defaultValue;
    }

    // ==================== Internal Runtime Types ====================

    private class SingleTrackAuthorityRuntime
    {
        /// <summary>
        /// Instances also serve as lock objects for grant, release and the tick's holder read.
        /// </summary>
        public Guid? AuthorizedTrainId { get; set; }
        public string? AuthorizedDirection { get; set; }
        public DateTime? GrantedAtUtc { get; set; }
        /// <summary>
        /// Waiting ids in request order, each at most once.
        /// </summary>
        public List<Guid> WaitingTrainIds { get; } = new();
        public bool IsOneWay { get; init; }
        public string? EnforcedDirection { get; init; }
    }

    private class PlatformRuntime
    {
        /// <summary>
        /// Set once at registration, e.g. "Platform 1".
        /// </summary>
        public required string PlatformName { get; init; }
        /// <summary>
        /// IsOccupied, OccupyingTrainId and ArrivalTime are set together on assignment and cleared
        /// together on release.
        /// </summary>
        public bool IsOccupied { get; set; }
        public Guid? OccupyingTrainId { get; set; }
        public DateTime? ArrivalTime { get; set; }
        public int? ScheduledDwellSeconds { get; set; }
    }
}
