namespace NorraTia.Domain.Entities;

/// <summary>
/// Stores configurable prompts for vision analysis services.
/// Enables provider-agnostic prompt management with versioning.
/// </summary>
public class VisionPrompt
{
    public int Id { get; set; }
    public string PromptKey { get; set; } = string.Empty;
    public string Service { get; set; } = string.Empty;
    public string PromptType { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? ExpectedResponseFormat { get; set; }
    public bool IsActive { get; set; } = true;
    /// <summary>
    /// Starts at 1; nothing in this type increments it when Content changes.
    /// </summary>
    public int Version { get; set; } = 1;
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public string? UpdatedBy { get; set; }
}
