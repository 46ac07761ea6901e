namespace NorraTia.Application.DTOs.Webb;

/// <summary>
/// Projection of a Webb authoring session row together with its turns.
/// </summary>
public sealed record WebbAuthoringSessionDto(
    Guid Id,
    Guid SystemRulebookId,
    Guid OrganizationId,
    Guid UserId,
    DateTime StartedAt,
    DateTime? EndedAt,
    decimal TotalCostUsd,
    string LastEmittedJsonBlob,
    DateTime ExpiresAt,
    IReadOnlyList<WebbAuthoringTurnDto> Turns);

/// <summary>One turn within an authoring session.</summary>
public sealed record WebbAuthoringTurnDto(
    Guid Id,
    int TurnNumber,
    string PromptId,
    int? PromptVersion,
    string ModelUsed,
    int InputTokens,
    int OutputTokens,
    int CacheReadTokens,
    int CacheCreationTokens,
    decimal CostUsd,
    string UserPromptText,
    string AssistantMessageText,
    string EmittedJsonBlob,
    int DurationMs,
    DateTime CreatedAt);

/// <summary>Organization monthly usage snapshot.</summary>
public sealed record WebbUsageDto(
    Guid OrganizationId,
    int PeriodYear,
    int PeriodMonth,
    decimal CostUsdAccumulated,
    decimal MonthlyCapUsd,
    decimal RemainingBudget,
    double PercentUsed);
