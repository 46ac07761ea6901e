/*
 * Tracks one user's progress toward one achievement within an organization. Create starts the
 * record at 0 and not completed. UpdateProgress accepts 0 to 100 and, on reaching 100, completes
 * the record with zero points. Complete can also be called directly to award points and record
 * what unlocked it. Acknowledge marks the unlock as seen.
 */
namespace NorraTia.Domain.Entities
{
    using NorraTia.Domain.Identity;
    using NorraTia.SharedKernel;

    public class UserAchievement : BaseEntity, ITenantEntity
    {
        public Guid OrganizationId { get; set; }
        public Guid UserId { get; private set; }
        public virtual ApplicationUser User { get; private set; } = null!;
        public Guid AchievementId { get; private set; }
        public virtual Achievement Achievement { get; private set; } = null!;
        /// <summary>
        /// Stays at its default until Complete runs.
        /// </summary>
        public DateTime UnlockedAt { get; private set; }
        public int PointsEarned { get; private set; }
        public int Progress { get; private set; }
        public bool IsCompleted { get; private set; }
        public string? UnlockContext { get; private set; }
        public bool IsAcknowledged { get; private set; }

        private UserAchievement() { } // For EF Core

        public static UserAchievement Create(Guid userId, Guid achievementId, Guid organizationId)
        {
            // No ids are validated here.
            return new UserAchievement
            {
                UserId = userId,
                AchievementId = achievementId,
                OrganizationId = organizationId,
                Progress = 0,
                IsCompleted = false,
                CreatedAt = DateTime.UtcNow
            };
        }

        public void UpdateProgress(int progress)
        {
            if (progress < 0 || progress > 100)
                throw new ArgumentException("Progress must be between 0 and 100", nameof(progress));

            Progress = progress;
            UpdatedAt = DateTime.UtcNow;

            // Only the first arrival at 100 calls Complete; another call with 100 leaves
            // PointsEarned and UnlockedAt alone. Lowering progress later does not clear
            // IsCompleted.
            if (progress >= 100 && !IsCompleted)
            {
                Complete(0);
            }
        }

        public void Complete(int pointsEarned, string? unlockContext = null)
        {
            IsCompleted = true;
            UnlockedAt = DateTime.UtcNow;
            PointsEarned = pointsEarned;
            Progress = 100;
            UnlockContext = unlockContext;
            UpdatedAt = DateTime.UtcNow;
        }

        public void Acknowledge()
        {
            IsAcknowledged = true;
            UpdatedAt = DateTime.UtcNow;
        }
    }
}
