/*
 * Domain entities for the parts of a model-railway layout: track segments with their geometry, a
 * traffic profile used for history generation, transit definitions and turnouts. Each type is tied
 * to a tenant by OrganizationId and to a layout by LayoutId. Each has a private constructor, so
 * instances come from its static Create method and change only through its methods, and every
 * state-changing method stamps UpdatedAt with UTC time. Segments and turnouts are soft-deleted by
 * setting DeletedAt. A turnout's CanThrow, RecordThrow, Lock and Unlock share the throw timestamp
 * and lock fields, so callers check CanThrow and the lock before recording a throw.
 */
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// A track segment within a layout.
/// Enhanced version supporting layout designer with multiple segment types.
/// Segment types: Straight, Curve, Bezier
/// </summary>
public class LayoutTrackSegment : BaseEntity, ITenantEntity
{
    /// <summary>
    /// This is the only property with a public setter; every other property changes only through
    /// the methods below.
    /// </summary>
    public Guid OrganizationId { get; set; }

    // Link to layout
    public Guid LayoutId { get; private set; }
    /// <summary>
    /// Set to null! so the non-nullable reference compiles; no method in this class assigns it.
    /// </summary>
    public virtual Layout Layout { get; private set; } = null!;

    /// <summary>
    /// Create does not set Name, so it stays null until Update is called.
    /// </summary>
    public string Name { get; private set; } = null!;

    // Segment type: Straight, Curve, Bezier
    public string SegmentType { get; private set; } = "Straight";

    // Start and end coordinates
    public decimal StartX { get; private set; }
    public decimal StartY { get; private set; }
    public decimal EndX { get; private set; }
    public decimal EndY { get; private set; }

    // Curve/Bezier properties
    public decimal? CenterX { get; private set; }
    public decimal? CenterY { get; private set; }
    public decimal? Radius { get; private set; }
    /// <summary>
    /// Kept as an opaque string; nothing in this class parses or validates it.
    /// </summary>
    public string? BezierControlPoints { get; private set; } // JSON: {"cp1":{"x":0,"y":0},"cp2":{"x":0,"y":0}}

    // Track properties
    public bool IsMainline { get; private set; }
    public bool IsDashed { get; private set; }
    public bool IsHidden { get; private set; }
    /// <summary>
    /// Defaults to 2, but SetRendering can set it to null.
    /// </summary>
    public int? TrackWidth { get; private set; } = 2;

    // Optional link to SemanticBlock
    public Guid? BlockId { get; private set; }

    // Rendering properties
    public string? Color { get; private set; }
    public int ZOrder { get; private set; }

    // Connection points
    public string? StartConnectionType { get; private set; }
    public Guid? StartConnectionId { get; private set; }
    public string? EndConnectionType { get; private set; }
    public Guid? EndConnectionId { get; private set; }

    /// <summary>
    /// Private, so new segments come only from Create.
    /// </summary>
    private LayoutTrackSegment() { }

    /// <summary>
    /// Sets only the layout, tenant, type and both end points; name, curve data, connections, block
    /// and rendering keep their defaults. Unlike LayoutTransit.Create, no argument is checked.
    /// </summary>
    public static LayoutTrackSegment Create(
        Guid layoutId,
        Guid organizationId,
        string segmentType,
        decimal startX,
        decimal startY,
        decimal endX,
        decimal endY)
    {
        return new LayoutTrackSegment
        {
            LayoutId = layoutId,
            OrganizationId = organizationId,
            SegmentType = segmentType,
            StartX = startX,
            StartY = startY,
            EndX = endX,
            EndY = endY,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Moves only the end points; CenterX, CenterY and Radius are not recomputed, so a curve needs
    /// ConfigureCurve as well.
    /// </summary>
    public void UpdateCoordinates(decimal startX, decimal startY, decimal endX, decimal endY)
    {
        StartX = startX;
        StartY = startY;
        EndX = endX;
        EndY = endY;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Replaces all four curve values together, so calling it without bezierPoints sets any stored
    /// control points back to null.
    /// </summary>
    public void ConfigureCurve(decimal? centerX, decimal? centerY, decimal? radius, string? bezierPoints = null)
    {
        CenterX = centerX;
        CenterY = centerY;
        Radius = radius;
        BezierControlPoints = bezierPoints;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Passing null detaches the segment from its block.
    /// </summary>
    public void AssignToBlock(Guid? blockId)
    {
        BlockId = blockId;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Replaces name, type, end points and the three flags in one call; curve data, connections,
    /// block and rendering are left as they are.
    /// </summary>
    public void Update(
        string name, 
        string segmentType, 
        decimal startX, 
        decimal startY, 
        decimal endX, 
        decimal endY,
        bool isMainline,
        bool isDashed,
        bool isHidden)
    {
        Name = name;
        SegmentType = segmentType;
        StartX = startX;
        StartY = startY;
        EndX = endX;
        EndY = endY;
        IsMainline = isMainline;
        IsDashed = isDashed;
        IsHidden = isHidden;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// The start and end type/id pairs are stored independently; nothing checks that a type comes
    /// with an id or the reverse.
    /// </summary>
    public void SetConnections(
        string? startConnectionType, 
        Guid? startConnectionId, 
        string? endConnectionType, 
        Guid? endConnectionId)
    {
        StartConnectionType = startConnectionType;
        StartConnectionId = startConnectionId;
        EndConnectionType = endConnectionType;
        EndConnectionId = endConnectionId;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetRendering(int? trackWidth, string? color, int zOrder)
    {
        TrackWidth = trackWidth;
        Color = color;
        ZOrder = zOrder;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Soft delete: only the timestamps change. A second call throws instead of moving DeletedAt,
    /// and no method here clears it.
    /// </summary>
    public void Delete()
    {
        if (DeletedAt.HasValue)
        {
            throw new InvalidOperationException("Track segment is already deleted");
        }
        DeletedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }
}

/// <summary>
/// Train representation profile for history generation.
/// </summary>
public class LayoutTrafficProfile : BaseEntity, ITenantEntity
{
    /// <summary>
    /// The only property with a public setter; everything else changes through the methods below.
    /// </summary>
    public Guid OrganizationId { get; set; }

    // Link to layout
    public Guid LayoutId { get; private set; }
    public virtual Layout Layout { get; private set; } = null!;

    // Train counts
    public int TypicalTrainCount { get; private set; }
    public int FreightTrainCount { get; private set; }
    public int PassengerTrainCount { get; private set; }
    public int SwitcherCount { get; private set; }

    // Operational expectations (for history generation)
    public int TypicalTrainLengthCars { get; private set; } = 20;
    public int MaxTrainLengthCars { get; private set; } = 25;
    public int MinMainlineRadiusInches { get; private set; } = 22; // Smallest curve in mainline

    // Traffic type capabilities
    public bool HandlesIntermodal { get; private set; } = true;
    public bool HandlesManifest { get; private set; } = true;
    public bool HandlesBulkUnit { get; private set; } = true;
    public bool HandlesAutorack { get; private set; } = true;
    public bool HandlesTank { get; private set; } = true;
    public bool HandlesPassenger { get; private set; }
    public bool HandlesCommuter { get; private set; }
    public bool HandlesLocal { get; private set; } = true;

    // Capacity (for history generation)
    public int DailyCarCapacity { get; private set; } = 100;
    public int DailyTrainCapacity { get; private set; } = 10;
    public int YardCapacityCars { get; private set; } = 50;
    public int IndustrySpotCount { get; private set; } = 10;

    // Session expectations (for history generation)
    public int TypicalSessionMinutes { get; private set; } = 180;
    public int TrainsPerSession { get; private set; } = 10;
    public int SessionsPerMonth { get; private set; } = 1;

    // Era constraints
    public string PrimaryEra { get; private set; } = "Modern";
    public int? EraStartYear { get; private set; }
    public int? EraEndYear { get; private set; }
    public string? ExcludedCarTypes { get; private set; }
    public string? RequiredCarTypes { get; private set; }
    public int? MaxCarLengthFeet { get; private set; }

    // Metrics (for history generation)
    public decimal OnTimePerformance { get; private set; } = 1.0m;
    public decimal CustomerSatisfaction { get; private set; } = 1.0m;

    // Sharing
    public bool IsConnectedToSharedNetwork { get; private set; }
    /// <summary>
    /// Set by ConnectToSharedNetwork and kept after DisconnectFromSharedNetwork, so a disconnected
    /// profile still holds its last era.
    /// </summary>
    public RailroadEra? SharedNetworkEra { get; private set; }

    // Timestamps
    public DateTime? LastOnlineAt { get; private set; }
    public DateTime? LastSessionCompletedAt { get; private set; }

    // Statistics
    public int TotalCarsHandledAllTime { get; private set; }
    /// <summary>
    /// Grows with RecordSessionCompleted and is zeroed only by ResetMonthlyStats; nothing in this
    /// class calls that on a month change.
    /// </summary>
    public int CarsHandledThisMonth { get; private set; }

    private LayoutTrafficProfile() { }

    /// <summary>
    /// Only the layout, tenant and creation time are set; every other value comes from the property
    /// initialisers.
    /// </summary>
    public static LayoutTrafficProfile Create(Guid layoutId, Guid organizationId)
    {
        return new LayoutTrafficProfile
        {
            LayoutId = layoutId,
            OrganizationId = organizationId,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// The six counts are stored without checks, so the freight, passenger and switcher counts need
    /// not add up to the typical count, and the maximum length may be below the typical one.
    /// </summary>
    public void UpdateTrainConfiguration(
        int typicalTrainCount,
        int freightTrainCount,
        int passengerTrainCount,
        int switcherCount,
        int typicalTrainLengthCars,
        int maxTrainLengthCars)
    {
        TypicalTrainCount = typicalTrainCount;
        FreightTrainCount = freightTrainCount;
        PassengerTrainCount = passengerTrainCount;
        SwitcherCount = switcherCount;
        TypicalTrainLengthCars = typicalTrainLengthCars;
        MaxTrainLengthCars = maxTrainLengthCars;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateTrafficTypes(
        bool handlesIntermodal,
        bool handlesManifest,
        bool handlesBulkUnit,
        bool handlesAutorack,
        bool handlesTank,
        bool handlesPassenger,
        bool handlesCommuter,
        bool handlesLocal)
    {
        HandlesIntermodal = handlesIntermodal;
        HandlesManifest = handlesManifest;
        HandlesBulkUnit = handlesBulkUnit;
        HandlesAutorack = handlesAutorack;
        HandlesTank = handlesTank;
        HandlesPassenger = handlesPassenger;
        HandlesCommuter = handlesCommuter;
        HandlesLocal = handlesLocal;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateCapacity(int dailyCarCapacity, int dailyTrainCapacity, int yardCapacityCars, int industrySpotCount)
    {
        DailyCarCapacity = dailyCarCapacity;
        DailyTrainCapacity = dailyTrainCapacity;
        YardCapacityCars = yardCapacityCars;
        IndustrySpotCount = industrySpotCount;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateSessionScope(int trainsPerSession, int typicalSessionMinutes)
    {
        TrainsPerSession = trainsPerSession;
        TypicalSessionMinutes = typicalSessionMinutes;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// The only setter in this class that validates: zero or a negative count throws before
    /// anything is changed.
    /// </summary>
    public void SetSessionsPerMonth(int sessionsPerMonth)
    {
        if (sessionsPerMonth <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sessionsPerMonth), "SessionsPerMonth must be positive.");
        }

        SessionsPerMonth = sessionsPerMonth;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// The start year is not compared with the end year, and either may be null.
    /// </summary>
    public void UpdateEra(string primaryEra, int? eraStartYear, int? eraEndYear)
    {
        PrimaryEra = primaryEra;
        EraStartYear = eraStartYear;
        EraEndYear = eraEndYear;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Calling it again while connected overwrites the era and refreshes LastOnlineAt.
    /// </summary>
    public void ConnectToSharedNetwork(RailroadEra era)
    {
        IsConnectedToSharedNetwork = true;
        SharedNetworkEra = era;
        LastOnlineAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Only clears the flag; SharedNetworkEra and LastOnlineAt keep their last values.
    /// </summary>
    public void DisconnectFromSharedNetwork()
    {
        IsConnectedToSharedNetwork = false;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Adds the same count to the all-time and monthly totals, e.g. totals 120 and 30 plus a 15-car
    /// session become 135 and 45. It also refreshes LastOnlineAt.
    /// </summary>
    public void RecordSessionCompleted(int carsHandled)
    {
        LastSessionCompletedAt = DateTime.UtcNow;
        LastOnlineAt = DateTime.UtcNow;
        TotalCarsHandledAllTime += carsHandled;
        CarsHandledThisMonth += carsHandled;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdatePerformance(decimal onTimePerformance, decimal customerSatisfaction)
    {
        // Out-of-range input is clamped instead of rejected: 1.2 is stored as 1 and -0.1 as 0.
        OnTimePerformance = Math.Clamp(onTimePerformance, 0m, 1m);
        CustomerSatisfaction = Math.Clamp(customerSatisfaction, 0m, 1m);
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Only the monthly count is zeroed; TotalCarsHandledAllTime keeps accumulating.
    /// </summary>
    public void ResetMonthlyStats()
    {
        CarsHandledThisMonth = 0;
        UpdatedAt = DateTime.UtcNow;
    }
}

/// <summary>
/// A transit/route configuration for a train journey.
/// </summary>
public class LayoutTransit : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }

    // Link to layout
    public Guid LayoutId { get; private set; }
    public virtual Layout Layout { get; private set; } = null!;

    /// <summary>
    /// Create requires a non-blank value, and no later method changes it.
    /// </summary>
    public string SystemName { get; private set; } = string.Empty;
    public string? UserName { get; private set; }
    public string? Comment { get; private set; }

    // Transit definition
    public string? SectionSequence { get; private set; }
    public string? ActionList { get; private set; }
    public int? MaxSpeed { get; private set; }

    // Type
    public string TransitType { get; private set; } = "Normal";

    // State
    public string CurrentState { get; private set; } = "Idle";
    public bool AutoRun { get; private set; }

    public string? JmriImportId { get; private set; }
    public string? Metadata { get; private set; }

    private LayoutTransit() { }

    /// <summary>
    /// Rejects an empty layout or organization Guid and a blank system name with ArgumentException;
    /// userName and transitType are stored unchecked.
    /// </summary>
    public static LayoutTransit Create(
        Guid layoutId,
        Guid organizationId,
        string systemName,
        string? userName = null,
        string transitType = "Normal")
    {
        if (layoutId == Guid.Empty) throw new ArgumentException("Layout ID is required", nameof(layoutId));
        if (organizationId == Guid.Empty) throw new ArgumentException("Organization ID is required", nameof(organizationId));
        if (string.IsNullOrWhiteSpace(systemName)) throw new ArgumentException("System name is required", nameof(systemName));

        return new LayoutTransit
        {
            LayoutId = layoutId,
            OrganizationId = organizationId,
            SystemName = systemName,
            UserName = userName,
            TransitType = transitType,
            CurrentState = "Idle",
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Replaces both values together, so passing null clears a name or comment set earlier.
    /// </summary>
    public void UpdateNames(string? userName, string? comment)
    {
        UserName = userName;
        Comment = comment;
        UpdatedAt = DateTime.UtcNow;
    }

    public void ConfigureSections(string sectionSequence)
    {
        SectionSequence = sectionSequence;
        UpdatedAt = DateTime.UtcNow;
    }

    public void ConfigureActions(string actionList)
    {
        ActionList = actionList;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Null removes the speed limit.
    /// </summary>
    public void ConfigureSpeed(int? maxSpeed)
    {
        MaxSpeed = maxSpeed;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetAutoRun(bool autoRun)
    {
        AutoRun = autoRun;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetState(string state)
    {
        CurrentState = state;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Null clears a previously stored import id.
    /// </summary>
    public void SetJmriImportId(string? jmriImportId)
    {
        JmriImportId = jmriImportId;
        UpdatedAt = DateTime.UtcNow;
    }
}

/// <summary>
/// A turnout (switch) in a track layout, with enhanced state tracking and position feedback.
/// </summary>
public class LayoutTurnout : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }

    // Link to layout
    public Guid LayoutId { get; private set; }
    public virtual Layout Layout { get; private set; } = null!;

    public string Name { get; private set; } = string.Empty;
    /// <summary>
    /// A free string; Create and Update store whatever is passed.
    /// </summary>
    public string TurnoutType { get; private set; } = string.Empty; // TOIL, TOPL, etc.

    // Position
    public decimal CenterX { get; private set; }
    public decimal CenterY { get; private set; }
    public decimal Rotation { get; private set; } = 0m;

    // Track connections
    public Guid? ConnectionA_Id { get; private set; }
    public Guid? ConnectionB_Id { get; private set; }
    public Guid? ConnectionC_Id { get; private set; }
    public Guid? ConnectionD_Id { get; private set; }

    // DCC configuration
    public int? DccAddress { get; private set; }
    public string? DccSystem { get; private set; } // "NCE", "Lenz", etc.

    // State machine
    public string CurrentState { get; private set; } = "Unknown"; // Normal, Reverse, Unknown
    public string? DefaultState { get; private set; } // Normal, Reverse - used on power up with auto reset

    // Block assignment
    public Guid? BlockId { get; private set; } // Track block for this turnout

    // Position feedback (sensor-based verification)
    public string? FeedbackSensorAddress { get; private set; } // Sensor address for position feedback
    public string? FeedbackType { get; private set; } // "None", "TwoSensors", "OneSensor", "Digital"
    /// <summary>
    /// Derived in ConfigureFeedback from whether a sensor address was given, not from FeedbackType.
    /// </summary>
    public bool HasPositionFeedback { get; private set; }
    public string? LastKnownPosition { get; private set; } // "Normal", "Reverse", "Moving", "Unknown"
    /// <summary>
    /// RecordThrow sets this to false, and it stays false until UpdatePositionFeedback reports a
    /// confirmed position.
    /// </summary>
    public bool PositionConfirmed { get; private set; }

    // Protection
    public int? MotorProtectionMs { get; private set; } // Longest possible throw time
    /// <summary>
    /// Read by CanThrow together with LastThrownAt; null turns the throttle off.
    /// </summary>
    public int? MinTimeBetweenThrowsMs { get; private set; } // Prevent rapid throws
    public DateTime? LastThrownAt { get; private set; }
    /// <summary>
    /// Lock sets IsLocked and the two owner ids, and Unlock clears all three.
    /// </summary>
    public bool IsLocked { get; private set; }
    public Guid? LockedByRouteId { get; private set; } // Route that has locked this turnout
    public Guid? LockedByTrainId { get; private set; } // Train that has locked this turnout

    // Speed limits
    public int? SpeedLimitThrough { get; private set; }
    public int? SpeedLimitDiverging { get; private set; }

    // Auto-return
    public bool AutoReturnEnabled { get; private set; }
    public int? AutoReturnDelayMs { get; private set; }
    public string? AutoReturnPosition { get; private set; } // Default position on power up

    // Slow motion
    public bool IsSlowMotion { get; private set; }
    public int? ThrowDurationMs { get; private set; } // Time to complete throw
    public string? CommandSequence { get; private set; } // Multi-step commands

    // Visual state (for canvas)
    public string NormalColor { get; private set; } = "#22c55e"; // Green
    public string ReverseColor { get; private set; } = "#fbbf24"; // Yellow
    public string UnknownColor { get; private set; } = "#9ca3af"; // Gray
    public bool ShowLabel { get; private set; } = true;

    private LayoutTurnout() { }

    /// <summary>
    /// The name must be non-blank, as in Update; the state always starts as "Unknown".
    /// </summary>
    public static LayoutTurnout Create(
        Guid layoutId,
        Guid organizationId,
        string name,
        string turnoutType,
        decimal centerX,
        decimal centerY)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Turnout name is required", nameof(name));

        return new LayoutTurnout
        {
            LayoutId = layoutId,
            OrganizationId = organizationId,
            Name = name,
            TurnoutType = turnoutType,
            CenterX = centerX,
            CenterY = centerY,
            CurrentState = "Unknown",
            CreatedAt = DateTime.UtcNow
        };
    }

    public void UpdatePosition(decimal centerX, decimal centerY, decimal rotation)
    {
        CenterX = centerX;
        CenterY = centerY;
        Rotation = rotation;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Both values are replaced, so omitting dccSystem clears a system set earlier.
    /// </summary>
    public void ConfigureDcc(int dccAddress, string? dccSystem = null)
    {
        DccAddress = dccAddress;
        DccSystem = dccSystem;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Unlike RecordThrow, this leaves LastThrownAt and PositionConfirmed alone, so it does not
    /// affect CanThrow.
    /// </summary>
    public void SetState(string state)
    {
        CurrentState = state;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Update(string name, string turnoutType, Guid? blockId)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("Turnout name is required", nameof(name));
        }

        Name = name;
        TurnoutType = turnoutType;
        BlockId = blockId;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetConnections(Guid? connectionA, Guid? connectionB, Guid? connectionC, Guid? connectionD)
    {
        ConnectionA_Id = connectionA;
        ConnectionB_Id = connectionB;
        ConnectionC_Id = connectionC;
        ConnectionD_Id = connectionD;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Soft delete: a second call throws rather than moving DeletedAt.
    /// </summary>
    public void Delete()
    {
        if (DeletedAt.HasValue)
        {
            throw new InvalidOperationException("Turnout is already deleted");
        }
        DeletedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Configure position feedback sensor and type.
    /// </summary>
    public void ConfigureFeedback(string? sensorAddress, string feedbackType)
    {
        FeedbackSensorAddress = sensorAddress;
        FeedbackType = feedbackType;
        // Feedback counts as present only when an address is given: type "TwoSensors" with a null
        // or empty address still gives false.
        HasPositionFeedback = !string.IsNullOrEmpty(sensorAddress);
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Update position feedback state.
    /// </summary>
    public void UpdatePositionFeedback(string position, bool confirmed)
    {
        // Any position string is accepted; confirmation is whatever the caller reports.
        LastKnownPosition = position;
        PositionConfirmed = confirmed;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Configure motor protection timing.
    /// </summary>
    public void ConfigureMotorProtection(int? protectionMs, int? minTimeBetweenThrowsMs)
    {
        // Null for the minimum interval makes CanThrow always return true.
        MotorProtectionMs = protectionMs;
        MinTimeBetweenThrowsMs = minTimeBetweenThrowsMs;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Check if turnout can be thrown (respects min time between throws).
    /// </summary>
    public bool CanThrow()
    {
        // With no interval set or no throw recorded yet there is nothing to wait for.
        if (!MinTimeBetweenThrowsMs.HasValue || LastThrownAt == null)
            return true;

        var timeSinceLastThrow = DateTime.UtcNow - LastThrownAt.Value;
        // The interval is inclusive: with a 500 ms minimum, a throw 300 ms ago gives false and one
        // 500 ms ago gives true.
        return timeSinceLastThrow.TotalMilliseconds >= MinTimeBetweenThrowsMs.Value;
    }

    /// <summary>
    /// Record that the turnout was thrown.
    /// </summary>
    public void RecordThrow(string newState)
    {
        // Checks neither CanThrow nor IsLocked, so callers decide whether a throw is allowed
        // before recording it. The new throw time starts the next CanThrow interval.
        CurrentState = newState;
        LastThrownAt = DateTime.UtcNow;
        PositionConfirmed = false;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Lock the turnout for a route or train.
    /// </summary>
    public void Lock(Guid? routeId = null, Guid? trainId = null)
    {
        // A second Lock throws even when the same route or train asks again, so the holder must
        // Unlock first. Both owner ids are optional, so a lock can have no owner.
        if (IsLocked)
            throw new InvalidOperationException($"Turnout '{Name}' is already locked");

        IsLocked = true;
        LockedByRouteId = routeId;
        LockedByTrainId = trainId;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Unlock the turnout.
    /// </summary>
    public void Unlock()
    {
        // Clears the lock whoever holds it, and does nothing harmful if the turnout is not locked.
        IsLocked = false;
        LockedByRouteId = null;
        LockedByTrainId = null;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Configure visual appearance.
    /// </summary>
    public void ConfigureVisual(string normalColor, string reverseColor, string unknownColor, bool showLabel)
    {
        NormalColor = normalColor;
        ReverseColor = reverseColor;
        UnknownColor = unknownColor;
        ShowLabel = showLabel;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Configure speed limits.
    /// </summary>
    public void ConfigureSpeedLimits(int? speedThrough, int? speedDiverging)
    {
        SpeedLimitThrough = speedThrough;
        SpeedLimitDiverging = speedDiverging;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Configure auto-return.
    /// </summary>
    public void ConfigureAutoReturn(bool enabled, int? delayMs = null, string? returnPosition = null)
    {
        AutoReturnEnabled = enabled;
        AutoReturnDelayMs = delayMs;
        // A null position is stored as "Normal", even when auto-return is being disabled.
        AutoReturnPosition = returnPosition ?? "Normal";
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Configure slow motion.
    /// </summary>
    public void ConfigureSlowMotion(bool isSlowMotion, int? throwDurationMs = null, string? commandSequence = null)
    {
        // All three values are replaced, so omitted arguments clear the stored duration and
        // command sequence.
        IsSlowMotion = isSlowMotion;
        ThrowDurationMs = throwDurationMs;
        CommandSequence = commandSequence;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Set the default state for power-up auto-reset.
    /// </summary>
    public void SetDefaultState(string defaultState)
    {
        // Any string is stored; nothing here applies it to CurrentState.
        DefaultState = defaultState;
        UpdatedAt = DateTime.UtcNow;
    }
}
