/*
 * Membership row linking a user to a study group with a role string. It also holds per-member
 * progress counters. Create stamps JoinedAt and CreatedAt from the UTC clock, and
 * RecordModuleCompletion grows both counters together.
 */
using System;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities
{
    /// <summary>
    /// Represents a user's membership in a training study group.
    /// </summary>
    public class TrainingStudyGroupMember : BaseEntity
    {
        public Guid StudyGroupId { get; private set; }
        public Guid UserId { get; private set; }
        public string Role { get; private set; } = "Member"; // Owner, Admin, Member
        public DateTime JoinedAt { get; private set; }
        public int XpContributed { get; private set; } = 0; // XP earned from this group's modules
        public int ModulesCompleted { get; private set; } = 0;

        // Navigation
        public virtual TrainingStudyGroup StudyGroup { get; set; } = null!;

        private TrainingStudyGroupMember() { }

        /// <summary>
        /// The role string is stored without validation. The parent group's MemberCount is not
        /// changed here.
        /// </summary>
        public static TrainingStudyGroupMember Create(
            Guid studyGroupId,
            Guid userId,
            string role = "Member")
        {
            return new TrainingStudyGroupMember
            {
                StudyGroupId = studyGroupId,
                UserId = userId,
                Role = role,
                JoinedAt = DateTime.UtcNow,
                CreatedAt = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Each call counts as one completed module and adds xpEarned to XpContributed, with no
        /// link to the group's TotalXpEarned.
        /// </summary>
        public void RecordModuleCompletion(int xpEarned)
        {
            ModulesCompleted++;
            XpContributed += xpEarned;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// This sets Role to Admin from any role, including Owner.
        /// </summary>
        public void PromoteToAdmin()
        {
            Role = "Admin";
            UpdatedAt = DateTime.UtcNow;
        }
    }
}
