using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Represents a train signaling system used in a particular country/region.
/// </summary>
public class SignalingSystem : BaseEntity
{
    /// <summary>
    /// Children are added only through the Add* methods, which stamp this system's Id, and are
    /// exposed read-only.
    /// </summary>
    private readonly List<PrototypeSignalAspect> _aspects = new();
    private readonly List<SignalProgressionRule> _progressionRules = new();
    private readonly List<SpeedDefinition> _speedDefinitions = new();

    /// <summary>
    /// Display name of the signaling system (e.g., "American AB Signal System")
    /// </summary>
    public string Name { get; private set; } = string.Empty;

    /// <summary>
    /// Unique code identifier (e.g., "ab_signal_us", "nem_505", "ertms_l1")
    /// </summary>
    public string Code { get; private set; } = string.Empty;

    /// <summary>
    /// Country where this system is used (e.g., "United States", "Norway", "Various")
    /// </summary>
    public string Country { get; private set; } = string.Empty;

    /// <summary>
    /// Geographic area within the country (e.g., "Nationwide", "Europe")
    /// </summary>
    public string? Region { get; private set; }

    /// <summary>
    /// Textual description of the system and when it's used
    /// </summary>
    public string? Description { get; private set; }

    /// <summary>
    /// Type of signaling: "Speed", "Block", "Cab", "European", etc.
    /// </summary>
    public string SignalingType { get; private set; } = "Speed";

    /// <summary>
    /// Number of distinct signal aspects the system defines (2=two-aspect, 3=three-aspect, etc.)
    /// </summary>
    public int NumberOfAspects { get; private set; }

    /// <summary>
    /// True if this system uses speed signaling
    /// </summary>
    public bool UsesSpeedSignaling { get; private set; }

    /// <summary>
    /// True if this system uses route signaling
    /// </summary>
    public bool UsesRouteSignaling { get; private set; }

    /// <summary>
    /// True if this system integrates with cab signaling/ATP
    /// </summary>
    public bool UsesCabSignals { get; private set; }

    /// <summary>
    /// True if the system uses metric units (km/h), false if imperial (MPH)
    /// </summary>
    public bool IsMetric { get; private set; }

    /// <summary>
    /// Reference to the official rulebook/regulation
    /// </summary>
    public string? RulebookReference { get; private set; }

    /// <summary>
    /// Display order in selection menus
    /// </summary>
    public int DisplayOrder { get; private set; }

    /// <summary>
    /// Whether this signaling system is currently active for use
    /// </summary>
    public bool IsActive { get; private set; } = true;

    /// <summary>
    /// All signal aspects defined within this signaling system
    /// </summary>
    public IReadOnlyCollection<PrototypeSignalAspect> Aspects => _aspects.AsReadOnly();

    /// <summary>
    /// All progression rules within this signaling system
    /// </summary>
    public IReadOnlyCollection<SignalProgressionRule> ProgressionRules => _progressionRules.AsReadOnly();

    /// <summary>
    /// All speed definitions for this signaling system
    /// </summary>
    public IReadOnlyCollection<SpeedDefinition> SpeedDefinitions => _speedDefinitions.AsReadOnly();

    // EF Core constructor
    private SignalingSystem() : base() { }

    /// <summary>
    /// SignalingType is not validated, so null or blank overrides the "Speed" default.
    /// </summary>
    public static SignalingSystem Create(
        string name,
        string code,
        string country,
        string signalingType,
        int numberOfAspects,
        bool usesSpeedSignaling,
        bool usesRouteSignaling,
        bool usesCabSignals = false,
        bool isMetric = false,
        string? region = null,
        string? description = null,
        string? rulebookReference = null,
        int displayOrder = 0)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Name is required", nameof(name));

        if (string.IsNullOrWhiteSpace(code))
            throw new ArgumentException("Code is required", nameof(code));

        if (string.IsNullOrWhiteSpace(country))
            throw new ArgumentException("Country is required", nameof(country));

        // Zero and negative counts are rejected; nothing checks this count against the aspects
        // actually added.
        if (numberOfAspects <= 0)
            throw new ArgumentException("Number of aspects must be positive", nameof(numberOfAspects));

        return new SignalingSystem
        {
            Name = name,
            Code = code,
            Country = country,
            Region = region,
            Description = description,
            SignalingType = signalingType,
            NumberOfAspects = numberOfAspects,
            UsesSpeedSignaling = usesSpeedSignaling,
            UsesRouteSignaling = usesRouteSignaling,
            UsesCabSignals = usesCabSignals,
            IsMetric = isMetric,
            RulebookReference = rulebookReference,
            DisplayOrder = displayOrder,
            IsActive = true,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// The aspect is bound to this system's Id. Duplicate codes are not rejected, so two aspects
    /// may share a code.
    /// </summary>
    public PrototypeSignalAspect AddAspect(
        string code,
        string name,
        int restrictiveness,
        int? maxSpeedMph = null,
        int? maxSpeedKph = null,
        string? ruleNumber = null,
        string? nameLocalized = null,
        string? description = null,
        string? speedCode = null,
        bool isAbsolute = false,
        bool isFlashing = false,
        string? lampConfiguration = null,
        int sortOrder = 0)
    {
        // Id must already be set. If it is Guid.Empty, Create throws and nothing is added.
        var aspect = PrototypeSignalAspect.Create(
            Id,
            code,
            name,
            restrictiveness,
            maxSpeedMph,
            maxSpeedKph,
            ruleNumber,
            nameLocalized,
            description,
            speedCode,
            isAbsolute,
            isFlashing,
            lampConfiguration,
            sortOrder);

        _aspects.Add(aspect);
        return aspect;
    }

    /// <summary>
    /// The aspect IDs are not checked against this system's Aspects, so a rule can point at another
    /// system's aspect.
    /// </summary>
    public SignalProgressionRule AddProgressionRule(
        Guid nextSignalAspectId,
        Guid resultingAspectId,
        bool isDivergingRoute = false,
        bool requiresMultipleHeads = false,
        int minimumBlocksAhead = 1,
        string? notes = null,
        string? divergingSpeedClass = null,
        int? minNumberOfHeads = null)
    {
        // Validation lives in SignalProgressionRule.Create; a thrown exception leaves the rule
        // list unchanged.
        var progressionRule = SignalProgressionRule.Create(
            Id,
            nextSignalAspectId,
            resultingAspectId,
            isDivergingRoute,
            requiresMultipleHeads,
            minimumBlocksAhead,
            notes,
            divergingSpeedClass,
            minNumberOfHeads);

        _progressionRules.Add(progressionRule);
        return progressionRule;
    }

    /// <summary>
    /// Duplicate speed codes are not rejected; lookups by code may find more than one definition.
    /// </summary>
    public SpeedDefinition AddSpeedDefinition(
        string speedCode,
        int? passengerMaxMph = null,
        int? freightMaxMph = null,
        int? passengerMaxKph = null,
        int? freightMaxKph = null,
        string? description = null)
    {
        var speedDef = SpeedDefinition.Create(
            Id,
            speedCode,
            passengerMaxMph,
            freightMaxMph,
            passengerMaxKph,
            freightMaxKph,
            description);

        _speedDefinitions.Add(speedDef);
        return speedDef;
    }

    /// <summary>
    /// This only flags the system; aspects, rules and speed definitions are kept. Calling it again
    /// refreshes UpdatedAt.
    /// </summary>
    public void Deactivate()
    {
        IsActive = false;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Activate()
    {
        IsActive = true;
        UpdatedAt = DateTime.UtcNow;
    }
}
