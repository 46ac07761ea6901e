/*
 * Holds a lighter bad-order row for list views, with the car shown as one display string and a
 * derived days-out count.
 */
namespace NorraTia.Application.DTOs.BadOrders;

public class BadOrderListDto
{
    public Guid Id { get; set; }
    public Guid RollingStockId { get; set; }
    public string RollingStockDisplay { get; set; } = string.Empty;
    public string? TagNumber { get; set; }

    public string Status { get; set; } = string.Empty;
    public string Severity { get; set; } = string.Empty;
    public string DefectCategory { get; set; } = string.Empty;
    public string DefectDescription { get; set; } = string.Empty;

    public int RepairPriority { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? RepairCompletedAt { get; set; }

    /// <summary>
    /// Whole days from CreatedAt to RepairCompletedAt, or to the current UTC time while no
    /// completion is set, recomputed on each read. The cast truncates, so created at midnight and
    /// completed 2.9 days later gives 2. The open case compares against UtcNow, so CreatedAt is
    /// taken to be UTC.
    /// </summary>
    public int DaysOutOfService =>
        RepairCompletedAt.HasValue
            ? (int)(RepairCompletedAt.Value - CreatedAt).TotalDays
            : (int)(DateTime.UtcNow - CreatedAt).TotalDays;

    public string? RIPTrackAssignment { get; set; }
}
