/*
 * Records one user's reaction to an item inside an organization. The target is identified only by
 * a type string and an id, with no navigation property to it. The reaction is also stored as a
 * free-form string.
 */
using System;
using NorraTia.SharedKernel;
using NorraTia.Domain.Identity;

namespace NorraTia.Domain.Entities
{
    /// <summary>
    /// Like/Reaction entity for community engagement
    /// </summary>
    public class Like : BaseEntity, ITenantEntity
    {
        public Guid OrganizationId { get; set; }
        public Guid UserId { get; set; }
        public virtual ApplicationUser User { get; set; } = null!;

        /// <summary>
        /// Nothing in this class checks the value against the listed kinds. Any string is stored as
        /// given.
        /// </summary>
        public string EntityType { get; set; } = string.Empty; // "Post", "Wire", "Comment", "TradingListItem"
        public Guid EntityId { get; set; }

        public string Reaction { get; set; } = "like"; // "like", "love", "insightful", "helpful"

        /// <summary>
        /// Set beside the inherited CreatedAt from two separate DateTime.UtcNow reads, so the two
        /// values can differ by a few ticks.
        /// </summary>
        public DateTime CreatedAtUtc { get; set; }

        // Factory method
        public static Like Create(Guid userId, Guid organizationId, string entityType, Guid entityId, string reaction = "like")
        {
            // No argument is validated here. An empty entity type or an empty id is stored as
            // passed, and the reaction defaults to "like".
            return new Like
            {
                UserId = userId,
                OrganizationId = organizationId,
                EntityType = entityType,
                EntityId = entityId,
                Reaction = reaction,
                CreatedAtUtc = DateTime.UtcNow,
                CreatedAt = DateTime.UtcNow
            };
        }
    }
}
