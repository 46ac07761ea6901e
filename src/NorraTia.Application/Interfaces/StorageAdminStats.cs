/*
 * Aggregates storage-account statistics: totals across containers, per-container size and blob
 * counts keyed by container name, and a readable total size.
 */
namespace NorraTia.Application.Interfaces
{
    // ==========================================
    // ADMIN STATISTICS
    // ==========================================

    /// <summary>
    /// Storage account admin statistics
    /// </summary>
    public sealed record StorageAdminStats
    {
        public int TotalContainers { get; init; }
        public long TotalBlobs { get; init; }
        public long TotalSizeBytes { get; init; }
        /// <summary>
        /// Defaults to an empty dictionary, so an account with no containers still yields
        /// enumerable maps.
        /// </summary>
        public IReadOnlyDictionary<string, long> SizeByContainer { get; init; } = new Dictionary<string, long>();
        public IReadOnlyDictionary<string, long> BlobsByContainer { get; init; } = new Dictionary<string, long>();

        /// <summary>
        /// Uses the same tiers as OrphanBlobInfo.SizeDisplay plus a GB tier from 1,073,741,824
        /// bytes up. For example, 3,221,225,472 bytes shows 3.00 GB.
        /// </summary>
        public string TotalSizeDisplay => TotalSizeBytes switch
        {
            < 1024 => $"{TotalSizeBytes} B",
            < 1024 * 1024 => $"{TotalSizeBytes / 1024.0:F1} KB",
            < 1024 * 1024 * 1024 => $"{TotalSizeBytes / 1024.0 / 1024:F2} MB",
            _ => $"{TotalSizeBytes / 1024.0 / 1024 / 1024:F2} GB"
        };
    }
}
