/*
 * Mutable DTOs for the knowledge base: one indexed document with its chunk count, and one matching
 * chunk carrying its document's title, path, category and a relevance score.
 */
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

public class KnowledgeDocumentInfo
{
    public Guid Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? Category { get; set; }
    public string SourcePath { get; set; } = string.Empty;
    public int ChunkCount { get; set; }
    public bool IsActive { get; set; }
    public DateTime LastIndexedAt { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class KnowledgeChunkResult
{
    public Guid ChunkId { get; set; }
    public string Content { get; set; } = string.Empty;
    public string DocumentTitle { get; set; } = string.Empty;
    public string SourcePath { get; set; } = string.Empty;
    public string? Category { get; set; }
    /// <summary>
    /// The scale of this double is set by whatever fills it.
    /// </summary>
    public double RelevanceScore { get; set; }
}
