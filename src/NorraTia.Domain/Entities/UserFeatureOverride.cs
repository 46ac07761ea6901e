/*
 * Stores an administrator's decision to switch one feature on or off for a single user, optionally
 * with a value and an expiry. Create requires a user id and a non-blank feature key, and stamps
 * both CreatedAt and UpdatedAt. Update replaces the enabled flag, value, reason and expiry
 * together, keeping the user and key fixed. IsActive combines the soft-delete flag inherited from
 * the base entity with the expiry clock.
 */
namespace NorraTia.Domain.Entities
{
    using NorraTia.Domain.Identity;
    using NorraTia.SharedKernel;

    /// <summary>
    /// Per-user administrator override for a feature flag, with an optional value,
    /// reason, issuing administrator and expiry.
    /// </summary>
    public class UserFeatureOverride : BaseEntity
    {
        public Guid UserId { get; private set; }
        public string FeatureKey { get; private set; } = string.Empty;
        /// <summary>
        /// The setting this override applies; whether the override applies at all is decided
        /// separately by IsActive.
        /// </summary>
        public bool IsEnabled { get; private set; }
        public string? OverrideValue { get; private set; }
        public string? Reason { get; private set; }
        public Guid? AppliedByAdminId { get; private set; }
        public DateTime? ExpiresAt { get; private set; }

        public virtual ApplicationUser User { get; private set; } = null!;
        public virtual ApplicationUser? AppliedByAdmin { get; private set; }

        private UserFeatureOverride() { } // For EF Core

        public static UserFeatureOverride Create(
            Guid userId,
            string featureKey,
            bool isEnabled,
            string? overrideValue = null,
            string? reason = null,
            Guid? appliedByAdminId = null,
            DateTime? expiresAt = null)
        {
            if (userId == Guid.Empty)
                throw new ArgumentException("User ID is required", nameof(userId));
            if (string.IsNullOrWhiteSpace(featureKey))
                throw new ArgumentException("Feature key is required", nameof(featureKey));

            return new UserFeatureOverride
            {
                UserId = userId,
                FeatureKey = featureKey,
                IsEnabled = isEnabled,
                OverrideValue = overrideValue,
                Reason = reason,
                AppliedByAdminId = appliedByAdminId,
                ExpiresAt = expiresAt,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Every argument overwrites its field, so null clears the value, reason or expiry, and a
        /// null expiry keeps the override until it is deleted. AppliedByAdminId is left unchanged.
        /// </summary>
        public void Update(bool isEnabled, string? overrideValue, string? reason, DateTime? expiresAt)
        {
            IsEnabled = isEnabled;
            OverrideValue = overrideValue;
            Reason = reason;
            ExpiresAt = expiresAt;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// A soft-deleted or expired override is not active.
        /// </summary>
        public bool IsActive => !IsDeleted && (ExpiresAt == null || ExpiresAt > DateTime.UtcNow);
    }
}
