/*
 * Describes one blob by its URL, container, name, size, modification time and content type, and
 * formats its size for display.
 */
namespace NorraTia.Application.Interfaces
{
    /// <summary>
    /// Information about an orphaned blob
    /// </summary>
    public sealed record OrphanBlobInfo
    {
        public string BlobUrl { get; init; } = string.Empty;
        public string ContainerName { get; init; } = string.Empty;
        public string BlobName { get; init; } = string.Empty;
        public long SizeBytes { get; init; }
        public DateTimeOffset? LastModified { get; init; }
        public string ContentType { get; init; } = string.Empty;
        /// <summary>
        /// Picks the unit by threshold. Under 1024 bytes shows raw bytes, under 1,048,576 shows KB
        /// with one decimal, and anything larger shows MB with two decimals. For example, 1536
        /// gives 1.5 KB and 5,242,880 gives 5.00 MB. There is no GB tier, so very large blobs still
        /// show in MB.
        /// </summary>
        public string SizeDisplay => SizeBytes switch
        {
            < 1024 => $"{SizeBytes} B",
            < 1024 * 1024 => $"{SizeBytes / 1024.0:F1} KB",
            _ => $"{SizeBytes / 1024.0 / 1024:F2} MB"
        };
    }
}
