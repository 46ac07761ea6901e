namespace NorraTia.Application.Interfaces;

/// <summary>
/// Request-scoped grounding inputs gathered for a decompose call.
/// </summary>
public sealed record GroundingContext(
    Guid SystemRulebookId,
    Guid OrganizationId,
    IReadOnlyDictionary<string, string> PromptParameters,
    IReadOnlyList<UploadedAttachment> Attachments);

/// <summary>In-memory attachment from a multipart form post.</summary>
public sealed record UploadedAttachment(
    string FileName,
    string MimeType,
    ReadOnlyMemory<byte> Bytes);

/// <summary>
/// Output of the grounding adapter: tier key, formatted context text and tool definitions.
/// </summary>
public sealed record GroundingPayload(
    string TierKey,
    string FormattedContextText,
    IReadOnlyList<string> ToolDefinitionsJson);
