/*
 * One organization's resource counts for a single date, built once by Create with CreatedAt
 * stamped at creation. All properties have private setters and there is no update method, so a
 * snapshot cannot be changed through this class after creation.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Daily point-in-time snapshot of an organization's resource usage.
/// Captured by the VisionUsageSnapshotJob at end-of-day.
/// </summary>
public class DailyUsageSnapshot : BaseEntity
{
    public Guid OrganizationId { get; private set; }
    public DateOnly SnapshotDate { get; private set; }
    public int InventoryItemCount { get; private set; }
    public int StandalonePhotoCount { get; private set; }
    public int ActiveUserCount { get; private set; }
    public int DocumentCount { get; private set; }

    public virtual Organization Organization { get; private set; } = null!;

    private DailyUsageSnapshot() { }

    public static DailyUsageSnapshot Create(
        Guid organizationId, DateOnly snapshotDate,
        int inventoryItemCount, int standalonePhotoCount,
        int activeUserCount, int documentCount)
    {
        // Counts are stored as given, with no range check.
        return new DailyUsageSnapshot
        {
            OrganizationId = organizationId,
            SnapshotDate = snapshotDate,
            InventoryItemCount = inventoryItemCount,
            StandalonePhotoCount = standalonePhotoCount,
            ActiveUserCount = activeUserCount,
            DocumentCount = documentCount,
            CreatedAt = DateTime.UtcNow
        };
    }
}
