/*
 * Holds one login attempt as plain settable properties with no methods or checks. It records who
 * tried, when, from where, whether the attempt succeeded and why not, and whether two-factor was
 * used.
 */
using NorraTia.Domain.Identity;

namespace NorraTia.Domain.Entities
{
    public class LoginAudit
    {
        public Guid Id { get; set; }
        public Guid UserId { get; set; }
        public DateTime Timestamp { get; set; }
        public string? IpAddress { get; set; }
        public string? UserAgent { get; set; }
        public string? DeviceInfo { get; set; }
        public string? Location { get; set; }
        public bool Success { get; set; }
        public string? FailureReason { get; set; }
        public Guid? SessionId { get; set; }
        public bool TwoFactorUsed { get; set; }
        /// <summary>
        /// Both Timestamp and CreatedAt are left to the caller; nothing in this class fills either
        /// one.
        /// </summary>
        public DateTime CreatedAt { get; set; }

        // Email for cases where users aren't authenticated but login was attempted
        public string Email { get; set; } = string.Empty;

        // Navigation Properties
        public ApplicationUser User { get; set; } = null!;
        public UserSession? Session { get; set; }
    }
}
