using NorraTia.Application.DTOs;
using NorraTia.Application.DTOs.Documents;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for document management (upload, storage, retrieval)
/// </summary>
public interface IDocumentService
{
    /// <summary>
    /// Gets paginated list of documents with optional filters
    /// </summary>
    Task<PagedResultDto<DocumentListDto>> GetDocumentsAsync(
        Guid organizationId,
        Guid? linkedEntityId = null,
        DocumentType? documentType = null,
        int pageNumber = 1,
        int pageSize = 20,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets document details by ID
    /// </summary>
    Task<DocumentDto> GetDocumentByIdAsync(Guid documentId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Uploads a new document
    /// </summary>
    Task<DocumentDto> UploadDocumentAsync(UploadDocumentDto dto, CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates document metadata
    /// </summary>
    Task<DocumentDto> UpdateDocumentAsync(
        Guid documentId,
        UpdateDocumentDto dto,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes a document
    /// </summary>
    Task<bool> DeleteDocumentAsync(Guid documentId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets all documents of a specific type
    /// </summary>
    Task<IReadOnlyList<DocumentListDto>> GetDocumentsByTypeAsync(
        Guid organizationId,
        DocumentType documentType,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Downloads a document file (returns file stream and content type)
    /// </summary>
    Task<DocumentDownloadResult> DownloadDocumentAsync(Guid documentId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets documents linked to a specific entity (e.g., a piece of rolling stock)
    /// </summary>
    Task<IReadOnlyList<DocumentListDto>> GetDocumentsForEntityAsync(
        Guid organizationId,
        Guid linkedEntityId,
        CancellationToken cancellationToken = default);
}
