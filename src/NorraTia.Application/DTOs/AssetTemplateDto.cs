/*
 * Describes a saved asset template: its serialized TemplateData, the sharing and ownership flags,
 * optional scale, type and manufacturer attributes, and usage counters. It is a passive carrier
 * with no logic.
 */
namespace NorraTia.Application.DTOs;

/// <summary>
/// DTO for AssetTemplate entity
/// </summary>
public class AssetTemplateDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string TemplateData { get; set; } = string.Empty; // JSON
    public bool IsShared { get; set; }
    public bool IsOwner { get; set; }
    public string? Scale { get; set; }
    public string? Type { get; set; }
    public string? Manufacturer { get; set; }
    public int UsageCount { get; set; }
    public DateTime? LastUsedAt { get; set; }
    public DateTime CreatedAt { get; set; }
    public string CreatedByName { get; set; } = string.Empty;
}
