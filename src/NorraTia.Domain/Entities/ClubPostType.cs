namespace NorraTia.Domain.Entities;

/// <summary>
/// Type of a club post.
/// </summary>
public enum ClubPostType
{
    Discussion = 0,
    General = 1,
    Announcement = 2
}
