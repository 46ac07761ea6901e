/*
 * Holds one ordered slice of a KnowledgeBaseDocument: its text, token count, optional keywords and
 * an optional embedding as raw bytes. Create assigns a new Id and creation time; the embedding can
 * be given then or attached later through SetEmbedding.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// A chunk of content from a knowledge base document with its embedding vector
/// </summary>
public class KnowledgeBaseChunk
{
    public Guid Id { get; private set; }
    public Guid DocumentId { get; private set; }
    /// <summary>
    /// Create does not check this value for range or uniqueness within the document.
    /// </summary>
    public int ChunkIndex { get; private set; }
    public string Content { get; private set; } = string.Empty;
    public int TokenCount { get; private set; }
    public byte[]? Embedding { get; private set; }
    public string? Keywords { get; private set; }
    public DateTime CreatedAt { get; private set; }

    // Navigation
    public virtual KnowledgeBaseDocument Document { get; private set; } = null!;

    private KnowledgeBaseChunk() { }

    public static KnowledgeBaseChunk Create(
        Guid documentId,
        int chunkIndex,
        string content,
        int tokenCount,
        string? keywords = null,
        byte[]? embedding = null)
    {
        return new KnowledgeBaseChunk
        {
            Id = Guid.NewGuid(),
            DocumentId = documentId,
            ChunkIndex = chunkIndex,
            Content = content,
            TokenCount = tokenCount,
            Keywords = keywords,
            Embedding = embedding,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Replaces any existing embedding and, unlike the document entity, stamps no update time.
    /// </summary>
    public void SetEmbedding(byte[] embedding)
    {
        Embedding = embedding;
    }
}
