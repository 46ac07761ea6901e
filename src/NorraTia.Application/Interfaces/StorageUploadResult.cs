namespace NorraTia.Application.Interfaces
{
    // ==========================================
    // RESPONSE TYPES
    // ==========================================

    /// <summary>
    /// Result of a file upload operation
    /// </summary>
    public class StorageUploadResult
    {
        /// <summary>
        /// Url starts empty rather than null; a missing thumbnail is null instead.
        /// </summary>
        public string Url { get; set; } = string.Empty;
        public string? ThumbnailUrl { get; set; }
        /// <summary>
        /// File size is in bytes.
        /// </summary>
        public long FileSize { get; set; }
        public string ContentType { get; set; } = string.Empty;
    }
}
