/*
 * Holds the input for a community post: comments default to allowed and draft to off, while
 * category, tags, photos, assets and schedule stay null unless set.
 */
namespace NorraTia.Application.Interfaces.Dpp;

public class CommunityPostRequest
{
    public string Title { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public string? Category { get; set; }
    public List<string>? Tags { get; set; }
    public List<Guid>? PhotoIds { get; set; }
    public List<Guid>? AssetIds { get; set; }
    public DateTime? ScheduledAt { get; set; }
    public bool IsDraft { get; set; }
    public bool AllowComments { get; set; } = true;
}
