using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Webb;

/// <summary>
/// Submits one Webb turn to an authoring session, either from a prompt template
/// (with its version and parameters) or as open prompt text, with the chosen model,
/// web search setting and any uploaded attachments.
/// </summary>
public sealed record SubmitWebbTurnCommand(
    Guid SessionId,
    string? PromptTemplateId,
    int? PromptVersion,
    IReadOnlyDictionary<string, string> PromptParameters,
    string? OpenPromptText,
    WebbModel Model,
    bool WebSearchEnabled,
    IReadOnlyList<UploadedAttachment> Attachments) : ICommand<Common.Result<SubmitWebbTurnResult>>;
