using NorraTia.Domain.Enums;

namespace NorraTia.Application.Services.Webb;

/// <summary>
/// A Webb prompt template — the unit of authoritative content.
/// </summary>
public sealed record PromptTemplate(
    string Id,
    int Version,
    string Name,
    string Description,
    string Icon,
    int Order,
    IReadOnlyList<PromptParameter> Parameters,
    IReadOnlyList<string> GroundingTiers,
    IReadOnlyList<string> AllowedScopes,
    Domain.Enums.WebbModel DefaultModel,
    string ExpectedOutputMode,
    string SystemPromptBody,
    string UserPromptBody,
    string ToolDefinitionsBody);
