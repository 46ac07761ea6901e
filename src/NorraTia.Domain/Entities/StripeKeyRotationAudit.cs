namespace NorraTia.Domain.Entities
{
    /// <summary>
    /// Audit record for Stripe API key rotations
    /// Tracks who rotated the key, when, and the outcome
    /// </summary>
    public class StripeKeyRotationAudit
    {
        /// <summary>
        /// Unique identifier
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Name of the key that was rotated FROM (e.g., "Primary", "Secondary")
        /// </summary>
        public string FromKeyName { get; set; }

        /// <summary>
        /// Name of the key that was rotated TO (e.g., "Primary", "Secondary")
        /// </summary>
        public string ToKeyName { get; set; } = string.Empty;

        /// <summary>
        /// Type of rotation (e.g., "swap" = 2-key pattern, "manual" = manual rotation)
        /// </summary>
        public string RotationType { get; set; } = string.Empty;

        /// <summary>
        /// Status of rotation (success, failed, in_progress)
        /// </summary>
        public string Status { get; set; } = string.Empty;

        /// <summary>
        /// Username/email of the admin who initiated the rotation
        /// </summary>
        public string InitiatedBy { get; set; } = string.Empty;

        /// <summary>
        /// When the rotation was initiated in UTC
        /// </summary>
        public DateTime InitiatedAt { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// When the rotation completed in UTC (null if in progress or failed)
        /// </summary>
        public DateTime? CompletedAt { get; set; }

        /// <summary>
        /// Duration of rotation in seconds (calculated from InitiatedAt and CompletedAt)
        /// </summary>
        public int? DurationSeconds => CompletedAt.HasValue 
            ? (int)(CompletedAt.Value - InitiatedAt).TotalSeconds 
            : null;

        /// <summary>
        /// Error message if rotation failed
        /// </summary>
        public string? ErrorMessage { get; set; }

        /// <summary>
        /// Optional notes about the rotation (e.g., reason for rotation)
        /// </summary>
        public string? Notes { get; set; }

        /// <summary>
        /// IP address from which rotation was initiated
        /// </summary>
        public string? IpAddress { get; set; }
    }
}
