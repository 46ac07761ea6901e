namespace NorraTia.Application.DTOs.AiChat;

/// <summary>
/// Represents a file attachment (image or document) uploaded by a user within an AI chat conversation.
/// </summary>
public sealed class ChatAttachmentDto
{
    /// <summary>
    /// The full file content sits in memory in Data, and init-only members keep an attachment fixed
    /// once built.
    /// </summary>
    public required string FileName { get; init; }
    public required string ContentType { get; init; }
    public required byte[] Data { get; init; }

    /// <summary>Whether this attachment is an image (any image/* content type).</summary>
    public bool IsImage => ContentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether this attachment is a document (PDF, plain text, CSV, TSV, XLSX).</summary>
    public bool IsDocument => ContentType is "application/pdf" or "text/plain" or "text/csv" or "text/tab-separated-values" or "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";

    /// <summary>Whether this attachment is supported (image or document).</summary>
    public bool IsSupported => IsImage || IsDocument;
}
