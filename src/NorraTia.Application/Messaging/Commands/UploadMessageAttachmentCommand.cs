using NorraTia.SharedKernel;

namespace NorraTia.Application.Messaging.Commands;

/// <summary>
/// Command to upload a file attachment for a message.
/// </summary>
public record UploadMessageAttachmentCommand : ICommand<UploadAttachmentResult>
{
    public Guid ConversationId { get; init; }
    public string FileName { get; init; } = string.Empty;
    public string ContentType { get; init; } = string.Empty;
    /// <summary>
    /// FileSize is set on its own and is not derived from FileData, so the two can disagree.
    /// </summary>
    public byte[] FileData { get; init; } = [];
    public long FileSize { get; init; }
}

/// <summary>
/// Result of uploading an attachment.
/// </summary>
public record UploadAttachmentResult
{
    public string Url { get; init; } = string.Empty;
    public string FileName { get; init; } = string.Empty;
    public long FileSize { get; init; }
    public string ContentType { get; init; } = string.Empty;
    /// <summary>
    /// A failed upload comes back with Success false, and Url keeps its empty default.
    /// </summary>
    public bool Success { get; init; }
    public string? Error { get; init; }
}
