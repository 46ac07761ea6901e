namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for searching and managing the knowledge base
/// </summary>
public interface IKnowledgeBaseService
{
    /// <summary>
    /// Search the knowledge base for relevant content
    /// </summary>
    Task<List<KnowledgeChunkResult>> SearchAsync(string query, int topK = 5, CancellationToken cancellationToken = default);

    /// <summary>
    /// Search knowledge base for specific category content
    /// </summary>
    Task<List<KnowledgeChunkResult>> SearchByCategoryAsync(string query, string category, int topK = 5, CancellationToken cancellationToken = default);

    /// <summary>
    /// Add or update a document in the knowledge base
    /// </summary>
    Task IndexDocumentAsync(string sourcePath, string content, string title, string? category = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Index all documents from a directory
    /// </summary>
    Task<int> IndexDirectoryAsync(string directoryPath, string? category = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get count of indexed documents
    /// </summary>
    Task<int> GetIndexedDocumentCountAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Get list of all indexed documents
    /// </summary>
    Task<List<KnowledgeDocumentInfo>> GetIndexedDocumentsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Remove a document from the index
    /// </summary>
    Task DeactivateDocumentAsync(Guid documentId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Save a document to the local knowledge base folder and index it
    /// </summary>
    Task<string> SaveDocumentToDiskAsync(string fileName, string content, string? category = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reindex all documents from disk (useful after adding files manually)
    /// </summary>
    Task<int> ReindexFromDiskAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Get the path to the knowledge base storage folder
    /// </summary>
    string GetStoragePath();
}
