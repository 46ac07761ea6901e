/*
 * Stores one exchange within a WebbAuthoringSession as a row written once. Create validates and
 * sets every value, and the private setters leave no way to change them afterwards. The row holds
 * the prompt and reply text, the model used, the token usage split by kind, the cost and the
 * elapsed time. That gives each turn its own record beside the session's running totals.
 */
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// One turn (one user message + one Webb response) within a <see cref="WebbAuthoringSession"/>.
/// Captures token usage and cost for billing reconciliation.
/// </summary>
public class WebbAuthoringTurn : BaseEntity
{
    public Guid SessionId { get; private set; }
    public int TurnNumber { get; private set; }
    public string? PromptId { get; private set; }
    public int? PromptVersion { get; private set; }
    public WebbModel ModelUsed { get; private set; }
    public int InputTokens { get; private set; }
    public int OutputTokens { get; private set; }
    public int CacheReadTokens { get; private set; }
    public int CacheCreationTokens { get; private set; }
    /// <summary>
    /// Cost of this single turn, separate from the running total that
    /// WebbAuthoringSession.RecordTurn keeps on the session.
    /// </summary>
    public decimal CostUsd { get; private set; }
    public string? UserPromptText { get; private set; }
    public string? AssistantMessageText { get; private set; }
    public string? EmittedJsonBlob { get; private set; }
    public string? ToolCallsJsonBlob { get; private set; }
    /// <summary>
    /// Elapsed time of the turn in milliseconds, as passed to Create.
    /// </summary>
    public int DurationMs { get; private set; }

    public virtual WebbAuthoringSession Session { get; private set; } = null!;

    private WebbAuthoringTurn()
    {
        // EF Core
    }

    public static WebbAuthoringTurn Create(
        Guid sessionId,
        int turnNumber,
        string? promptId,
        int? promptVersion,
        WebbModel model,
        int inputTokens,
        int outputTokens,
        int cacheReadTokens,
        int cacheCreationTokens,
        decimal costUsd,
        string? userPromptText,
        string? assistantMessageText,
        string? emittedJsonBlob,
        string? toolCallsJsonBlob,
        int durationMs)
    {
        // An empty session id throws ArgumentException. A negative turn number, token count, cost
        // or duration throws ArgumentOutOfRangeException naming that parameter, so turn number 0
        // and zero counts are accepted. Prompt, text and JSON arguments are stored as given,
        // including null.
        if (sessionId == Guid.Empty) throw new ArgumentException("SessionId is required", nameof(sessionId));
        if (turnNumber < 0) throw new ArgumentOutOfRangeException(nameof(turnNumber));
        if (inputTokens < 0) throw new ArgumentOutOfRangeException(nameof(inputTokens));
        if (outputTokens < 0) throw new ArgumentOutOfRangeException(nameof(outputTokens));
        if (cacheReadTokens < 0) throw new ArgumentOutOfRangeException(nameof(cacheReadTokens));
        if (cacheCreationTokens < 0) throw new ArgumentOutOfRangeException(nameof(cacheCreationTokens));
        if (costUsd < 0) throw new ArgumentOutOfRangeException(nameof(costUsd));
        if (durationMs < 0) throw new ArgumentOutOfRangeException(nameof(durationMs));

        return new WebbAuthoringTurn
        {
            SessionId = sessionId,
            TurnNumber = turnNumber,
            PromptId = promptId,
            PromptVersion = promptVersion,
            ModelUsed = model,
            InputTokens = inputTokens,
            OutputTokens = outputTokens,
            CacheReadTokens = cacheReadTokens,
            CacheCreationTokens = cacheCreationTokens,
            CostUsd = costUsd,
            UserPromptText = userPromptText,
            AssistantMessageText = assistantMessageText,
            EmittedJsonBlob = emittedJsonBlob,
            ToolCallsJsonBlob = toolCallsJsonBlob,
            DurationMs = durationMs
        };
    }
}
