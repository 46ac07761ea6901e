/*
 * Models a named committee inside an organization, with an optional chair and vice chair, a
 * meeting schedule, a budget, a display order and an active flag. Create checks the name and
 * starts the committee active. Update, the chair and vice-chair methods, Deactivate, Reactivate
 * and SetSortOrder each change one part of the state and stamp UpdatedAt. The chair and vice chair
 * are stored as membership ids next to OrganizationMembership navigations, and no check here ties
 * them to Members.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities
{
    /// <summary>
    /// Represents a committee within a club/railfan organization with full governance structure
    /// </summary>
    public class ClubCommittee : BaseEntity, ITenantEntity
    {
        public Guid OrganizationId { get; set; }
        public string Name { get; private set; } = string.Empty;
        public string? Description { get; private set; }
        /// <summary>
        /// Chair and vice chair hold organization membership ids rather than user ids, matching the
        /// Chair and ViceChair navigations; null means the seat is empty.
        /// </summary>
        public Guid? ChairId { get; private set; }
        public Guid? ViceChairId { get; private set; }
        public string? MeetingSchedule { get; private set; }
        public decimal? Budget { get; private set; }
        public int SortOrder { get; private set; }
        public bool IsActive { get; private set; } = true;

        // Navigation
        public virtual Organization Organization { get; private set; } = null!;
        public virtual ICollection<CommitteeMembership> Members { get; private set; } = new List<CommitteeMembership>();
        public virtual OrganizationMembership? Chair { get; private set; }
        public virtual OrganizationMembership? ViceChair { get; private set; }

        /// <summary>
        /// Marked for System.Text.Json so deserialization can use the private constructor, while
        /// Create stays the only public way to build a committee.
        /// </summary>
        [JsonConstructor]
        private ClubCommittee() { }

        public static ClubCommittee Create(
            Guid organizationId, 
            string name, 
            string? description = null,
            string? meetingSchedule = null,
            decimal? budget = null)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("Committee name is required", nameof(name));

            return new ClubCommittee
            {
                OrganizationId = organizationId,
                Name = name.Trim(),
                Description = description,
                MeetingSchedule = meetingSchedule,
                Budget = budget,
                IsActive = true,
                CreatedAt = DateTime.UtcNow
            };
        }

        /// <summary>
        /// An argument left null keeps the current value, so Update cannot set Description,
        /// MeetingSchedule or Budget back to null; only Name is trimmed and checked, and a blank
        /// name throws before anything changes.
        /// </summary>
        public void Update(string? name = null, string? description = null, string? meetingSchedule = null, decimal? budget = null)
        {
            if (name != null)
            {
                if (string.IsNullOrWhiteSpace(name))
                    throw new ArgumentException("Committee name cannot be empty", nameof(name));
                Name = name.Trim();
            }
            if (description != null) Description = description;
            if (meetingSchedule != null) MeetingSchedule = meetingSchedule;
            if (budget.HasValue) Budget = budget.Value;
            
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// No check is made that the membership exists, belongs to this organization or differs
        /// from ViceChairId.
        /// </summary>
        public void AssignChair(Guid membershipId)
        {
            ChairId = membershipId;
            UpdatedAt = DateTime.UtcNow;
        }

        public void RemoveChair()
        {
            ChairId = null;
            UpdatedAt = DateTime.UtcNow;
        }

        public void AssignViceChair(Guid membershipId)
        {
            ViceChairId = membershipId;
            UpdatedAt = DateTime.UtcNow;
        }

        public void RemoveViceChair()
        {
            ViceChairId = null;
            UpdatedAt = DateTime.UtcNow;
        }

        public void Deactivate()
        {
            IsActive = false;
            UpdatedAt = DateTime.UtcNow;
        }

        public void Reactivate()
        {
            IsActive = true;
            UpdatedAt = DateTime.UtcNow;
        }

        public void SetSortOrder(int order)
        {
            SortOrder = order;
            UpdatedAt = DateTime.UtcNow;
        }
    }
}
