/*
 * Holds a tenant-scoped, named timetable for a layout, with its entries as one string, an active
 * flag, and optional fast-clock and effective-date settings. Create checks only the name, and each
 * setter replaces its fields and stamps UpdatedAt.
 */
namespace NorraTia.Domain.Entities;

using NorraTia.SharedKernel;

/// <summary>
/// Timetable for scheduling operations in fast-clock mode
/// </summary>
public class OperationsTimetable : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }

    // Foreign key
    public Guid LayoutId { get; private set; }

    // Navigation properties
    public virtual Layout Layout { get; private set; } = null!;

    // Timetable Details
    public string Name { get; private set; } = string.Empty;

    /// <summary>
    /// Stored as given; nothing here parses or checks its content, and Create accepts an empty
    /// string.
    /// </summary>
    public string Entries { get; private set; } = string.Empty;

    public bool IsActive { get; private set; } = true;

    // Fast Clock Settings
    public bool FastClock { get; private set; }

    public decimal? ClockRatio { get; private set; }

    public DateTime? EffectiveDate { get; private set; }

    public int? DayOfWeek { get; private set; } // 0=Sunday, 6=Saturday

    private OperationsTimetable() { }

    public static OperationsTimetable Create(
        Guid layoutId,
        Guid organizationId,
        string name,
        string entries)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Timetable name is required", nameof(name));

        return new OperationsTimetable
        {
            LayoutId = layoutId,
            OrganizationId = organizationId,
            Name = name,
            Entries = entries,
            CreatedAt = DateTime.UtcNow
        };
    }

    public void UpdateEntries(string entries)
    {
        Entries = entries;
        UpdatedAt = DateTime.UtcNow;
    }

    public void ConfigureFastClock(bool enabled, decimal? clockRatio = null)
    {
        FastClock = enabled;
        // A missing ratio overwrites any earlier ratio with null, even when enabling the fast
        // clock; disabling keeps whatever ratio is passed.
        ClockRatio = clockRatio;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetEffectiveDate(DateTime? date, int? dayOfWeek = null)
    {
        EffectiveDate = date;
        // An omitted day resets DayOfWeek to null, and any value is stored without a range check.
        DayOfWeek = dayOfWeek;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Activate()
    {
        IsActive = true;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Deactivate()
    {
        IsActive = false;
        UpdatedAt = DateTime.UtcNow;
    }
}
