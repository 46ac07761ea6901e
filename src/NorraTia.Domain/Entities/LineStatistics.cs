using System;
using NorraTia.SharedKernel;
using NorraTia.Domain.Identity;

namespace NorraTia.Domain.Entities
{
    /// <summary>
    /// LineStatistics - Daily analytics for lines
    /// Tracks member growth, content activity, and engagement metrics
    /// </summary>
    public class LineStatistics : BaseEntity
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
        /// Date for these statistics
        /// </summary>
        public DateOnly Date { get; private set; }

        /// <summary>
        /// Total members at end of day
        /// </summary>
        public int TotalMembers { get; private set; }

        /// <summary>
        /// New members joined on this date
        /// </summary>
        public int NewMembers { get; private set; }

        /// <summary>
        /// Active members (posted, reacted, or logged in)
        /// </summary>
        public int ActiveMembers { get; private set; }

        /// <summary>
        /// Members who left on this date
        /// </summary>
        public int MemberChurn { get; private set; }

        /// <summary>
        /// Wires posted on this date
        /// </summary>
        public int WiresPosted { get; private set; }

        /// <summary>
        /// Photos uploaded on this date
        /// </summary>
        public int PhotosUploaded { get; private set; }

        /// <summary>
        /// Comments posted on this date
        /// </summary>
        public int CommentsPosted { get; private set; }

        /// <summary>
        /// Total reactions on this date
        /// </summary>
        public int TotalReactions { get; private set; }

        /// <summary>
        /// Total views (if tracking enabled)
        /// </summary>
        public int TotalViews { get; private set; }

        /// <summary>
        /// Total shares on this date
        /// </summary>
        public int TotalShares { get; private set; }

        /// <summary>
        /// Top performing wire ID for this date
        /// </summary>
        public Guid? TopWireId { get; private set; }

        /// <summary>
        /// Navigation property to top wire
        /// </summary>
        public virtual Wire? TopWire { get; set; }

        /// <summary>
        /// Top contributor (member with most contributions)
        /// </summary>
        public Guid? TopContributorId { get; private set; }

        /// <summary>
        /// Navigation property to top contributor
        /// </summary>
        public virtual ApplicationUser? TopContributor { get; set; }

        /// <summary>
        /// Additional metadata (JSON)
        /// </summary>
        public string? Metadata { get; private set; }

        // Factory method
        public static LineStatistics Create(Guid lineId, DateOnly date)
        {
            // One row per line per date is intended; uniqueness of (LineId, Date) is not enforced
            // here.
            return new LineStatistics
            {
                Id = Guid.NewGuid(),
                LineId = lineId,
                Date = date,
                TotalMembers = 0,
                NewMembers = 0,
                ActiveMembers = 0,
                MemberChurn = 0,
                WiresPosted = 0,
                PhotosUploaded = 0,
                CommentsPosted = 0,
                TotalReactions = 0,
                TotalViews = 0,
                TotalShares = 0,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };
        }

        /// <summary>
        /// The Update methods overwrite totals with recomputed values, while the Increment methods
        /// add to them; mixing both on the same row counts twice.
        /// </summary>
        public void UpdateMemberStats(int totalMembers, int newMembers, int activeMembers, int memberChurn)
        {
            TotalMembers = totalMembers;
            NewMembers = newMembers;
            ActiveMembers = activeMembers;
            MemberChurn = memberChurn;
            UpdatedAt = DateTime.UtcNow;
        }

        public void UpdateContentStats(int wiresPosted, int photosUploaded, int commentsPosted)
        {
            WiresPosted = wiresPosted;
            PhotosUploaded = photosUploaded;
            CommentsPosted = commentsPosted;
            UpdatedAt = DateTime.UtcNow;
        }

        public void UpdateEngagementStats(int totalReactions, int totalViews, int totalShares)
        {
            TotalReactions = totalReactions;
            TotalViews = totalViews;
            TotalShares = totalShares;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Passing null clears a previously set top wire or contributor.
        /// </summary>
        public void SetTopContent(Guid? topWireId, Guid? topContributorId)
        {
            TopWireId = topWireId;
            TopContributorId = topContributorId;
            UpdatedAt = DateTime.UtcNow;
        }

        public void IncrementWireCount()
        {
            WiresPosted++;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// count is added as given; a negative count lowers the total.
        /// </summary>
        public void IncrementPhotoCount(int count = 1)
        {
            PhotosUploaded += count;
            UpdatedAt = DateTime.UtcNow;
        }

        public void IncrementCommentCount()
        {
            CommentsPosted++;
            UpdatedAt = DateTime.UtcNow;
        }

        public void IncrementReactionCount()
        {
            TotalReactions++;
            UpdatedAt = DateTime.UtcNow;
        }
    }
}
