using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

public class Layout : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public virtual Organization Organization { get; private set; } = null!;

    public string Name { get; private set; } = string.Empty;
    public string? Description { get; private set; }
    // Scale is a string because the canonical government data stores ScaleId as a string
    // (e.g. "HO", "N", "O", "S", "Z"). The validator accepts 11 codes + BR aliases (see CreateLayoutCommand).
    public string Scale { get; private set; } = string.Empty;
    public LayoutDimensions? Dimensions { get; private set; }
    public string? Theme { get; private set; }
    public string? Location { get; private set; }
    public LayoutStatus Status { get; private set; }
    public DateTime? ConstructionStarted { get; private set; }
    public DateTime? ConstructionCompleted { get; private set; }
    public string? TrackPlan { get; private set; } // JSON data for track layout
    public bool IsPublic { get; private set; } = false;

    // Government data integration — era, region, prototype
    public RailroadEra? PrimaryEra { get; private set; }
    public bool IsFreelanced { get; private set; } = false;
    public string? PrototypeRailroad { get; private set; }
    public string? GeographicRegion { get; private set; }

    // Gallery / sharing — public layout gallery fields
    public DateTime? SharedAt { get; private set; }
    public string? ShareDescription { get; private set; }
    public int ForkCount { get; private set; } = 0;
    public Guid? ForkSourceId { get; private set; }
    public string? ShareTags { get; private set; } // JSON string[]
    public string? ThumbnailSvg { get; private set; }
    public bool IsFeatured { get; private set; } = false;

    // CTC gating: when the layout has CTC-equipped turnouts, this points at the break-point
    // SectionNode that delimits the layout from the wider national network — typically a
    // yard/depot entry node. Nullable: layouts without CTC equipment leave this null.
    public Guid? CtcBreakPointNodeId { get; private set; }

    // ── Location references (DATA-ONLY: no graph derivation, no behavior change) ──
    // All three are nullable; existing layouts keep null + legacy behavior. No FK on the
    // master-data tables (PopulationCenter is read-only-referenced from the government DB and
    // is not a tenant entity; StateContinentMap source provenance isn't a DB entity at all),
    // so these are stored as plain nullable Guid | string columns, matching how other
    // cross-reference data is kept elsewhere in this Layout aggregate.

    /// <summary>
    /// Reference to a gazetteer <c>PopulationCenter.Id</c> — the prototype/service location
    /// this layout operates at (nearest town, yard host, salt works, county seat).
    /// Null when the layout isn't anchored to a real place (true-freelance layouts).
    /// </summary>
    public Guid? LocationPopulationCenterId { get; private set; }

    /// <summary>
    /// Reference to the prototype carrier this layout represents/serves, if any
    /// (e.g. the CC&LC for a Ramsay layout). Null for layouts with no defined
    /// prototype carrier (true-freelance layouts).
    /// </summary>
    public Guid? PrototypeCarrierId { get; private set; }

    /// <summary>
    /// Optional purely-cosmetic label shown in the picker, e.g. "Wallace Automatic, ID",
    /// "Ramsay, ND", "Doverton, TX". When set to a real gazetteer town, must fall inside that
    /// town's state's bounding box (validated at create/update time by the handler that owns
    /// the validation context). Null is allowed — a locationless true-freelance layout shows
    /// the generic label "Freelance (locationless)" until given a real anchor.
    /// </summary>
    public string? FreelanceLocationLabel { get; private set; }

    // NodeTier: 1=major interchange (Class I crossing), 2=regional hub (Class II),
    // 3=terminal yard, 4=local traffic generator (team track, grain elevator)
    public NodeTier? NodeTier { get; private set; }

    public void SetNodeTier(NodeTier tier)
    {
        NodeTier = tier;
        // Each mutator stamps UpdatedAt with UTC time.
        UpdatedAt = DateTime.UtcNow;
    }

    // Graph-projection staleness stamper: a monotonic counter + derivation timestamp,
    // bumped by the graph builder (rewiring) so operations can detect a stale projection.
    // DISTINCT from EF's RowVersion concurrency column — unrelated mechanism.
    public long GraphVersion { get; private set; } = 0;
    public DateTime? GraphDerivedAtUtc { get; private set; }

    public void StampGraphDerivation()
    {
        // Increments by one on each derivation; a projection stamped with a lower GraphVersion is
        // older than the current one.
        GraphVersion++;
        GraphDerivedAtUtc = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    // Cross-feature traffic-template reference (mutable accumulated profile,
    // never snapshotted onto sessions).
    public virtual LayoutTrafficProfile? TrafficProfile { get; private set; }

    // Layout Configuration
    public string LayoutType { get; private set; } = "Home"; // Home, Club, Visitor, Store
    public int? MaxSimultaneousSystems { get; private set; } = 1;
    public bool EmergencyStopEnabled { get; private set; } = true;

    // Canvas Settings
    public int? CanvasWidth { get; private set; } = 1920;
    public int? CanvasHeight { get; private set; } = 1080;
    public int? GridSize { get; private set; } = 10;
    public bool SnapToGrid { get; private set; } = true;

    // Operations Settings
    public bool SupportsOperations { get; private set; } = false;
    public int? MaxTrains { get; private set; }
    public int? MaxOperators { get; private set; }
    public int? SessionDuration { get; private set; } // minutes
    public int? ComplexityLevel { get; private set; } // 1-5 scale
    
    // Technology Settings
    public bool HasDCC { get; private set; } = false;
    public bool HasJMRI { get; private set; } = false;
    public bool HasRFIDReaders { get; private set; } = false;
    public bool HasCameras { get; private set; } = false;
    public bool HasSignalSystem { get; private set; } = false;

    /// <summary>
    /// Links to a <c>standards/signaling-systems.json</c> entry by <see cref="SignalingSystem.Code"/>.
    /// Stores and surfaces the default signaling system for the layout.
    /// </summary>
    public string? DefaultSignalingSystemCode { get; private set; }

    public string? DefaultMeasurementSystem { get; private set; }
    public string? DefaultLengthUnit { get; private set; }

    // Virtual Operations
    public bool AllowVirtualOperations { get; private set; } = false;
    public bool AllowRemoteControl { get; private set; } = false;
    public bool StreamingEnabled { get; private set; } = false;
    public string? StreamUrl { get; private set; }

    // Session History
    public int TotalOperationsSessions { get; private set; } = 0;
    public DateTime? LastSessionDate { get; private set; }
    public decimal? AverageSessionRating { get; private set; }

    // Visual Dispatcher
    public bool HasVisualDispatcher { get; private set; } = false;
    public string? DispatcherLayout { get; private set; } // JSON: dispatch view configuration
    public string? SupportedControlSystems { get; private set; } // JSON: ["Hardware", "JMRI", "Software", "CommandStation"]

    // Fast Clock Settings
    public bool UsesFastClock { get; private set; } = false;
    public decimal? DefaultClockRatio { get; private set; } // Default ratio for new sessions
    public int? GlobalSpeedLimit { get; private set; } // Default layout speed limit (scale mph)

    // JMRI Integration
    public bool JmriCompatible { get; private set; } = false;
    public DateTime? LastJmriImport { get; private set; }
    public string? JmriPanelFile { get; private set; }

    // Operations Integration
    public OperationsIntegrationMode IntegrationMode { get; private set; } = OperationsIntegrationMode.PaperOps;
    public string SessionThemePolicy { get; private set; } = "era-appropriate";
    public string? DefaultEraTheme { get; private set; }
    public bool AllowOperatorThemeOverride { get; private set; } = true;

    // Industries
    public virtual ICollection<LayoutIndustry> Industries { get; private set; } = new List<LayoutIndustry>();

    // Track topology
    public virtual ICollection<LayoutTrackSegment> TrackSegments { get; private set; } = new List<LayoutTrackSegment>();
    public virtual ICollection<LayoutTurnout> Turnouts { get; private set; } = new List<LayoutTurnout>();
    public virtual ICollection<Train> Trains { get; private set; } = new List<Train>();

    // Schedules
    public virtual ICollection<OperationsSchedule> Schedules { get; private set; } = new List<OperationsSchedule>();

    // Macros and Timetables (JMRI integration)
    public virtual ICollection<OperationsMacro> Macros { get; private set; } = new List<OperationsMacro>();
    public virtual ICollection<OperationsTimetable> Timetables { get; private set; } = new List<OperationsTimetable>();

    // Network
    public virtual ICollection<LayoutNetworkConnection> NetworkConnections { get; private set; } = new List<LayoutNetworkConnection>();

    // Equipment
    public virtual ICollection<LayoutEquipmentAssignment> EquipmentAssignments { get; private set; } = new List<LayoutEquipmentAssignment>();

    // Metadata
    public Dictionary<string, object> Metadata { get; private set; } = new();
    public List<string> Features { get; private set; } = new(); // e.g. "Mountain Pass", "Water Tower", "Turntable"

    private Layout() { } // EF Core

    public static Layout Create(
        Guid organizationId,
        string name,
        string scale,
        LayoutStatus status,
        string? description = null,
        RailroadEra? primaryEra = null,
        bool isFreelanced = false)
    {
        // Every Layout is owned by an Organization — a Guid.Empty organization_id would match the
        // zero-value OrganizationId that a missing/invalid tenant context resolves to, defeating
        // tenant ownership predicates in every entry point (defense-in-depth).
        if (organizationId == Guid.Empty)
            throw new ArgumentException("OrganizationId is required — a zero-org layout row would satisfy Guid.Empty-tenant ownership predicates (#643 defense-in-depth).", nameof(organizationId));
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Layout name is required", nameof(name));
        if (string.IsNullOrWhiteSpace(scale))
            throw new ArgumentException("Layout scale is required", nameof(scale));
        // Runs before the instance is built, so a freelanced layout with an era never exists, even
        // briefly.
        GuardEraInvariant(primaryEra, isFreelanced);

        var layout = new Layout
        {
            OrganizationId = organizationId,
            Name = name,
            Scale = scale,
            Status = status,
            Description = description,
            PrimaryEra = primaryEra,
            IsFreelanced = isFreelanced,
            CreatedAt = DateTime.UtcNow
        };
        // The event holds the entity itself, so handlers see its state at dispatch time, not at
        // creation.
        layout.AddDomainEvent(new LayoutCreatedEvent(layout));
        return layout;
    }

    private static void GuardEraInvariant(RailroadEra? primaryEra, bool isFreelanced)
    {
        // A freelanced layout may not carry a PrimaryEra; the other three combinations are all
        // allowed.
        if (isFreelanced && primaryEra is not null)
            throw new ArgumentException("Freelanced layouts may not also have a PrimaryEra set.");
    }

    public void UpdateDetails(string name, string? description, string scale, string? theme, string? location)
    {
        // No blank checks here, unlike Create, so name and scale can be set to empty.
        Name = name;
        Description = description;
        Scale = scale;
        Theme = theme;
        Location = location;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateDimensions(LayoutDimensions dimensions)
    {
        Dimensions = dimensions;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateStatus(LayoutStatus status)
    {
        Status = status;
        UpdatedAt = DateTime.UtcNow;

        // Each construction date is set only the first time its status is reached; going back to
        // UnderConstruction or re-entering Operational keeps the first date. Other statuses never
        // set either date.
        if (status == LayoutStatus.UnderConstruction && ConstructionStarted == null)
        {
            ConstructionStarted = DateTime.UtcNow;
        }
        else if (status == LayoutStatus.Operational && ConstructionCompleted == null)
        {
            ConstructionCompleted = DateTime.UtcNow;
        }
    }

    public void AddFeatures(params string[] features)
    {
        // Blank entries are skipped, and a feature already present in a different case is not
        // added again, so "turntable" and "Turntable" are stored once and the first spelling wins.
        foreach (var feature in features.Where(f => !string.IsNullOrWhiteSpace(f)))
        {
            if (!Features.Contains(feature, StringComparer.OrdinalIgnoreCase))
            {
                Features.Add(feature);
            }
        }
        UpdatedAt = DateTime.UtcNow;
    }

    public void RemoveFeatures(params string[] features)
    {
        foreach (var feature in features)
        {
            // Removal ignores case, so every stored spelling of the name goes; unknown names are
            // ignored.
            Features.RemoveAll(f => f.Equals(feature, StringComparison.OrdinalIgnoreCase));
        }
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateTrackPlan(string? trackPlan)
    {
        TrackPlan = trackPlan;
        UpdatedAt = DateTime.UtcNow;
    }

    public void MakePublic()
    {
        IsPublic = true;
        UpdatedAt = DateTime.UtcNow;
    }

    public void MakePrivate()
    {
        IsPublic = false;
        UpdatedAt = DateTime.UtcNow;
    }

    // Operations Management Methods
    public void ConfigureForOperations(bool supportsOperations, int? maxTrains = null, int? maxOperators = null, int? sessionDuration = null, int? complexityLevel = null)
    {
        SupportsOperations = supportsOperations;
        MaxTrains = maxTrains;
        MaxOperators = maxOperators;
        SessionDuration = sessionDuration;
        ComplexityLevel = complexityLevel;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateOperationsTechnology(bool hasDCC, bool hasJMRI, bool hasRFIDReaders, bool hasCameras, bool hasSignalSystem)
    {
        HasDCC = hasDCC;
        HasJMRI = hasJMRI;
        HasRFIDReaders = hasRFIDReaders;
        HasCameras = hasCameras;
        HasSignalSystem = hasSignalSystem;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Stores the layout's default signaling-system selection (by Code from the loaded catalog).
    /// A non-blank code also marks the layout as having a signal system.
    /// </summary>
    public void SetDefaultSignalingSystem(string? signalingSystemCode)
    {
        DefaultSignalingSystemCode = signalingSystemCode;
        // A blank code leaves HasSignalSystem unchanged rather than clearing it, so clearing the
        // code never switches signalling off.
        if (!string.IsNullOrWhiteSpace(signalingSystemCode))
        {
            HasSignalSystem = true;
        }
        UpdatedAt = DateTime.UtcNow;
    }

    public void EnableVirtualOperations(bool allowRemoteControl = false)
    {
        AllowVirtualOperations = true;
        AllowRemoteControl = allowRemoteControl;
        UpdatedAt = DateTime.UtcNow;
    }

    public void RecordOperationsSession(decimal? rating = null)
    {
        // Incremented before the average is computed, so the formula already sees the new count;
        // moving this below the rating block would break the average.
        TotalOperationsSessions++;
        LastSessionDate = DateTime.UtcNow;
        
        if (rating.HasValue)
        {
            if (AverageSessionRating.HasValue)
            {
                // Running mean rebuilt from the previous average: sessions 1 and 2 have no rating,
                // session 3 is rated 4 and the average becomes 4; session 4 rated 2 gives
                // (4*3+2)/4 = 3.5. Unrated sessions still raise the count, so they pull later
                // averages toward each new rating.
                AverageSessionRating = ((AverageSessionRating.Value * (TotalOperationsSessions - 1)) + rating.Value) / TotalOperationsSessions;
            }
            else
            {
                // The first rating becomes the average as is, however many unrated sessions came
                // before it.
                AverageSessionRating = rating.Value;
            }
        }
        
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateDispatcherLayout(string? dispatcherLayout)
    {
        DispatcherLayout = dispatcherLayout;
        // The flag follows the JSON text: null or empty clears it, but whitespace-only text still
        // sets it.
        HasVisualDispatcher = !string.IsNullOrEmpty(dispatcherLayout);
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateIntegrationSettings(
        OperationsIntegrationMode integrationMode,
        string sessionThemePolicy,
        string? defaultEraTheme,
        bool allowOperatorThemeOverride)
    {
        IntegrationMode = integrationMode;
        SessionThemePolicy = sessionThemePolicy;
        DefaultEraTheme = defaultEraTheme;
        AllowOperatorThemeOverride = allowOperatorThemeOverride;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateCanvasSettings(int? width, int? height, int? gridSize, bool? snapToGrid)
    {
        // Null means "leave unchanged", so these settings cannot be cleared through this method.
        if (width.HasValue) CanvasWidth = width;
        if (height.HasValue) CanvasHeight = height;
        if (gridSize.HasValue) GridSize = gridSize;
        if (snapToGrid.HasValue) SnapToGrid = snapToGrid.Value;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateLayoutContext(
        string layoutType,
        RailroadEra? primaryEra,
        string? prototypeRailroad,
        string? geographicRegion,
        bool isFreelanced = false)
    {
        // Checked before any field changes, so a rejected call leaves the layout exactly as it
        // was.
        GuardEraInvariant(primaryEra, isFreelanced);
        LayoutType = layoutType;
        PrimaryEra = primaryEra;
        PrototypeRailroad = prototypeRailroad;
        GeographicRegion = geographicRegion;
        IsFreelanced = isFreelanced;
        UpdatedAt = DateTime.UtcNow;
    }

    // Gallery / sharing methods

    public void ShareToGallery(string? shareDescription, string? shareTags)
    {
        SharedAt = DateTime.UtcNow;
        ShareDescription = shareDescription;
        ShareTags = shareTags;
        // Sharing also makes the layout public, but unsharing only clears SharedAt and leaves
        // IsPublic set; call MakePrivate separately to hide it again.
        IsPublic = true;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UnshareFromGallery()
    {
        SharedAt = null;
        UpdatedAt = DateTime.UtcNow;
    }

    public void IncrementForkCount()
    {
        ForkCount++;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetForkSource(Guid sourceLayoutId)
    {
        ForkSourceId = sourceLayoutId;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateThumbnail(string thumbnailSvg)
    {
        ThumbnailSvg = thumbnailSvg;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetFeatured(bool isFeatured)
    {
        IsFeatured = isFeatured;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Sets (or clears with null) the CTC break-point SectionNode associated with this layout.
    /// </summary>
    public void SetCtcBreakPoint(Guid? nodeId)
    {
        CtcBreakPointNodeId = nodeId;
        UpdatedAt = DateTime.UtcNow;
    }

    // ── Location references (DATA-ONLY: see field docs above) ──────────────

    // Max length of the freelance location label. Kept in step with the column's
    // HasMaxLength(200) in LayoutConfiguration — the service layer, not EF, enforces this
    // (precision/composition-by-service principle).
    private const int FreelanceLocationLabelMaxLength = 200;

    /// <summary>
    /// Associates (or clears with null) the prototype/service location for this layout.
    /// All three args are independent and individually nullable — pass null to clear a field
    /// without touching the others (use the dedicated UpdateDetails/etc. methods for
    /// field-specific clears). <paramref name="freelanceLocationLabel"/> is stored trimmed;
    /// passing only whitespace/empty is treated as a clear.
    /// Cross-validation (e.g. the freelance label must fall inside the centered town's
    /// state bbox) is the calling handler's responsibility — this entity method stays
    /// pure (not a unit-testable guard chain) per DATA-ONLY scope.
    /// </summary>
    public void SetLocationReference(Guid? populationCenterId, Guid? prototypeCarrierId, string? freelanceLocationLabel)
    {
        // Length is checked on the untrimmed input, so a label of 200 characters plus padding is
        // rejected even though it would fit after trimming.
        if (freelanceLocationLabel is { Length: > FreelanceLocationLabelMaxLength })
            throw new ArgumentException($"FreelanceLocationLabel max length is {FreelanceLocationLabelMaxLength}.", nameof(freelanceLocationLabel));

        // Both ids are overwritten on every call; passing null clears that id.
        LocationPopulationCenterId = populationCenterId;
        PrototypeCarrierId = prototypeCarrierId;
        // Whitespace-only input clears the label instead of storing spaces.
        FreelanceLocationLabel = string.IsNullOrWhiteSpace(freelanceLocationLabel) ? null : freelanceLocationLabel.Trim();
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetMetadataEntry(string key, object value)
    {
        if (string.IsNullOrWhiteSpace(key))
            throw new ArgumentException("Metadata key is required", nameof(key));
        // An existing key is overwritten; the value itself may be null.
        Metadata[key] = value;
        UpdatedAt = DateTime.UtcNow;
    }
}

public record LayoutDimensions
{
    public decimal? LengthFeet { get; init; }
    public decimal? WidthFeet { get; init; }
    public decimal? HeightFeet { get; init; }
    public decimal? SquareFeet { get; init; }
    public string? Shape { get; init; } // Rectangle, L-shape, U-shape, etc.
    public int Levels { get; init; } = 1; // Multi-level layout support

    public static LayoutDimensions Create(decimal? lengthFeet, decimal? widthFeet, decimal? heightFeet = null, string? shape = null, int levels = 1)
    {
        var dimensions = new LayoutDimensions
        {
            LengthFeet = lengthFeet,
            WidthFeet = widthFeet,
            HeightFeet = heightFeet,
            Shape = shape,
            Levels = levels
        };
        
        // Calculate square footage if both length and width are provided
        if (lengthFeet.HasValue && widthFeet.HasValue)
        {
            // SquareFeet is only filled in when both sides are given: 12 by 8 gives 96. Height and
            // levels do not affect it.
            dimensions = dimensions with { SquareFeet = lengthFeet.Value * widthFeet.Value };
        }

        return dimensions;
    }

    public override string ToString()
    {
        // Returns "Unknown" unless both length and width are set, even when shape or levels are
        // known.
        if (!LengthFeet.HasValue || !WidthFeet.HasValue) return "Unknown";
        
        var dimensions = $"{LengthFeet}' x {WidthFeet}'";
        if (!string.IsNullOrWhiteSpace(Shape)) dimensions += $" ({Shape})";
        // A single level is left out of the text, so 12 by 8 L-shape on one level reads 12' x 8'
        // (L-shape).
        if (Levels > 1) dimensions += $", {Levels} levels";
        return dimensions;
    }
}

public class LayoutCreatedEvent : IDomainEvent
{
    public Layout Layout { get; }
    public DateTime OccurredAt { get; }

    public LayoutCreatedEvent(Layout layout)
    {
        Layout = layout;
        OccurredAt = DateTime.UtcNow;
    }
}
