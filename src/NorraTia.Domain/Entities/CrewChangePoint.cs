using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// A crew change point on a schematic — where crews per HOS rules must
/// hand off a train. The crew change point sits as a child of a
/// <see cref="Block"/> (or directly on a layout in the future) and asks
/// the block's train to wait for a fresh crew before continuing.
/// </summary>
public class CrewChangePoint : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid LayoutId { get; private set; }
    public Guid? BlockId { get; private set; }

    public string Name { get; private set; } = string.Empty;
    public string? StationName { get; private set; }
    public TimeOnly? ScheduledTime { get; private set; }

    /// <summary>Minimum number of minutes the outgoing crew must rest before re-use.</summary>
    public int MinCrewRestMinutes { get; private set; } = 480;

    public bool IsEnabled { get; private set; } = true;
    public string? Notes { get; private set; }

    /// <summary>
    /// Parameterless so the persistence layer can materialize rows; new points come only through
    /// Create, which enforces the invariants.
    /// </summary>
    private CrewChangePoint() { }

    public static CrewChangePoint Create(
        Guid organizationId,
        Guid layoutId,
        string name,
        Guid? blockId = null,
        string? stationName = null,
        TimeOnly? scheduledTime = null,
        int minCrewRestMinutes = 480,
        string? notes = null)
    {
        // Name is required and stored trimmed; OrganizationId is not checked here, so Guid.Empty
        // passes through.
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Name is required", nameof(name));
        if (layoutId == Guid.Empty) throw new ArgumentException("LayoutId is required", nameof(layoutId));
        // Zero is allowed and means no required rest; the default of 480 minutes is eight hours.
        if (minCrewRestMinutes < 0) throw new ArgumentOutOfRangeException(nameof(minCrewRestMinutes), "Must be >= 0");

        return new CrewChangePoint
        {
            OrganizationId = organizationId,
            LayoutId = layoutId,
            Name = name.Trim(),
            BlockId = blockId,
            StationName = stationName?.Trim(),
            ScheduledTime = scheduledTime,
            MinCrewRestMinutes = minCrewRestMinutes,
            Notes = notes,
            IsEnabled = true
        };
    }

    /// <summary>
    /// LayoutId and OrganizationId cannot change after creation; passing null for blockId detaches
    /// the point from its block.
    /// </summary>
    public void Update(
        string name,
        Guid? blockId,
        string? stationName,
        TimeOnly? scheduledTime,
        int minCrewRestMinutes,
        string? notes)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Name is required", nameof(name));
        if (minCrewRestMinutes < 0) throw new ArgumentOutOfRangeException(nameof(minCrewRestMinutes), "Must be >= 0");

        Name = name.Trim();
        BlockId = blockId;
        StationName = stationName?.Trim();
        ScheduledTime = scheduledTime;
        MinCrewRestMinutes = minCrewRestMinutes;
        Notes = notes;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetEnabled(bool enabled)
    {
        // No-op when unchanged so UpdatedAt only moves on a real state change.
        if (IsEnabled == enabled) return;
        IsEnabled = enabled;
        UpdatedAt = DateTime.UtcNow;
    }
}
