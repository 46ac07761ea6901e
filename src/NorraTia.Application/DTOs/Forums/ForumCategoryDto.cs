/*
 * Carries one forum category across the application layer as a plain property bag with no logic.
 * Its thread count, post count and last-activity time are whatever the code that fills it sets.
 */
namespace NorraTia.Application.DTOs.Forums;

/// <summary>
/// A forum category with its thread and post counts.
/// </summary>
public class ForumCategoryDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string Slug { get; set; } = string.Empty;
    public int DisplayOrder { get; set; }
    public bool IsPrivate { get; set; }
    public string? Icon { get; set; }
    public string? Color { get; set; }
    public int ThreadCount { get; set; }
    public int PostCount { get; set; }
    public DateTime? LastActivityAt { get; set; }
    public DateTime CreatedAt { get; set; }
}
