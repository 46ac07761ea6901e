/*
 * Returns the documents linked to one entity, matched on both its id and its type, newest first
 * and projected into DocumentDto objects in a single database query. The handler reads through the
 * injected database context and logs the document count on success. On any failure it logs the
 * entity type and id, then rethrows the same exception so callers still see it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Documents;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Documents;

/// <summary>
/// Handles GetDocumentsByEntityQuery
/// </summary>
public class GetDocumentsByEntityQueryHandler : IQueryHandler<GetDocumentsByEntityQuery, IEnumerable<DocumentDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<GetDocumentsByEntityQueryHandler> _logger;

    public GetDocumentsByEntityQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<GetDocumentsByEntityQueryHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<IEnumerable<DocumentDto>> HandleAsync(
        GetDocumentsByEntityQuery request,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Both EntityId and EntityType must match, so the same id under another type returns
            // nothing, and no match yields an empty list with a logged count of 0. The uploader
            // name falls back from DisplayName to Email to an empty string: a null DisplayName
            // with the email set yields the email.
            var documents = await _context.Documents
                .Include(d => d.UploadedBy)
                .Where(d => d.LinkedEntityId == request.EntityId && d.LinkedEntityType == request.EntityType)
                .OrderByDescending(d => d.CreatedAt)
                .Select(d => new DocumentDto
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
                    BlobKey = d.BlobKey,
                    BlobUri = d.BlobUri,
                    ThumbnailUri = d.ThumbnailUri,
                    Description = d.Description,
                    Metadata = d.Metadata,
                    UploadedById = d.UploadedById,
                    UploadedByName = d.UploadedBy.DisplayName ?? d.UploadedBy.Email ?? string.Empty,
                    CreatedAt = d.CreatedAt,
                    UpdatedAt = d.UpdatedAt
                })
                .ToListAsync(cancellationToken);

            _logger.LogInformation(
                "Retrieved {Count} documents for {EntityType} {EntityId}",
                documents.Count,
                request.EntityType,
                request.EntityId);

            return documents;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving documents for {EntityType} {EntityId}", request.EntityType, request.EntityId);
            // A bare throw keeps the original stack trace. Cancellation through the token also
            // passes through this block, so it is logged as an error before being rethrown.
            throw;
        }
    }
}
