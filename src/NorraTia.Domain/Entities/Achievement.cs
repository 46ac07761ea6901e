/*
 * Defines an achievement for one organization. The Create factory validates and normalizes the
 * input, and after that only a few methods change its state. RecordUnlock keeps a running
 * TotalUnlocks counter, which GetUnlockRate turns into a percentage of a user count the caller
 * supplies. The counter is separate from the UserAchievements collection, so callers must call
 * RecordUnlock themselves for each unlock.
 */
using System;
using System.Collections.Generic;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities
{
    public class Achievement : BaseEntity, ITenantEntity
    {
        public Guid OrganizationId { get; set; }
        /// <summary>
        /// Create stores the code upper-cased, so "first_login" and "FIRST_LOGIN" become the same
        /// code.
        /// </summary>
        public string Code { get; private set; } = string.Empty;
        public string Name { get; private set; } = string.Empty;
        public string Description { get; private set; } = string.Empty;
        public string Category { get; private set; } = string.Empty;
        public string? BadgeIcon { get; private set; }
        public int PointsReward { get; private set; }
        public string UnlockCriteria { get; private set; } = string.Empty;
        public int RarityTier { get; private set; } = 1;
        public bool IsSecret { get; private set; }
        public bool IsActive { get; private set; } = true;
        public int DisplayOrder { get; private set; }
        public int TotalUnlocks { get; private set; }
        public virtual ICollection<UserAchievement> UserAchievements { get; private set; } = new List<UserAchievement>();

        private Achievement() { }

        public static Achievement Create(
            string code,
            string name,
            string description,
            string category,
            int pointsReward,
            string unlockCriteria,
            Guid organizationId,
            int rarityTier = 1,
            bool isSecret = false)
        {
            if (string.IsNullOrWhiteSpace(code))
                throw new ArgumentException("Achievement code is required", nameof(code));

            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("Achievement name is required", nameof(name));

            // Accepts 1 to 5 inclusive, and the tier defaults to 1 when the argument is omitted.
            if (rarityTier < 1 || rarityTier > 5)
                throw new ArgumentException("Rarity tier must be between 1 and 5", nameof(rarityTier));

            return new Achievement
            {
                Code = code.ToUpperInvariant(),
                Name = name,
                Description = description,
                Category = category,
                PointsReward = pointsReward,
                UnlockCriteria = unlockCriteria,
                OrganizationId = organizationId,
                RarityTier = rarityTier,
                IsSecret = isSecret,
                CreatedAt = DateTime.UtcNow
            };
        }

        public void RecordUnlock()
        {
            TotalUnlocks++;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Assigns its arguments as given and does not repeat the blank-name check that Create
        /// makes.
        /// </summary>
        public void UpdateDetails(string name, string description, string? badgeIcon)
        {
            Name = name;
            Description = description;
            BadgeIcon = badgeIcon;
            UpdatedAt = DateTime.UtcNow;
        }

        public void SetDisplayOrder(int order)
        {
            DisplayOrder = order;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Returns a percentage, not a fraction: 25 unlocks over 200 users gives 25 / 200 * 100 =
        /// 12.5. The cast to decimal happens before the division, so integer division cannot
        /// truncate the result to 0.
        /// </summary>
        public decimal GetUnlockRate(int totalUsers)
        {
            // Zero users yields 0 instead of a DivideByZeroException from the division below.
            if (totalUsers == 0) return 0;
            return (decimal)TotalUnlocks / totalUsers * 100;
        }
    }
}
