/*
 * Stores and serves organization documents: file bytes go to a storage service under a key built
 * from the tenant and a fresh document id, while a Document row in the database keeps the file's
 * details, its storage URI and a DeletedAt mark for soft deletion. Every public method first
 * requires the context's CurrentTenantId to be set, then works only on rows whose DeletedAt is
 * null. Uploads write to storage first and save the row second. Deletes mark the row first and
 * remove the stored files second. List methods project straight to DocumentListDto inside the
 * query, while single-document methods load the entity and map it to DocumentDto.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs;
using NorraTia.Application.DTOs.Documents;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Infrastructure.Services;

public class DocumentService : IDocumentService
{
    private readonly IApplicationDbContext _context;
    private readonly IStorageService _storageService;
    private readonly ICurrentUserService _currentUser;
    private readonly ILogger<DocumentService> _logger;
    /// <summary>
    /// Leading segment of every blob key built on upload, so a new document lands under
    /// documents/{organizationId}/{documentId}.
    /// </summary>
    private const string DocumentContainer = "documents";

    public DocumentService(
        IApplicationDbContext context,
        IStorageService storageService,
        ICurrentUserService currentUser,
        ILogger<DocumentService> logger)
    {
        _context = context;
        _storageService = storageService;
        _currentUser = currentUser;
        _logger = logger;
    }

    /// <summary>
    /// Pages an organization's live documents, newest first, optionally narrowed to one linked
    /// entity and/or one document type; when both filters are given they combine with AND.
    /// </summary>
    public async Task<PagedResultDto<DocumentListDto>> GetDocumentsAsync(
        Guid organizationId,
        Guid? linkedEntityId = null,
        DocumentType? documentType = null,
        int pageNumber = 1,
        int pageSize = 20,
        CancellationToken cancellationToken = default)
    {
        if (_context.CurrentTenantId is null)
            throw new InvalidOperationException("Current tenant is not set in context");

        var query = _context.Documents
            .Include(d => d.UploadedBy)
            .Where(d => d.OrganizationId == organizationId && d.DeletedAt == null);

        if (linkedEntityId.HasValue)
            query = query.Where(d => d.LinkedEntityId == linkedEntityId.Value);

        if (documentType.HasValue)
            query = query.Where(d => d.Type == documentType.Value);

        // Counted on the filtered query before paging, so TotalCount covers every match and not
        // just the rows on this page.
        var totalCount = await query.CountAsync(cancellationToken);

        // Skip treats pageNumber as 1-based: page 3 with size 20 skips 40 rows and takes the next
        // 20. UploadedByName falls back from display name to email to the literal Unknown.
        var documents = await query
            .OrderByDescending(d => d.CreatedAt)
            .Skip((pageNumber - 1) * pageSize)
            .Take(pageSize)
            .Select(d => new DocumentListDto
            {
                Id = d.Id,
                OrganizationId = d.OrganizationId,
                LinkedEntityId = d.LinkedEntityId,
                LinkedEntityType = d.LinkedEntityType,
                Type = d.Type,
                Status = d.Status,
                FileName = d.FileName,
                ContentType = d.ContentType,
                FileSize = d.FileSize,
                Description = d.Description,
                UploadedById = d.UploadedById,
                UploadedByName = d.UploadedBy.DisplayName ?? d.UploadedBy.Email ?? "Unknown",
                CreatedAt = d.CreatedAt
            })
            .ToListAsync(cancellationToken);

        // TotalPages rounds up: 45 matches at page size 20 gives ceiling(2.25) = 3.
        return new PagedResultDto<DocumentListDto>
        {
            Items = documents,
            TotalCount = totalCount,
            PageNumber = pageNumber,
            PageSize = pageSize,
            TotalPages = (int)Math.Ceiling(totalCount / (double)pageSize)
        };
    }

    /// <summary>
    /// Looks a document up by id alone and returns null when none exists or it has been
    /// soft-deleted; the uploader is included so the name fallback can be filled.
    /// </summary>
    public async Task<DocumentDto?> GetDocumentByIdAsync(Guid documentId, CancellationToken cancellationToken = default)
    {
        if (_context.CurrentTenantId is null)
            throw new InvalidOperationException("Current tenant is not set in context");

        var document = await _context.Documents
            .Include(d => d.UploadedBy)
            .FirstOrDefaultAsync(d => d.Id == documentId && d.DeletedAt == null, cancellationToken);

        if (document is null)
            return null;

        return new DocumentDto
        {
            Id = document.Id,
            OrganizationId = document.OrganizationId,
            LinkedEntityId = document.LinkedEntityId,
            LinkedEntityType = document.LinkedEntityType,
            Type = document.Type,
            Status = document.Status,
            FileName = document.FileName,
            ContentType = document.ContentType,
            FileSize = document.FileSize,
            BlobKey = document.BlobKey,
            BlobUri = document.BlobUri,
            ThumbnailUri = document.ThumbnailUri,
            Description = document.Description,
            Metadata = document.Metadata,
            UploadedById = document.UploadedById,
            UploadedByName = document.UploadedBy.DisplayName ?? document.UploadedBy.Email ?? "Unknown",
            CreatedAt = document.CreatedAt,
            UpdatedAt = document.UpdatedAt
        };
    }

    /// <summary>
    /// The file is uploaded before the entity is created, so a storage failure throws before
    /// anything is added to the context.
    /// </summary>
    public async Task<DocumentDto> UploadDocumentAsync(
        UploadDocumentDto dto,
        CancellationToken cancellationToken = default)
    {
        if (_context.CurrentTenantId is null)
            throw new InvalidOperationException("Current tenant is not set in context");

        var userId = _currentUser.GetUserId();
        if (userId == Guid.Empty)
            throw new InvalidOperationException("User not authenticated");

        var organizationId = _context.CurrentTenantId.Value;
        var documentId = Guid.NewGuid();
        // For tenant A and new id B this yields documents/A/B; the same documentId later becomes
        // the entity's id, which ties the row to its blob.
        var blobKey = $"{DocumentContainer}/{organizationId}/{documentId}";

        // Upload to blob storage (automatically handles image thumbnail generation)
        var uploadResult =
            await _storageService.UploadFileAsync(dto.FileData, dto.FileName, dto.ContentType, blobKey, true, cancellationToken);
        
        // A failed storage result is logged and then turned into an exception that carries the
        // storage error text.
        if (!uploadResult.IsSuccess)
        {
            _logger.LogError("Failed to upload document {FileName}: {Error}", dto.FileName, uploadResult.Error);
            throw new InvalidOperationException("Failed to upload document: " + uploadResult.Error);
        }

        var blobUri = uploadResult.Value.Url;
        // The stored BlobKey is taken from the path of the URL storage returned, not from the key
        // built above, so it reflects wherever storage actually placed the file.
        var extractedBlobKey = ExtractBlobKey(blobUri);
        var thumbnailUri = uploadResult.Value.ThumbnailUrl;

        // Create document entity
        var document = Document.Create(
            organizationId: organizationId,
            uploadedById: userId,
            fileName: dto.FileName,
            contentType: dto.ContentType,
            fileSize: dto.FileData.Length,
            blobKey: extractedBlobKey,
            blobUri: blobUri,
            type: dto.Type,
            description: dto.Description,
            metadata: dto.Metadata,
            linkedEntityId: dto.LinkedEntityId,
            linkedEntityType: dto.LinkedEntityType
        );

        // ThumbnailUri is set only when storage returned a thumbnail URL.
        if (!string.IsNullOrEmpty(thumbnailUri))
            document.SetThumbnailUri(thumbnailUri);

        // Override auto-generated ID with our pre-generated one (used for blob key)
        document.OverrideId(documentId);

        _context.Documents.Add(document);
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Document {DocumentId} uploaded successfully by user {UserId}", document.Id, userId);

        // UploadedByName comes from the current user, because this method never loads the
        // UploadedBy navigation.
        return new DocumentDto
        {
            Id = document.Id,
            OrganizationId = document.OrganizationId,
            LinkedEntityId = document.LinkedEntityId,
            LinkedEntityType = document.LinkedEntityType,
            Type = document.Type,
            Status = document.Status,
            FileName = document.FileName,
            ContentType = document.ContentType,
            FileSize = document.FileSize,
            BlobKey = document.BlobKey,
            BlobUri = document.BlobUri,
            ThumbnailUri = document.ThumbnailUri,
            Description = document.Description,
            Metadata = document.Metadata,
            UploadedById = document.UploadedById,
            UploadedByName = _currentUser.DisplayName,
            CreatedAt = document.CreatedAt,
            UpdatedAt = document.UpdatedAt
        };
    }

    /// <summary>
    /// Applies a partial update: a null Description or Metadata leaves that part as is, and each
    /// supplied metadata pair goes to SetMetadata one at a time, with no call here that removes
    /// existing keys. Returns null for a missing or soft-deleted document.
    /// </summary>
    public async Task<DocumentDto?> UpdateDocumentAsync(
        Guid documentId,
        UpdateDocumentDto dto,
        CancellationToken cancellationToken = default)
    {
        if (_context.CurrentTenantId is null)
            throw new InvalidOperationException("Current tenant is not set in context");

        var document = await _context.Documents
            .Include(d => d.UploadedBy)
            .FirstOrDefaultAsync(d => d.Id == documentId && d.DeletedAt == null, cancellationToken);

        if (document is null)
            return null;

        if (dto.Description is not null)
            document.UpdateDescription(dto.Description);

        if (dto.Metadata is not null)
            foreach (var kvp in dto.Metadata)
                document.SetMetadata(kvp.Key, kvp.Value);

        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Document {DocumentId} updated successfully", documentId);

        return new DocumentDto
        {
            Id = document.Id,
            OrganizationId = document.OrganizationId,
            LinkedEntityId = document.LinkedEntityId,
            LinkedEntityType = document.LinkedEntityType,
            Type = document.Type,
            Status = document.Status,
            FileName = document.FileName,
            ContentType = document.ContentType,
            FileSize = document.FileSize,
            BlobKey = document.BlobKey,
            BlobUri = document.BlobUri,
            ThumbnailUri = document.ThumbnailUri,
            Description = document.Description,
            Metadata = document.Metadata,
            UploadedById = document.UploadedById,
            UploadedByName = document.UploadedBy.DisplayName ?? document.UploadedBy.Email ?? "Unknown",
            CreatedAt = document.CreatedAt,
            UpdatedAt = document.UpdatedAt
        };
    }

    /// <summary>
    /// Returns false when the document is missing or already soft-deleted, so deleting the same id
    /// a second time reports false.
    /// </summary>
    public async Task<bool> DeleteDocumentAsync(Guid documentId, CancellationToken cancellationToken = default)
    {
        if (_context.CurrentTenantId is null)
            throw new InvalidOperationException("Current tenant is not set in context");

        var document = await _context.Documents
            .FirstOrDefaultAsync(d => d.Id == documentId && d.DeletedAt == null, cancellationToken);

        if (document is null)
            return false;

        // Soft delete - mark as deleted
        document.DeletedAt = DateTime.UtcNow;
        document.DeletedBy = _currentUser.GetUserId().ToString();

        // The soft delete is saved before storage is touched, so a storage failure below still
        // leaves the document hidden from every query in this service; the catch only logs a
        // warning and the method still returns true.
        await _context.SaveChangesAsync(cancellationToken);

        // Delete blob from storage, ignoring errors
        try
        {
            await _storageService.DeleteFileAsync(document.BlobUri, cancellationToken);
            // The thumbnail file is removed only when the document has a thumbnail URI.
            if (!string.IsNullOrEmpty(document.ThumbnailUri))
                await _storageService.DeleteFileAsync(document.ThumbnailUri, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to delete document {DocumentId} from blob storage", documentId);
        }

        _logger.LogInformation("Document {DocumentId} deleted successfully", documentId);
        return true;
    }

    /// <summary>
    /// Unpaged list of one document type for an organization, newest first, with the same
    /// projection and name fallback as GetDocumentsAsync.
    /// </summary>
    public async Task<IReadOnlyList<DocumentListDto>> GetDocumentsByTypeAsync(
        Guid organizationId,
        DocumentType documentType,
        CancellationToken cancellationToken = default)
    {
        if (_context.CurrentTenantId is null)
            throw new InvalidOperationException("Current tenant is not set in context");

        return await _context.Documents
            .Include(d => d.UploadedBy)
            .Where(d => d.OrganizationId == organizationId && d.Type == documentType && d.DeletedAt == null)
            .OrderByDescending(d => d.CreatedAt)
            .Select(d => new DocumentListDto
            {
                Id = d.Id,
                OrganizationId = d.OrganizationId,
                LinkedEntityId = d.LinkedEntityId,
                LinkedEntityType = d.LinkedEntityType,
                Type = d.Type,
                Status = d.Status,
                FileName = d.FileName,
                ContentType = d.ContentType,
                FileSize = d.FileSize,
                Description = d.Description,
                UploadedById = d.UploadedById,
                UploadedByName = d.UploadedBy.DisplayName ?? d.UploadedBy.Email ?? "Unknown",
                CreatedAt = d.CreatedAt
            })
            .ToListAsync(cancellationToken);
    }


    /// <summary>
    /// Returns null for a missing or soft-deleted document; otherwise it reads the content from
    /// storage by the stored URI and then records the access.
    /// </summary>
    public async Task<DocumentDownloadResult?> DownloadDocumentAsync(
        Guid documentId,
        CancellationToken cancellationToken = default)
    {
        if (_context.CurrentTenantId is null)
            throw new InvalidOperationException("Current tenant is not set in context");

        var document = await _context.Documents
            .FirstOrDefaultAsync(d => d.Id == documentId && d.DeletedAt == null, cancellationToken);

        if (document is null)
            return null;

        var contentStream = await _storageService.DownloadFileAsync(document.BlobUri, cancellationToken);
        
        // Update last access time
        document.Touch();
        // Storage is read before Touch, so if the download throws, the access time is neither
        // updated nor saved.
        await _context.SaveChangesAsync(cancellationToken);

        return new DocumentDownloadResult
        {
            ContentStream = contentStream,
            FileName = document.FileName,
            ContentType = document.ContentType,
            FileSize = document.FileSize
        };
    }

    /// <summary>
    /// Unpaged list of every live document linked to one entity within an organization, newest
    /// first.
    /// </summary>
    public async Task<IReadOnlyList<DocumentListDto>> GetDocumentsForEntityAsync(
        Guid organizationId,
        Guid linkedEntityId,
        CancellationToken cancellationToken = default)
    {
        if (_context.CurrentTenantId is null)
            throw new InvalidOperationException("Current tenant is not set in context");

        return await _context.Documents
            .Include(d => d.UploadedBy)
            .Where(d => d.OrganizationId == organizationId && d.LinkedEntityId == linkedEntityId && d.DeletedAt == null)
            .OrderByDescending(d => d.CreatedAt)
            .Select(d => new DocumentListDto
            {
                Id = d.Id,
                OrganizationId = d.OrganizationId,
                LinkedEntityId = d.LinkedEntityId,
                LinkedEntityType = d.LinkedEntityType,
                Type = d.Type,
                Status = d.Status,
                FileName = d.FileName,
                ContentType = d.ContentType,
                FileSize = d.FileSize,
                Description = d.Description,
                UploadedById = d.UploadedById,
                UploadedByName = d.UploadedBy.DisplayName ?? d.UploadedBy.Email ?? "Unknown",
                CreatedAt = d.CreatedAt
            })
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Extracts blob key from blob URI
    /// </summary>
    private static string ExtractBlobKey(string blobUri)
    {
        // The Uri constructor throws UriFormatException for a relative or malformed string, and
        // that exception propagates out of UploadDocumentAsync.
        var uri = new Uri(blobUri);
        // A URI whose path is /documents/A/B yields documents/A/B; any query string is dropped
        // because AbsolutePath excludes it.
        return uri.AbsolutePath.TrimStart('/');
    }
}
