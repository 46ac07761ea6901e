namespace NorraTia.Application.Queries.Dpp.SocialPost;

/// <summary>
/// One row of the social post list; Platforms names the platforms the post targets.
/// </summary>
public class DppSocialPostListItem
{
    public Guid Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public string PostType { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public List<string> Platforms { get; set; } = new();
    public DateTime? ScheduledAt { get; set; }
    public DateTime? PublishedAt { get; set; }
    public DateTime CreatedAt { get; set; }
}
