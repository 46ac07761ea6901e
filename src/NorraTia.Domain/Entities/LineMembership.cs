using System;
using NorraTia.SharedKernel;
using NorraTia.Domain.Identity;

namespace NorraTia.Domain.Entities
{
    /// <summary>
    /// LineMembership - Enhanced membership with role and status
    /// Formerly "AffiliationGroupMember"
    /// </summary>
    public class LineMembership : BaseEntity
    {
        /// <summary>
        /// Line ID
        /// </summary>
        public Guid LineId { get; private set; }

        /// <summary>
        /// Navigation property to line
        /// </summary>
        public virtual Line Line { get; set; } = null!;

        /// <summary>
        /// User ID
        /// </summary>
        public Guid UserId { get; private set; }

        /// <summary>
        /// Navigation property to user
        /// </summary>
        public virtual ApplicationUser User { get; set; } = null!;

        /// <summary>
        /// Membership role (Member, Moderator, Owner)
        /// </summary>
        public string Role { get; private set; } = "Member";

        /// <summary>
        /// Membership status (Active, Pending, Banned, Left)
        /// </summary>
        public string Status { get; private set; } = "Active";

        /// <summary>
        /// Whether user can post wires in this line
        /// </summary>
        public bool CanPost { get; private set; } = true;

        /// <summary>
        /// Whether user can moderate content
        /// </summary>
        public bool CanModerate { get; private set; }

        /// <summary>
        /// Whether user can invite others
        /// </summary>
        public bool CanInvite { get; private set; } = true;

        /// <summary>
        /// When user last posted in this line
        /// </summary>
        public DateTime? LastActiveAt { get; private set; }

        /// <summary>
        /// Total posts by user in this line
        /// </summary>
        public int PostCount { get; private set; }

        /// <summary>
        /// Total reactions received in this line
        /// </summary>
        public int ReactionCount { get; private set; }

        /// <summary>
        /// Notification preference for this line (All, Important, None)
        /// </summary>
        public string NotificationPreference { get; private set; } = "All";

        /// <summary>
        /// When membership was muted until (null if not muted)
        /// </summary>
        public DateTime? MutedUntil { get; private set; }

        /// <summary>
        /// When user joined
        /// </summary>
        public DateTime JoinedAt { get; private set; }

        /// <summary>
        /// Who invited this user (if applicable)
        /// </summary>
        public Guid? InvitedBy { get; private set; }

        /// <summary>
        /// Navigation property to inviter
        /// </summary>
        public virtual ApplicationUser? Inviter { get; set; }

        /// <summary>
        /// Additional metadata (JSON)
        /// </summary>
        public string? Metadata { get; private set; }

        // Factory method
        public static LineMembership Create(
            Guid lineId,
            Guid userId,
            string role = "Member",
            Guid? invitedBy = null)
        {
            // Only "Owner" and "Member" start Active; "Moderator" or any other role string starts
            // Pending and needs Approve.
            return new LineMembership
            {
                Id = Guid.NewGuid(),
                LineId = lineId,
                UserId = userId,
                Role = role,
                Status = role == "Owner" || role == "Member" ? "Active" : "Pending",
                InvitedBy = invitedBy,
                JoinedAt = DateTime.UtcNow,
                CanPost = true,
                CanModerate = role == "Moderator" || role == "Owner",
                CanInvite = true,
                PostCount = 0,
                ReactionCount = 0,
                NotificationPreference = "All",
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };
        }

        public void Approve()
        {
            // Approve affects only Pending memberships; Banned or Left ones stay as they are.
            if (Status == "Pending")
            {
                Status = "Active";
                UpdatedAt = DateTime.UtcNow;
            }
        }

        public void MarkPending()
        {
            Status = "Pending";
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Ban clears all permissions but keeps the role; a later Approve will not lift a ban
        /// because status is not Pending.
        /// </summary>
        public void Ban()
        {
            Status = "Banned";
            CanPost = false;
            CanModerate = false;
            CanInvite = false;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Leave keeps permissions and role; only the status marks the departure.
        /// </summary>
        public void Leave()
        {
            Status = "Left";
            UpdatedAt = DateTime.UtcNow;
        }

        public void UpdateRole(string role)
        {
            Role = role;
            // Changing role resets CanModerate but leaves CanPost and CanInvite as they were.
            CanModerate = role == "Moderator" || role == "Owner";
            UpdatedAt = DateTime.UtcNow;
        }

        public void UpdatePermissions(bool canPost, bool canModerate, bool canInvite)
        {
            CanPost = canPost;
            CanModerate = canModerate;
            CanInvite = canInvite;
            UpdatedAt = DateTime.UtcNow;
        }

        public void RecordActivity()
        {
            LastActiveAt = DateTime.UtcNow;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Posting and receiving reactions both count as activity, so LastActiveAt moves on either.
        /// </summary>
        public void IncrementPostCount()
        {
            PostCount++;
            LastActiveAt = DateTime.UtcNow;
            UpdatedAt = DateTime.UtcNow;
        }

        public void IncrementReactionCount()
        {
            ReactionCount++;
            LastActiveAt = DateTime.UtcNow;
            UpdatedAt = DateTime.UtcNow;
        }

        public void SetNotificationPreference(string preference)
        {
            NotificationPreference = preference;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// The mute end time is stored as given; nothing here clears it once that time passes.
        /// </summary>
        public void MuteUntil(DateTime until)
        {
            MutedUntil = until;
            UpdatedAt = DateTime.UtcNow;
        }

        public void Unmute()
        {
            MutedUntil = null;
            UpdatedAt = DateTime.UtcNow;
        }
    }
}
