/*
 * Carries one document in a list: it keeps the identity, link, type, status, file, description and
 * uploader fields of DocumentDto but leaves out the blob key and URIs, thumbnail, metadata and
 * update time.
 */
using NorraTia.Domain.Enums;

namespace NorraTia.Application.DTOs.Documents;

/// <summary>
/// A document in a list, without its blob location.
/// </summary>
public class DocumentListDto
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid? LinkedEntityId { get; set; }
    public string? LinkedEntityType { get; set; }
    public DocumentType Type { get; set; }
    public DocumentStatus Status { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string ContentType { get; set; } = string.Empty;
    public long FileSize { get; set; }
    public string? Description { get; set; }
    public Guid UploadedById { get; set; }
    public string UploadedByName { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
}
