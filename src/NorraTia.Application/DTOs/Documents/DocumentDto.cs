/*
 * Carries one stored document to callers: its organization, an optional link to another record,
 * domain type and status, file facts, blob location and uploader. Non-nullable strings start
 * empty, so an unset value reads as empty rather than null.
 */
using NorraTia.Domain.Enums;

namespace NorraTia.Application.DTOs.Documents;

/// <summary>
/// A stored document with its blob location and what it is linked to.
/// </summary>
public class DocumentDto
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    /// <summary>
    /// Nullable, like LinkedEntityType, since a document need not be linked to any record.
    /// </summary>
    public Guid? LinkedEntityId { get; set; }
    public string? LinkedEntityType { get; set; }
    public DocumentType Type { get; set; }
    public DocumentStatus Status { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string ContentType { get; set; } = string.Empty;
    public long FileSize { get; set; }
    public string BlobKey { get; set; } = string.Empty;
    public string BlobUri { get; set; } = string.Empty;
    public string? ThumbnailUri { get; set; }
    public string? Description { get; set; }
    public Dictionary<string, string> Metadata { get; set; } = new();
    public Guid UploadedById { get; set; }
    public string UploadedByName { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
