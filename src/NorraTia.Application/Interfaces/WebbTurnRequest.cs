using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// The premium Webb turn request (this service's contract; the client's
/// <c>WebbTurnRequestDto</c> maps 1:1 and its <c>Model</c> string is PARSED to
/// <see cref="WebbModel"/> by Web).
/// </summary>
public sealed record WebbTurnRequest(
    Guid SessionId,
    int TurnNumber,
    string? PromptTemplateId,
    int? PromptVersion,
    IReadOnlyDictionary<string, string> PromptParameters,
    string? OpenPromptText,
    WebbModel Model,
    bool WebSearchEnabled,
    IReadOnlyList<UploadedAttachment> Attachments,
    Guid SystemRulebookId,
    Guid OrganizationId,
    Guid UserId);
