/*
 * Records one source document indexed into the knowledge base, with its content hash, category,
 * chunk count and an active flag. Create requires a non-blank path and title and stamps both the
 * creation and index times. UpdateHash records new content and resets LastIndexedAt, while
 * SetChunkCount is a separate call that stores how many chunks were produced.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Represents a document in the knowledge base (IMR/AAR/GEVA standards)
/// </summary>
public class KnowledgeBaseDocument
{
    public Guid Id { get; private set; }
    public string SourcePath { get; private set; } = string.Empty;
    public string Title { get; private set; } = string.Empty;
    public string? Category { get; private set; }
    /// <summary>
    /// Create does not validate the hash, so an empty value is accepted.
    /// </summary>
    public string ContentHash { get; private set; } = string.Empty;
    public int ChunkCount { get; private set; }
    public bool IsActive { get; private set; } = true;
    public DateTime LastIndexedAt { get; private set; }
    public DateTime CreatedAt { get; private set; }
    public DateTime? UpdatedAt { get; private set; }

    // Navigation
    public virtual ICollection<KnowledgeBaseChunk> Chunks { get; private set; } = new List<KnowledgeBaseChunk>();

    private KnowledgeBaseDocument() { }

    public static KnowledgeBaseDocument Create(string sourcePath, string title, string contentHash, string? category = null)
    {
        if (string.IsNullOrWhiteSpace(sourcePath))
            throw new ArgumentException("Source path is required", nameof(sourcePath));
        if (string.IsNullOrWhiteSpace(title))
            throw new ArgumentException("Title is required", nameof(title));

        return new KnowledgeBaseDocument
        {
            Id = Guid.NewGuid(),
            SourcePath = sourcePath,
            Title = title,
            ContentHash = contentHash,
            Category = category,
            LastIndexedAt = DateTime.UtcNow,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// The count is stored as given and is not derived from Chunks, so callers must keep the two
    /// consistent.
    /// </summary>
    public void SetChunkCount(int count)
    {
        ChunkCount = count;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Moves LastIndexedAt forward along with the hash; ChunkCount is not changed here.
    /// </summary>
    public void UpdateHash(string newHash)
    {
        ContentHash = newHash;
        LastIndexedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Not guarded, so calling it on an already inactive document still updates UpdatedAt; Activate
    /// behaves the same way.
    /// </summary>
    public void Deactivate()
    {
        IsActive = false;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Activate()
    {
        IsActive = true;
        UpdatedAt = DateTime.UtcNow;
    }
}
