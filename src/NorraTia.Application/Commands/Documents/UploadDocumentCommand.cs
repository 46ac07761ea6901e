/*
 * Uploads a PDF for an organization and records it as a Document linked to another entity. The
 * handler requires non-empty bytes of at most 50 MB, a PDF extension and content type, a non-blank
 * name, and a non-deleted membership of the uploader in the organization. It then writes the file
 * to storage under a path keyed by organization, linked entity and a new GUID. Finally it saves
 * the Document row with that path and the returned URL. Every validation failure is thrown as an
 * exception, which the catch logs and rethrows.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Documents;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Commands.Documents;

/// <summary>
/// Command to upload a document to storage and create database record
/// </summary>
public class UploadDocumentCommand : ICommand<UploadDocumentResult>
{
    public Guid OrganizationId { get; set; }
    public Guid LinkedEntityId { get; set; }
    /// <summary>
    /// LinkedEntityType and LinkedEntityId are stored as given; the handler does not look them up.
    /// </summary>
    public string LinkedEntityType { get; set; } = string.Empty; // "RollingStock", "Loss", etc.
    /// <summary>
    /// Defaulting to an empty array means an omitted payload fails the first length check.
    /// </summary>
    public byte[] FileData { get; set; } = Array.Empty<byte>();
    public string FileName { get; set; } = string.Empty;
    public string ContentType { get; set; } = string.Empty;
    /// <summary>
    /// The membership query is the only check applied to UploadedByUserId.
    /// </summary>
    public Guid UploadedByUserId { get; set; }
    public string? Description { get; set; }
}

/// <summary>
/// Result of uploading a document.
/// </summary>
public class UploadDocumentResult
{
    public Guid DocumentId { get; set; }
    public string FileName { get; set; } = string.Empty;
    /// <summary>
    /// Copied from the Document, which was created with FileData.Length.
    /// </summary>
    public long FileSize { get; set; }
    public string BlobUri { get; set; } = string.Empty;
}

/// <summary>
/// Handler for UploadDocumentCommand
/// Uploads file to storage and creates Document record
/// </summary>
public class UploadDocumentCommandHandler : ICommandHandler<UploadDocumentCommand, UploadDocumentResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly IStorageService _storageService;
    private readonly ILogger<UploadDocumentCommandHandler> _logger;

    // Security constants
    private const long MAX_FILE_SIZE = 50 * 1024 * 1024; // 50 MB
    /// <summary>
    /// Inputs are lowercased before both lookups, so the match ignores case, and a file must pass
    /// both lists. Any extension added here maps to DocumentType.Other unless DetermineDocumentType
    /// gains a case for it.
    /// </summary>
    private static readonly string[] ALLOWED_CONTENT_TYPES = { "application/pdf" };
    private static readonly string[] ALLOWED_EXTENSIONS = { ".pdf" };

    public UploadDocumentCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        IStorageService storageService,
        ILogger<UploadDocumentCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _storageService = storageService;
        _logger = logger;
    }

    public async Task<UploadDocumentResult> HandleAsync(
        UploadDocumentCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Validate file data
            if (command.FileData == null || command.FileData.Length == 0)
            {
                throw new ArgumentException("No file data provided");
            }

            // Validate file size
            if (command.FileData.Length > MAX_FILE_SIZE)
            {
                // MAX_FILE_SIZE / (1024 * 1024) prints 50. The limit is inclusive, so a file of
                // exactly 52,428,800 bytes passes.
                throw new ArgumentException($"File size exceeds maximum allowed size of {MAX_FILE_SIZE / (1024 * 1024)} MB");
            }

            // Validate file extension
            var extension = Path.GetExtension(command.FileName).ToLowerInvariant();
            // Path.GetExtension returns the last dot segment, so "scan.PDF" yields ".pdf" and
            // passes, "scan.pdf.exe" yields ".exe" and fails, and a name with no dot yields an
            // empty string and fails.
            if (!ALLOWED_EXTENSIONS.Contains(extension))
            {
                throw new ArgumentException($"File type '{extension}' is not allowed. Allowed types: {string.Join(", ", ALLOWED_EXTENSIONS)}");
            }

            // Validate content type
            if (!ALLOWED_CONTENT_TYPES.Contains(command.ContentType.ToLowerInvariant()))
            {
                throw new ArgumentException($"Content type '{command.ContentType}' is not allowed. Allowed types: {string.Join(", ", ALLOWED_CONTENT_TYPES)}");
            }

            // Validate filename
            if (string.IsNullOrWhiteSpace(command.FileName))
            {
                throw new ArgumentException("File name is required");
            }

            // Validate user belongs to organization
            var userBelongsToOrg = await _context.OrganizationMemberships
                .AnyAsync(om => om.OrganizationId == command.OrganizationId
                             && om.UserId == command.UploadedByUserId
                             && om.DeletedAt == null,
                          cancellationToken);

            // Soft-deleted memberships do not count. This check runs after all file checks and
            // before anything is written to storage.
            if (!userBelongsToOrg)
            {
                throw new UnauthorizedAccessException("You are not a member of this organization");
            }

            // Upload to storage
            var blobPath = $"documents/{command.OrganizationId}/{command.LinkedEntityId}/{Guid.NewGuid()}{extension}";
            // The GUID segment gives two uploads with the same original name different blob paths;
            // the original name is kept only on the Document row.
            var uploadResult = await _storageService.UploadFileAsync(
                command.FileData,
                blobPath,
                command.ContentType,
                folder: "documents",
                cancellationToken: cancellationToken);

            // A failed upload throws before any database work, so it never produces a Document
            // row.
            if (uploadResult == null || !uploadResult.IsSuccess)
            {
                throw new InvalidOperationException($"Failed to upload file: {uploadResult?.Error ?? "Unknown error"}");
            }

            var blobUri = uploadResult.Value.Url;
            // The storage path, not the URL, becomes the Document's blob key.
            var blobName = blobPath;

            // Determine document type based on file extension (constrained to PDF only for security)
            var docType = DetermineDocumentType(extension);

            // Create Document record
            var document = Document.Create(
                organizationId: command.OrganizationId,
                uploadedById: command.UploadedByUserId,
                fileName: command.FileName,
                contentType: command.ContentType,
                fileSize: command.FileData.Length,
                blobKey: blobName,
                blobUri: blobUri,
                type: docType,
                description: command.Description,
                metadata: null,
                linkedEntityId: command.LinkedEntityId,
                linkedEntityType: command.LinkedEntityType
            );

            _context.Documents.Add(document);
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Uploaded document {DocumentId} ({FileName}) for {EntityType} {EntityId}",
                document.Id, command.FileName, command.LinkedEntityType, command.LinkedEntityId);

            return new UploadDocumentResult
            {
                DocumentId = document.Id,
                FileName = document.FileName,
                FileSize = document.FileSize,
                BlobUri = document.BlobUri
            };
        }
        catch (Exception ex)
        {
            // The bare throw keeps the original exception and stack trace for callers after
            // logging.
            _logger.LogError(ex, "Error uploading document {FileName}", command.FileName);
            throw;
        }
    }

    /// <summary>
    /// Maps ".pdf" to DocumentType.Receipt and anything else to Other. Because only ".pdf" passes
    /// the extension check, every upload through this handler is stored as Receipt.
    /// </summary>
    private static DocumentType DetermineDocumentType(string extension)
    {
        return extension.ToLowerInvariant() switch
        {
            ".pdf" => DocumentType.Receipt,
            _ => DocumentType.Other
        };
    }
}
