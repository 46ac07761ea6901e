using NorraTia.Domain.Enums;

namespace NorraTia.Application.DTOs.Documents;

/// <summary>
/// A file to store as a document, optionally linked to one record.
/// </summary>
public class UploadDocumentDto
{
    public byte[] FileData { get; set; } = [];
    public string FileName { get; set; } = string.Empty;
    public string ContentType { get; set; } = string.Empty;
    public DocumentType Type { get; set; }
    public string? Description { get; set; }
    public Dictionary<string, string>? Metadata { get; set; }
    public Guid? LinkedEntityId { get; set; }
    public string? LinkedEntityType { get; set; }
}

/// <summary>
/// Changes to a document; null leaves a field as it is, and metadata is merged key by key.
/// </summary>
public class UpdateDocumentDto
{
    public string? Description { get; set; }
    public Dictionary<string, string>? Metadata { get; set; }
}

/// <summary>
/// A document's content opened for download.
/// </summary>
public class DocumentDownloadResult
{
    public Stream ContentStream { get; set; } = Stream.Null;
    public string FileName { get; set; } = string.Empty;
    public string ContentType { get; set; } = string.Empty;
    public long FileSize { get; set; }
}
