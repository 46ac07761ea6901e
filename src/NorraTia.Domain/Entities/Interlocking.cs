using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Interlocking station/facility configuration for a layout.
/// Models railroad signal interlocking logic where signal aspects depend on turnout positions and track occupancy.
/// An Interlocking defines a named station or junction with its own set of interlocking routes,
/// approach locking parameters, and operational settings.
/// </summary>
public class Interlocking : BaseEntity, ITenantEntity
{
    /// <summary>
    /// Settable from outside, unlike the other members, so tenant scoping can assign it after
    /// construction; Create also sets it and rejects an empty Guid.
    /// </summary>
    public Guid OrganizationId { get; set; }

    /// <summary>Layout this interlocking belongs to</summary>
    public Guid LayoutId { get; private set; }
    /// <summary>
    /// Navigation populated by EF; null-forgiving because the parameterless constructor leaves it
    /// unset until loaded.
    /// </summary>
    public virtual Layout Layout { get; private set; } = null!;

    /// <summary>Name of this interlocking (e.g., "Smithville Interlocking", "CP 42")</summary>
    public string Name { get; private set; } = string.Empty;

    /// <summary>
    /// Type of interlocking mechanism.
    /// Electronic: computer-based interlocking with electronic signals
    /// Mechanical: traditional mechanical interlocking with lever frames
    /// Relay: relay-based interlocking logic
    /// </summary>
    public string InterlockingType { get; private set; } = "Electronic";

    /// <summary>Mile post or location identifier for this station/junction</summary>
    public string? Milepost { get; private set; }

    /// <summary>
    /// Whether approach locking is enabled.
    /// When true, turnouts lock when a train is on the approach (incoming) track
    /// and remain locked until the train clears the interlocking fouling point.
    /// </summary>
    public bool UseApproachLocking { get; private set; } = true;

    /// <summary>
    /// Whether time-locking is enabled.
    /// When true, routes remain locked for a specified duration after activation
    /// to prevent conflicting movements even after the train has passed through.
    /// </summary>
    public bool UseTimeLocking { get; private set; }

    /// <summary>
    /// Duration in seconds to hold a route locked after movement through an interlocking.
    /// Only applicable when UseTimeLocking is true.
    /// Default: 120 seconds (2 minutes)
    /// </summary>
    public int TimeLockSeconds { get; private set; } = 120;

    /// <summary>Interlocking routes that belong to this interlocking</summary>
    private readonly List<InterlockingRoute> _routes = new();
    /// <summary>
    /// Read-only view over the live list, so callers see routes added later but can only add them
    /// through AddRoute.
    /// </summary>
    public IReadOnlyCollection<InterlockingRoute> Routes => _routes.AsReadOnly();


    /// <summary>
    /// Parameterless constructor for EF materialisation; domain code goes through Create so the
    /// required-ID and name checks always run.
    /// </summary>
    private Interlocking() { } // EF

    public static Interlocking Create(
        Guid organizationId,
        Guid layoutId,
        string name,
        string interlockingType = "Electronic",
        string? milepost = null,
        bool useApproachLocking = true,
        bool useTimeLocking = false,
        int timeLockSeconds = 120)
    {
        // Empty Guids are rejected here, but interlockingType, milepost and timeLockSeconds are
        // stored as given with no range or value check.
        if (organizationId == Guid.Empty)
            throw new ArgumentException("Organization ID is required", nameof(organizationId));

        if (layoutId == Guid.Empty)
            throw new ArgumentException("Layout ID is required", nameof(layoutId));

        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Name is required", nameof(name));

        // TimeLockSeconds is kept even when time locking is off, so turning UseTimeLocking on
        // later reuses the stored duration (120 by default).
        return new Interlocking
        {
            OrganizationId = organizationId,
            LayoutId = layoutId,
            Name = name,
            InterlockingType = interlockingType,
            Milepost = milepost,
            UseApproachLocking = useApproachLocking,
            UseTimeLocking = useTimeLocking,
            TimeLockSeconds = timeLockSeconds,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Builds the route with this interlocking's Id as its parent; on a new instance Id may not be
    /// assigned yet, and InterlockingRoute.Create throws on an empty Guid.
    /// </summary>
    public InterlockingRoute AddRoute(
        string name,
        Guid entranceSignalId,
        Guid? exitSignalId,
        string turnoutSettings,
        string? conflictingRouteIds = null,
        string? description = null,
        int? maxSpeedMph = null)
    {
        var route = InterlockingRoute.Create(
            Id,
            name,
            entranceSignalId,
            exitSignalId,
            turnoutSettings,
            conflictingRouteIds,
            description,
            maxSpeedMph);

        // Only appends to the in-memory list; duplicate names or signals are not checked, and
        // nothing is saved until the context persists.
        _routes.Add(route);
        return route;
    }

    /// <summary>
    /// Partial update: a null argument means "leave unchanged", so a field can never be cleared to
    /// null here, Milepost included.
    /// </summary>
    public void UpdateConfiguration(
        string? name = null,
        string? interlockingType = null,
        string? milepost = null,
        bool? useApproachLocking = null,
        bool? useTimeLocking = null,
        int? timeLockSeconds = null)
    {
        // Unlike Create, a blank or whitespace name is accepted here because only null is treated
        // as "not supplied".
        if (name != null)
            Name = name;

        if (interlockingType != null)
            InterlockingType = interlockingType;

        if (milepost != null)
            Milepost = milepost;

        if (useApproachLocking.HasValue)
            UseApproachLocking = useApproachLocking.Value;

        if (useTimeLocking.HasValue)
            UseTimeLocking = useTimeLocking.Value;

        if (timeLockSeconds.HasValue)
            TimeLockSeconds = timeLockSeconds.Value;

        // UpdatedAt is stamped even when every argument is null and nothing changed.
        UpdatedAt = DateTime.UtcNow;
    }
}
