/*
 * Gathers what is shown about one line: its identity, text and branding, owner, posting and
 * privacy switches, counters, and the viewing user's own membership, plus moderators and optional
 * recent members. Moderators start as an empty list, while RecentMembers and PendingMemberCount
 * are nullable.
 */
using System;
using System.Collections.Generic;

namespace NorraTia.Application.DTOs.Lines;

public class LineDetailDto
{
    public Guid Id { get; set; }
    public string PublicId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Slug { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? Rules { get; set; }
    public string? CoverImageUrl { get; set; }
    public string? IconUrl { get; set; }
    public string? ThemeColor { get; set; }
    public string LineType { get; set; } = string.Empty;
    public string? Category { get; set; }
    public string? Region { get; set; }
    public string? Era { get; set; }
    public Guid OwnerId { get; set; }
    public string OwnerName { get; set; } = string.Empty;
    public string? OwnerProfileImageUrl { get; set; }
    public bool IsPrivate { get; set; }
    public bool RequiresApproval { get; set; }
    public bool AllowGuestViewing { get; set; }
    public bool AllowWirePosts { get; set; }
    public bool AllowPhotoPosts { get; set; }
    public bool AllowDiscussions { get; set; }
    /// <summary>
    /// These counts are stored values, not computed from the member lists below.
    /// </summary>
    public int MemberCount { get; set; }
    public int WireCount { get; set; }
    public int ActiveMemberCount { get; set; }
    public bool IsActive { get; set; }
    public bool IsFeatured { get; set; }
    public bool IsVerified { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    /// <summary>
    /// MembershipRole and MembershipStatus are nullable strings, so they can be left empty when
    /// IsMember is false.
    /// </summary>
    public bool IsMember { get; set; }
    public bool IsOwner { get; set; }
    public bool IsModerator { get; set; }
    public bool CanPost { get; set; }
    public string? MembershipRole { get; set; }
    public string? MembershipStatus { get; set; }
    public List<LineModeratorDto> Moderators { get; set; } = new List<LineModeratorDto>();
    /// <summary>
    /// Being nullable, RecentMembers and PendingMemberCount let null stay distinct from an empty
    /// list or a count of zero.
    /// </summary>
    public List<LineMembershipDto>? RecentMembers { get; set; }
    public int? PendingMemberCount { get; set; }
}
