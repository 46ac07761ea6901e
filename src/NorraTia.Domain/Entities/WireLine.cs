/*
 * Links one Wire to one Line board and holds the state of that posting: who posted it and when,
 * engagement counters, pin and feature flags, and moderation details. Create starts every counter
 * at zero and every flag off, and each mutator stamps UpdatedAt. Counters move one at a time
 * through the Increment and Decrement methods. Hide and Unhide set or clear the moderation fields
 * as a group.
 */
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Represents a Wire posted to a Line bulletin board.
/// Wires can be posted to multiple Lines via this many-to-many relationship.
/// </summary>
public class WireLine : BaseEntity
{
    // FK: Wire
    public Guid WireId { get; private set; }
    public virtual Wire Wire { get; set; } = null!;

    // FK: Line
    public Guid LineId { get; private set; }
    public virtual Line Line { get; set; } = null!;

    // Posting Metadata
    public DateTime PostedAt { get; private set; }
    public Guid PostedBy { get; private set; }
    public virtual ApplicationUser Poster { get; set; } = null!;

    // Cross-Line Engagement (track engagement across all lines this Wire is posted to)
    public int ViewCount { get; private set; }
    public int ReactionCount { get; private set; }
    public int CommentCount { get; private set; }
    public int ShareCount { get; private set; }

    // Bulletin Board Options
    public bool IsPinned { get; private set; }
    public bool IsFeatured { get; private set; }

    // Moderation
    public bool IsHidden { get; private set; }
    public Guid? HiddenBy { get; private set; }
    public DateTime? HiddenAt { get; private set; }
    public string? HiddenReason { get; private set; }
    public virtual ApplicationUser? Moderator { get; set; }

    // Flexible Data
    public string? Metadata { get; private set; }

    // EF Core constructor
    public WireLine()
    {
    }

    /// <summary>
    /// Creates a new Wire-Line association.
    /// </summary>
    public static WireLine Create(
        Guid wireId,
        Guid lineId,
        Guid postedBy)
    {
        // CreatedAt and UpdatedAt start from the clock at creation, and the Wire, Line and Poster
        // navigations are left unset.
        return new WireLine
        {
            Id = Guid.NewGuid(),
            WireId = wireId,
            LineId = lineId,
            PostedBy = postedBy,
            PostedAt = DateTime.UtcNow,
            ViewCount = 0,
            ReactionCount = 0,
            CommentCount = 0,
            ShareCount = 0,
            IsPinned = false,
            IsFeatured = false,
            IsHidden = false,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
    }

    public void IncrementViewCount()
    {
        ViewCount++;
        UpdatedAt = DateTime.UtcNow;
    }

    public void IncrementReactionCount()
    {
        ReactionCount++;
        UpdatedAt = DateTime.UtcNow;
    }

    public void DecrementReactionCount()
    {
        // Decrements stop at zero: removing from a zero count leaves it at 0 while UpdatedAt still
        // changes. The same holds for the comment count.
        if (ReactionCount > 0)
            ReactionCount--;
        UpdatedAt = DateTime.UtcNow;
    }

    public void IncrementCommentCount()
    {
        CommentCount++;
        UpdatedAt = DateTime.UtcNow;
    }

    public void DecrementCommentCount()
    {
        if (CommentCount > 0)
            CommentCount--;
        UpdatedAt = DateTime.UtcNow;
    }

    public void IncrementShareCount()
    {
        ShareCount++;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Pin, Unpin, Feature and Unfeature just set their flag, so calling one twice only refreshes
    /// UpdatedAt.
    /// </summary>
    public void Pin()
    {
        IsPinned = true;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Unpin()
    {
        IsPinned = false;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Feature()
    {
        IsFeatured = true;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Unfeature()
    {
        IsFeatured = false;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Hide(Guid moderatorId, string reason)
    {
        // Records who hid the posting, when and why in one step; hiding again overwrites the
        // earlier moderator, time and reason.
        IsHidden = true;
        HiddenBy = moderatorId;
        HiddenAt = DateTime.UtcNow;
        HiddenReason = reason;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Unhide()
    {
        // Unhiding clears every moderation field, so no trace of the earlier hide remains on this
        // row.
        IsHidden = false;
        HiddenBy = null;
        HiddenAt = null;
        HiddenReason = null;
        UpdatedAt = DateTime.UtcNow;
    }
}
