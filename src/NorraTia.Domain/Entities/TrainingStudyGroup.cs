/*
 * Collaborative study group that tracks capacity through a MemberCount counter rather than through
 * the Members collection. The creator counts as the first member. AddMember and RemoveMember keep
 * Status in step with the count, switching between Active and Full. Archive is one-way in this
 * class, since no method sets Archived back.
 */
using System;
using System.Collections.Generic;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities
{
    /// <summary>
    /// Represents a collaborative training group where organizations study together.
    /// </summary>
    public class TrainingStudyGroup : BaseEntity, ITenantEntity
    {
        public Guid OrganizationId { get; set; }
        public string Name { get; private set; } = string.Empty;
        public string? Description { get; private set; }
        public Guid OwnerId { get; private set; } // Organization that created the group
        public Guid? CertificationDefinitionId { get; private set; } // Optional focus area
        public int MaxMembers { get; private set; } = 20;
        public bool IsPublic { get; private set; } = true;
        public string Status { get; private set; } = "Active"; // Active, Full, Archived
        public int MemberCount { get; private set; } = 1;
        public int TotalXpEarned { get; private set; } = 0; // Group's accumulated XP

        // Navigation
        public virtual CertificationDefinition? CertificationDefinition { get; set; }
        /// <summary>
        /// AddMember and RemoveMember do not touch this collection. Keeping its rows in step with
        /// MemberCount is done elsewhere.
        /// </summary>
        public virtual ICollection<TrainingStudyGroupMember> Members { get; set; } = new List<TrainingStudyGroupMember>();

        private TrainingStudyGroup() { }

        public static TrainingStudyGroup Create(
            Guid organizationId,
            Guid ownerId,
            string name,
            string? description,
            Guid? certificationDefinitionId,
            int maxMembers = 20,
            bool isPublic = true)
        {
            return new TrainingStudyGroup
            {
                OrganizationId = organizationId,
                OwnerId = ownerId,
                Name = name,
                Description = description,
                CertificationDefinitionId = certificationDefinitionId,
                MaxMembers = maxMembers,
                IsPublic = isPublic,
                Status = "Active",
                MemberCount = 1,
                CreatedAt = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Changing MaxMembers here does not recompute Status. A group marked Full stays Full after
        /// the limit is raised, until RemoveMember runs.
        /// </summary>
        public void Update(string name, string? description, int maxMembers, bool isPublic)
        {
            Name = name;
            Description = description;
            MaxMembers = maxMembers;
            IsPublic = isPublic;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Returns false without incrementing when the group is already at capacity. For example,
        /// with MaxMembers 20, a count of 19 becomes 20 and Status becomes Full, and the next call
        /// returns false. This check does not look at an Archived status.
        /// </summary>
        public bool AddMember()
        {
            if (MemberCount >= MaxMembers)
            {
                Status = "Full";
                return false;
            }
            
            MemberCount++;
            if (MemberCount >= MaxMembers)
                Status = "Full";
                
            UpdatedAt = DateTime.UtcNow;
            return true;
        }

        /// <summary>
        /// The count never drops below zero. A Full group reopens to Active once the count falls
        /// under MaxMembers, while an Archived group stays Archived.
        /// </summary>
        public void RemoveMember()
        {
            if (MemberCount > 0)
                MemberCount--;
                
            if (Status == "Full" && MemberCount < MaxMembers)
                Status = "Active";
                
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// This is a plain accumulator, and negative values are accepted and lower the total.
        /// </summary>
        public void AddXp(int xp)
        {
            TotalXpEarned += xp;
            UpdatedAt = DateTime.UtcNow;
        }

        public void Archive()
        {
            Status = "Archived";
            UpdatedAt = DateTime.UtcNow;
        }
    }
}
