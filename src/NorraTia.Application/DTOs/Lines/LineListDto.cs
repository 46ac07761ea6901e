/*
 * Holds one line's directory row as plain properties: identity, display text, owner, counts and
 * flags. No member computes or checks any value.
 */
namespace NorraTia.Application.DTOs.Lines;

/// <summary>
/// A line as one row of the lines directory, with its member and wire counts.
/// </summary>
public class LineListDto
{
    public Guid Id { get; set; }
    public string PublicId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Slug { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? CoverImageUrl { get; set; }
    public string? IconUrl { get; set; }
    public string LineType { get; set; } = string.Empty;
    public string? Category { get; set; }
    public string? Region { get; set; }
    public Guid OwnerId { get; set; }
    public string OwnerName { get; set; } = string.Empty;
    /// <summary>
    /// MemberCount, WireCount and ActiveMemberCount are independent stored numbers; nothing here
    /// requires ActiveMemberCount to stay at or below MemberCount.
    /// </summary>
    public int MemberCount { get; set; }
    public int WireCount { get; set; }
    public int ActiveMemberCount { get; set; }
    public bool IsPrivate { get; set; }
    public bool IsFeatured { get; set; }
    public bool IsVerified { get; set; }
    public bool IsMember { get; set; }
}
