/*
 * Records one user's reaction to a wire within an organization, with a static factory that fills
 * the identifiers and timestamps in one step.
 */
using System;
using NorraTia.SharedKernel;
using NorraTia.Domain.Identity;

namespace NorraTia.Domain.Entities;

public class Signal : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; } // ITenantEntity

    public Guid WireId { get; set; }
    public virtual Wire Wire { get; set; } = null!;

    public Guid UserId { get; set; }
    public virtual ApplicationUser User { get; set; } = null!;
    
    public DateTime SignaledAt { get; set; } = DateTime.UtcNow;
    
    public ReactionType ReactionType { get; set; }

    /// <summary>
    /// Create assigns Id from a fresh Guid, and PublicId is the first 8 of the 32 hex digits that
    /// the "N" format produces without hyphens.
    /// </summary>
    public static Signal Create(Guid wireId, Guid userId, Guid organizationId, ReactionType reactionType = ReactionType.Signal) => new()
    {
        Id = Guid.NewGuid(),
        WireId = wireId,
        UserId = userId,
        OrganizationId = organizationId,
        ReactionType = reactionType,
        SignaledAt = DateTime.UtcNow,
        PublicId = Guid.NewGuid().ToString("N").Substring(0, 8), // Short ID for public linking
        CreatedAt = DateTime.UtcNow
    };
}
