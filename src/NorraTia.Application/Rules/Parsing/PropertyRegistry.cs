/*
 * Holds a fixed, in-memory catalogue of the properties that rule authors may reference, keyed by
 * element type, plus the namespace shapes used for accumulator values. A single static dictionary
 * is built once, when the class is first used, and every lookup method reads from it without
 * changing it. Each entry records a name, a type label, a description and, for enum-typed entries,
 * a comma-separated list of allowed values. Several element types register the same datum under
 * both a camelCase and a snake_case name, and both spellings resolve. Accumulator namespaces are
 * kept in a separate scope-keyed table that exposes both full shapes and their two-segment
 * prefixes.
 */
namespace NorraTia.Application.Rules.Parsing;

using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.RailCommand.Rules;

/// <summary>
/// Maps element types to their available evaluable properties for rule authoring.
/// </summary>
public static class PropertyRegistry
{
    /// <summary>
    /// Gets all available properties for a given element type.
    /// </summary>
    public static IReadOnlyList<PropertyDefinition> GetProperties(ElementType elementType)
    {
        // An element type with no registered entry gets an empty collection instead of null, so
        // callers can enumerate the result without a null check. A registered type returns its
        // registered list, in the order it was declared in BuildRegistry.
        return Registry.TryGetValue(elementType, out var properties) ? properties : [];
    }

    /// <summary>
    /// Gets a specific property definition by name.
    /// </summary>
    public static PropertyDefinition? GetProperty(ElementType elementType, string propertyName)
    {
        // The name match uses ordinal comparison but ignores case, so "SPEEDLIMIT" finds
        // "speedLimit". Underscores still count, so "maxspeedmph" matches the Signal entry
        // "maxSpeedMph" and not "max_speed_mph". The result is null when nothing matches,
        // including for an unregistered element type (its list is empty) or a null name, because
        // every registered Name is non-null. No list holds two names that differ only in case, so
        // FirstOrDefault never has to choose between matches.
        return GetProperties(elementType)
            .FirstOrDefault(p => string.Equals(p.Name, propertyName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Gets all element types that have registered properties.
    /// </summary>
    public static IReadOnlyList<ElementType> GetElementTypes()
    {
        // The spread copies the keys into a new list on each call, so callers cannot change the
        // registry's key set through it. There are eleven keys, one for each assignment in
        // BuildRegistry. Dictionary does not promise an enumeration order, so callers should not
        // rely on the order of the returned types.
        return [.. Registry.Keys];
    }

    /// <summary>
    /// Static field initializers run in textual order, so this one runs before
    /// AccumulatorNamespaces is assigned. BuildRegistry must therefore not read
    /// AccumulatorNamespaces, or it would see null.
    /// </summary>
    private static readonly Dictionary<ElementType, List<PropertyDefinition>> Registry = BuildRegistry();

    /// <summary>
    /// Type labels are plain strings ("bool", "guid", "int", "decimal", "long", "string",
    /// "string[]", "list", "enum", "datetime", "time"), not CLR types. EnumValues is filled only
    /// for entries whose Type is "enum".
    /// </summary>
    private static Dictionary<ElementType, List<PropertyDefinition>> BuildRegistry()
    {
        // Each element type is added with the indexer, so assigning the same key a second time
        // would quietly replace the earlier list instead of throwing.
        var registry = new Dictionary<ElementType, List<PropertyDefinition>>();

        // Block mixes two naming styles for related data, such as "length" in scale feet next to
        // "length_mm" in millimetres, and "speedLimit" next to "max_speed_mph". Renaming either
        // one would break any rule text that uses that spelling. The two direction entries use
        // different value sets: "direction" uses compass terms, while "allowed_direction" uses
        // Forward/Reverse.
        registry[ElementType.Block] =
        [
            new() { Name = "occupied", Type = "bool", Description = "Whether the block is occupied by a train" },
            new() { Name = "trainId", Type = "guid", Description = "ID of the occupying train" },
            new() { Name = "speedLimit", Type = "int", Description = "Speed limit in MPH" },
            new() { Name = "reserved", Type = "bool", Description = "Whether the block is reserved for a route" },
            new() { Name = "reservedBy", Type = "guid", Description = "ID of the train holding the reservation" },
            new() { Name = "locked", Type = "bool", Description = "Whether the block is locked" },
            new() { Name = "direction", Type = "enum", Description = "Traffic direction", EnumValues = "Bidirectional,Eastbound,Westbound" },
            new() { Name = "powerState", Type = "enum", Description = "Power state", EnumValues = "On,Off,Short,Unknown" },
            new() { Name = "features", Type = "string[]", Description = "Block features (Station, GradeCrossing, Tunnel, Bridge)" },
            new() { Name = "grade", Type = "decimal", Description = "Grade percentage" },
            new() { Name = "curvature", Type = "decimal", Description = "Curvature in degrees" },
            new() { Name = "length", Type = "decimal", Description = "Block length in scale feet" },
            new() { Name = "id", Type = "guid", Description = "Block identifier" },
            new() { Name = "length_mm", Type = "decimal", Description = "Block length in millimeters (scale)" },
            new() { Name = "max_speed_step", Type = "int", Description = "Max DCC speed step allowed in block (0-128)" },
            new() { Name = "max_speed_mph", Type = "int", Description = "Max scale-MPH allowed in block" },
            new() { Name = "element_type", Type = "string", Description = "Canonical edge-derived block role (Mainline, Branch, Siding, Yard, Industrial)" },
            new() { Name = "grade_percent", Type = "decimal", Description = "Grade as percent (e.g., 1.5 for 1.5% uphill)" },
            new() { Name = "curve_radius_cm", Type = "decimal", Description = "Curve radius in centimeters (scale)" },
            new() { Name = "occupants", Type = "list", Description = "List of trains currently in the block" },
            new() { Name = "max_occupants", Type = "int", Description = "Max permitted trains in this block (1 for mainline, 4+ for staging)" },
            new() { Name = "allowed_direction", Type = "enum", Description = "Block's permitted direction of travel", EnumValues = "Forward,Reverse,Bidirectional" },
            new() { Name = "division_id", Type = "guid", Description = "Parent division id" },
            new() { Name = "subdivision_id", Type = "guid", Description = "Parent subdivision id" },
            new() { Name = "cell_id", Type = "guid", Description = "Switchboard cell id" },
        ];

        // Several Train entries are marked as aliases of one another, for example "speed_mph" of
        // "speed" and "current_block_id" of "currentBlock". Both spellings of each pair must stay
        // registered for existing rules to keep resolving. The speed-step entry is bounded to
        // 0–128 by its description.
        registry[ElementType.Train] =
        [
            new() { Name = "id", Type = "guid", Description = "Train identifier" },
            new() { Name = "name", Type = "string", Description = "Train name" },
            new() { Name = "speed", Type = "int", Description = "Current speed in MPH" },
            new() { Name = "direction", Type = "enum", Description = "Forward or Reverse", EnumValues = "Forward,Reverse" },
            new() { Name = "classification", Type = "string", Description = "Train classification (Passenger, Freight, etc.)" },
            new() { Name = "priority", Type = "int", Description = "Priority level (higher = more important)" },
            new() { Name = "tonnage", Type = "decimal", Description = "Total train weight in tons" },
            new() { Name = "length", Type = "decimal", Description = "Total train length" },
            new() { Name = "locomotiveCount", Type = "int", Description = "Number of locomotives" },
            new() { Name = "carCount", Type = "int", Description = "Number of cars" },
            new() { Name = "hasAirBrakes", Type = "bool", Description = "Whether train has air brakes" },
            new() { Name = "hasCaboose", Type = "bool", Description = "Whether train has a caboose" },
            new() { Name = "isExtra", Type = "bool", Description = "Whether train is running extra" },
            new() { Name = "currentBlock", Type = "guid", Description = "Current block ID" },
            new() { Name = "flags", Type = "string[]", Description = "Active flags (WhiteFlag, GreenFlag, etc.)" },
            new() { Name = "hpPerTon", Type = "decimal", Description = "Horsepower per ton" },
            new() { Name = "brakePercentage", Type = "decimal", Description = "Operating brake ratio" },
            new() { Name = "authorityType", Type = "string", Description = "Active authority type" },
            new() { Name = "scheduleName", Type = "string", Description = "Assigned schedule name" },
            new() { Name = "speed_mph", Type = "int", Description = "Current speed in scale-MPH (alias of speed)" },
            new() { Name = "speed_step", Type = "int", Description = "Current DCC speed step (0-128)" },
            new() { Name = "bForward", Type = "bool", Description = "True when train is moving forward" },
            new() { Name = "length_mm", Type = "decimal", Description = "Train length in millimeters (scale)" },
            new() { Name = "current_block_id", Type = "guid", Description = "Current block id (canonical)" },
            new() { Name = "next_block_id", Type = "guid", Description = "Next block in route" },
            new() { Name = "active_route_id", Type = "guid", Description = "Active route id" },
            new() { Name = "operating_mode", Type = "enum", Description = "Per-train operating mode", EnumValues = "Normal,RestrictedSpeed,Switching,Hostler,Coupling,Maintenance,Demo" },
            new() { Name = "is_blue_flagged", Type = "bool", Description = "True when train is under blue flag protection (Maintenance Mode)" },
        ];

        // Most camelCase Signal entries have a snake_case twin marked "(alias)", for example
        // "isStop" and "is_stop", and "protectsBlock" and "protecting_block_id". "aspect_code" is
        // described as a single-letter code, while "aspect" is described more broadly as the
        // aspect code.
        registry[ElementType.Signal] =
        [
            new() { Name = "aspect", Type = "string", Description = "Current signal aspect code" },
            new() { Name = "aspectName", Type = "string", Description = "Human-readable aspect name" },
            new() { Name = "maxSpeedMph", Type = "int", Description = "Max speed authorized by this aspect" },
            new() { Name = "isStop", Type = "bool", Description = "Whether aspect indicates stop" },
            new() { Name = "isAbsolute", Type = "bool", Description = "Whether signal is absolute (vs permissive)" },
            new() { Name = "held", Type = "bool", Description = "Whether signal is held by dispatcher" },
            new() { Name = "systemCode", Type = "string", Description = "Signaling system code (NORAC_12, etc.)" },
            new() { Name = "protectsBlock", Type = "guid", Description = "Block this signal protects" },
            new() { Name = "id", Type = "guid", Description = "Signal identifier" },
            new() { Name = "aspect_code", Type = "string", Description = "Single-letter aspect code (R/Y/G/...)" },
            new() { Name = "max_speed_mph", Type = "int", Description = "Max speed authorized by aspect (alias)" },
            new() { Name = "is_stop", Type = "bool", Description = "Whether aspect is a stop (alias)" },
            new() { Name = "is_absolute", Type = "bool", Description = "Whether signal is absolute (alias)" },
            new() { Name = "is_held", Type = "bool", Description = "Held by dispatcher (alias)" },
            new() { Name = "protecting_block_id", Type = "guid", Description = "Block this signal protects (alias)" },
            new() { Name = "next_signal_id", Type = "guid", Description = "Next signal in route direction" },
        ];

        // "confirmed" is registered as an alias of "feedbackConfirmed". The position enum lists
        // both "Diverging" and "Reverse" as separate values, so a rule comparing against one will
        // not match the other.
        registry[ElementType.Turnout] =
        [
            new() { Name = "position", Type = "enum", Description = "Current position", EnumValues = "Normal,Diverging,Reverse" },
            new() { Name = "locked", Type = "bool", Description = "Whether turnout is locked by a route" },
            new() { Name = "lockedByRoute", Type = "guid", Description = "Route holding the lock" },
            new() { Name = "feedbackConfirmed", Type = "bool", Description = "Whether position is confirmed by feedback" },
            new() { Name = "id", Type = "guid", Description = "Turnout identifier" },
            new() { Name = "confirmed", Type = "bool", Description = "Position confirmed by hardware (alias of feedbackConfirmed)" },
            new() { Name = "is_spring", Type = "bool", Description = "Spring switch — routes itself, no alignment check needed" },
        ];

        // "fast_clock_time" is an alias of "clockTime", and both are typed "datetime".
        // "time_of_day" is typed "time" and holds only the clock portion, such as 22:30.
        // "organization_id" here is snake_case, while the Accumulator entry for the owning org
        // uses "organizationId".
        registry[ElementType.Session] =
        [
            new() { Name = "era", Type = "string", Description = "Current session era" },
            new() { Name = "clockTime", Type = "datetime", Description = "Current ops clock time" },
            new() { Name = "clockRate", Type = "decimal", Description = "Clock speed multiplier" },
            new() { Name = "weather", Type = "string", Description = "Current weather conditions" },
            new() { Name = "fidelityLevel", Type = "enum", Description = "Safety fidelity", EnumValues = "Prototype,Standard,Permissive" },
            new() { Name = "activeTrainCount", Type = "int", Description = "Number of active trains" },
            new() { Name = "fast_clock_time", Type = "datetime", Description = "Fast-clock time (alias of clockTime)" },
            new() { Name = "time_of_day", Type = "time", Description = "Fast-clock time-of-day (e.g., 22:30)" },
            new() { Name = "day_of_week", Type = "string", Description = "Day-of-week from fast-clock (Monday, Tuesday, ...)" },
            new() { Name = "organization_id", Type = "guid", Description = "Tenant organization id" },
        ];

        // Route registers five entries, and its state enum names four lifecycle stages.
        registry[ElementType.Route] =
        [
            new() { Name = "state", Type = "enum", Description = "Route state", EnumValues = "Inactive,Setting,Active,Releasing" },
            new() { Name = "trainId", Type = "guid", Description = "Train using the route" },
            new() { Name = "startBlock", Type = "guid", Description = "Route start block" },
            new() { Name = "endBlock", Type = "guid", Description = "Route end block" },
            new() { Name = "id", Type = "guid", Description = "Route identifier" },
        ];

        // Sensor registers only two entries, and neither is an id, unlike Block, Train, Signal,
        // Turnout and Route.
        registry[ElementType.Sensor] =
        [
            new() { Name = "state", Type = "enum", Description = "Sensor state", EnumValues = "Active,Inactive,Unknown" },
            new() { Name = "lastTransition", Type = "datetime", Description = "Last state change time" },
        ];

        // Which id entry applies depends on "scope": entityType and entityId go with Entity,
        // layoutId with Layout, and carrierId with Carrier. The scope names listed here match the
        // four AccumulatorScope keys in AccumulatorNamespaces. If a scope is added there, it
        // should also be added to this EnumValues list.
        registry[ElementType.Accumulator] =
        [
            new() { Name = "key", Type = "string", Description = "Accumulator key name (e.g. maintenance-debt)" },
            new() { Name = "scope", Type = "enum", Description = "Accumulator scope", EnumValues = "Entity,Layout,Carrier,Network" },
            new() { Name = "value", Type = "decimal", Description = "Current accumulated value" },
            new() { Name = "entityType", Type = "string", Description = "Entity type for Entity-scoped accumulators (RollingStock/Industry/Crew/...)" },
            new() { Name = "entityId", Type = "guid", Description = "Entity id for Entity-scoped accumulators" },
            new() { Name = "layoutId", Type = "guid", Description = "Layout id for Layout-scoped accumulators" },
            new() { Name = "carrierId", Type = "guid", Description = "Carrier id for Carrier-scoped accumulators" },
            new() { Name = "lastUpdatedSimTime", Type = "datetime", Description = "Sim-time of the last write" },
            new() { Name = "organizationId", Type = "guid", Description = "Owning org (NULL = system/global accumulator)" },
        ];

        // Money amounts are long integers in micro-cents. One cent is 1,000,000 micro-cents, so $1
        // is stored as 100,000,000. "operatingRatioBasisPoints" uses 10000 to mean 100%, so 8500
        // means an operating ratio of 85%. Its description says it stays null until the quarter
        // closes.
        registry[ElementType.FinancialLedger] =
        [
            new() { Name = "fiscalQuarter", Type = "string", Description = "Fiscal quarter label (YYYY-Qn)" },
            new() { Name = "era", Type = "string", Description = "Railroad era of the quarter" },
            new() { Name = "status", Type = "enum", Description = "Quarter lifecycle status", EnumValues = "Open,Closed,Restated" },
            new() { Name = "revenueMicroCents", Type = "long", Description = "Running revenue (micro-cents)" },
            new() { Name = "operatingExpenseMicroCents", Type = "long", Description = "Running operating expense (micro-cents)" },
            new() { Name = "maintenanceExpenseMicroCents", Type = "long", Description = "Running maintenance expense (micro-cents)" },
            new() { Name = "depreciationMicroCents", Type = "long", Description = "Running depreciation (micro-cents)" },
            new() { Name = "interestExpenseMicroCents", Type = "long", Description = "Running interest expense (micro-cents)" },
            new() { Name = "taxExpenseMicroCents", Type = "long", Description = "Running tax expense (micro-cents)" },
            new() { Name = "netIncomeMicroCents", Type = "long", Description = "Derived net income (micro-cents)" },
            new() { Name = "cashEquivalentsMicroCents", Type = "long", Description = "Balance-sheet cash (micro-cents)" },
            new() { Name = "accountsReceivableMicroCents", Type = "long", Description = "Balance-sheet AR (micro-cents)" },
            new() { Name = "equipmentValueMicroCents", Type = "long", Description = "Balance-sheet equipment value (micro-cents)" },
            new() { Name = "accountsPayableMicroCents", Type = "long", Description = "Balance-sheet AP (micro-cents)" },
            new() { Name = "debtMicroCents", Type = "long", Description = "Balance-sheet debt (micro-cents)" },
            new() { Name = "equityMicroCents", Type = "long", Description = "Derived equity (micro-cents)" },
            new() { Name = "operatingRatioBasisPoints", Type = "int", Description = "Operating ratio in basis points (0-10000); null until close" },
        ];

        // Each score here is an int from 0 to 100. For onTimeReputation, 50 is described as
        // neutral. The reputation entries are described as external and the morale entries as
        // internal.
        registry[ElementType.RailroadCorporation] =
        [
            new() { Name = "asOf", Type = "datetime", Description = "Snapshot timestamp" },
            new() { Name = "triggerReason", Type = "string", Description = "Recompute trigger (QuarterClose/MajorIncident/Manual)" },
            new() { Name = "onTimeReputation", Type = "int", Description = "External on-time reputation (0-100, 50=neutral)" },
            new() { Name = "safetyReputation", Type = "int", Description = "External safety reputation (0-100)" },
            new() { Name = "serviceReputation", Type = "int", Description = "External service reputation (0-100)" },
            new() { Name = "financialReputation", Type = "int", Description = "External financial reputation (0-100)" },
            new() { Name = "operationsMorale", Type = "int", Description = "Internal operations morale (0-100)" },
            new() { Name = "maintenanceMorale", Type = "int", Description = "Internal maintenance morale (0-100)" },
            new() { Name = "dispatchMorale", Type = "int", Description = "Internal dispatch morale (0-100)" },
            new() { Name = "managementMorale", Type = "int", Description = "Internal management morale (0-100)" },
            new() { Name = "boardConfidence", Type = "int", Description = "Board confidence (0-100)" },
        ];

        // The four grade entries share the same seven-value enum list in the same order.
        // "hasAssessment" tells whether the assessment-derived entries that follow it describe an
        // actual assessment.
        registry[ElementType.RollingStock] =
        [
            new() { Name = "rollingStockId", Type = "guid", Description = "Rolling-stock identifier" },
            new() { Name = "hasAssessment", Type = "bool", Description = "True when a condition assessment exists" },
            new() { Name = "assessedAt", Type = "datetime", Description = "Timestamp of the latest assessment" },
            new() { Name = "assessmentEra", Type = "string", Description = "Era of the latest assessment" },
            new() { Name = "overallGrade", Type = "enum", Description = "Composite condition grade", EnumValues = "Mint,Excellent,VeryGood,Good,Fair,Poor,Scrap" },
            new() { Name = "mechanicalGrade", Type = "enum", Description = "Mechanical condition grade", EnumValues = "Mint,Excellent,VeryGood,Good,Fair,Poor,Scrap" },
            new() { Name = "cosmeticGrade", Type = "enum", Description = "Cosmetic condition grade", EnumValues = "Mint,Excellent,VeryGood,Good,Fair,Poor,Scrap" },
            new() { Name = "operationalGrade", Type = "enum", Description = "Operational fitness grade", EnumValues = "Mint,Excellent,VeryGood,Good,Fair,Poor,Scrap" },
        ];

        // The dictionary and its lists are built once here, and no method in the class adds to
        // them or removes from them afterward.
        return registry;
    }

    /// <summary>
    /// Each shape starts with "accumulator" and the scope name, followed by angle-bracket
    /// placeholders that end in &lt;key&gt;. GetAccumulatorNamespaces depends on the first two
    /// dot-separated segments being that fixed prefix.
    /// </summary>
    private static readonly Dictionary<AccumulatorScope, string> AccumulatorNamespaces = new()
    {
        [AccumulatorScope.Entity] = "accumulator.entity.<entityType>.<entityId>.<key>",
        [AccumulatorScope.Layout] = "accumulator.layout.<layoutId>.<key>",
        [AccumulatorScope.Carrier] = "accumulator.carrier.<carrierId>.<key>",
        [AccumulatorScope.Network] = "accumulator.network.<key>",
    };

    /// <summary>
    /// Returns the canonical namespace shape for an accumulator at the given scope.
    /// The placeholders in angle brackets indicate the context object the evaluator
    /// populates at evaluation time.
    /// </summary>
    public static string GetAccumulatorNamespace(AccumulatorScope scope)
    {
        // The indexer throws KeyNotFoundException for any AccumulatorScope value not among the
        // four keys, such as an undefined value cast to the enum. It never returns null or an
        // empty string.
        return AccumulatorNamespaces[scope];
    }

    /// <summary>
    /// Distinct namespace prefixes accumulators can resolve: the first two
    /// segments of each scope's namespace shape (e.g. "accumulator.entity").
    /// </summary>
    public static IReadOnlyList<string> GetAccumulatorNamespaces()
    {
        // Each shape is split on '.', and its first two segments are rejoined. For example,
        // "accumulator.entity.<entityType>.<entityId>.<key>" becomes "accumulator.entity". The
        // four current shapes give four different prefixes, so Distinct removes nothing today. It
        // only collapses entries if two scopes ever share a prefix. A new list is built on every
        // call.
        return AccumulatorNamespaces.Values
            .Select(t => string.Join('.', t.Split('.').Take(2)))
            .Distinct()
            .ToList();
    }
}
