using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace NorraTia.Domain.Entities
{
    /// <summary>
    /// Admin-managed delivery-provider config for the notification system.
    /// </summary>
    [Table("NotificationProviders")]
    public class NotificationProvider
    {
        /// <summary>
        /// Attempt and job rows keep ProviderId without a foreign key, so deleting a provider
        /// leaves them with a dangling number.
        /// </summary>
        [Key]
        public int ProviderId { get; set; }

        /// <summary>"Email" | "SMS" | "Push" | "Telegram"</summary>
        [Required, MaxLength(20)]
        public string ProviderKind { get; set; } = null!;

        /// <summary>"Resend" | "Twilio" | "FCM" | "TelegramBot" | "NorraTia"</summary>
        [Required, MaxLength(100)]
        public string ServiceProvider { get; set; } = null!;

        /// <summary>Encrypted primary credential (API key / bot token / service-account JSON).</summary>
        [Required]
        public string EncryptedApiKey { get; set; } = null!;

        /// <summary>JSON-encoded auxiliary config values (e.g. Twilio AuthToken + FromNumber).</summary>
        public string? EncryptedAuxJson { get; set; }

        /// <summary>
        /// Admin-facing label only; it plays no part in selecting the provider.
        /// </summary>
        [Required, MaxLength(200)]
        public string DisplayName { get; set; } = null!;

        /// <summary>
        /// Defaults to false, so a new provider stays unused until it is turned on.
        /// </summary>
        public bool IsActive { get; set; }

        // ─── Connection test ───
        public DateTime? LastConnectionTestedAt { get; set; }
        /// <summary>
        /// Null means never tested, which is distinct from a failed test.
        /// </summary>
        public bool? LastConnectionTestPassed { get; set; }

        /// <summary>
        /// Longer error text must be truncated to 2000 characters before saving.
        /// </summary>
        [MaxLength(2000)]
        public string? LastConnectionTestError { get; set; }

        // ─── Provider-reported capabilities ───
        /// <summary>JSON-encoded provider-specific capabilities.</summary>
        public string? CapabilitiesJson { get; set; }

        /// <summary>Healthy / Unverified / Failing</summary>
        [Required, MaxLength(20)]
        public string HealthStatus { get; set; } = "Unverified";

        /// <summary>
        /// UTC creation time; CreatedBy is the admin's identifier, if any.
        /// </summary>
        public DateTime CreatedDate { get; set; } = DateTime.UtcNow;
        public string? CreatedBy { get; set; }
        public DateTime? ModifiedDate { get; set; }
    }
}
