using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Constants;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Commands.Webb;

/// <summary>
/// Result of a single Webb turn. Carries the assistant's
/// streamed message and the emitted RCJ (or RailML lint) for
/// the client to display.
/// </summary>
public sealed record SubmitWebbTurnResult(
    Guid TurnId,
    string AssistantMessage,
    string? EmittedJson,
    decimal CostUsd,
    int InputTokens,
    int OutputTokens);

/// <summary>
/// Submits a turn to Webb. Persists Webb input + output as a turn row,
/// accrues cost to the parent session, and returns the streamed result.
/// </summary>
public sealed class SubmitWebbTurnCommandHandler : ICommandHandler<SubmitWebbTurnCommand, Result<SubmitWebbTurnResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly IWebbAuthoringService _webb;
    private readonly ILogger<SubmitWebbTurnCommandHandler> _logger;

    public SubmitWebbTurnCommandHandler(
        IApplicationDbContext context,
        IWebbAuthoringService webb,
        ILogger<SubmitWebbTurnCommandHandler> logger)
    {
        _context = context;
        _webb = webb;
        _logger = logger;
    }

    public async Task<Result<SubmitWebbTurnResult>> HandleAsync(SubmitWebbTurnCommand command, CancellationToken cancellationToken = default)
    {
        // Load the parent session directly, bypassing query filters so that sessions
        // tagged to a system-content organization (e.g. the platform-wide rulebook tenant)
        // are found as well as the user's own tenant sessions.
        var session = await _context.WebbAuthoringSessions
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(s => s.Id == command.SessionId, cancellationToken)
            .ConfigureAwait(false);
        if (session is null
            || (!SystemEntityIds.IsSystemOrganization(session.OrganizationId)
                && !await _context.WebbAuthoringSessions.AnyAsync(s => s.Id == command.SessionId, cancellationToken).ConfigureAwait(false)))
        {
            return Result<SubmitWebbTurnResult>.Failure($"Webb authoring session {command.SessionId} not found");
        }
        if (session.EndedAt is not null)
        {
            return Result<SubmitWebbTurnResult>.Failure($"Webb authoring session {command.SessionId} has already ended");
        }
        if (session.ExpiresAt < DateTime.UtcNow)
        {
            return Result<SubmitWebbTurnResult>.Failure($"Webb authoring session {command.SessionId} has expired");
        }

        // Compute next turn number.
        var existingTurnCount = await _context.WebbAuthoringTurns
            .IgnoreQueryFilters()
            .CountAsync(t => t.SessionId == command.SessionId, cancellationToken)
            .ConfigureAwait(false);
        var turnNumber = existingTurnCount + 1;

        var request = new WebbTurnRequest(
            SessionId: session.Id,
            TurnNumber: turnNumber,
            PromptTemplateId: command.PromptTemplateId,
            PromptVersion: command.PromptVersion,
            PromptParameters: command.PromptParameters,
            OpenPromptText: command.OpenPromptText,
            Model: command.Model,
            WebSearchEnabled: command.WebSearchEnabled,
            Attachments: command.Attachments,
            // Pass session-level routing context through so the authoring service
            // doesn't have to look up the session again, including the session's
            // managing rulebook.
            SystemRulebookId: session.SystemRulebookId,
            OrganizationId: session.OrganizationId,
            UserId: session.UserId);

        WebbTurnCompletedEvent? completion = null;
        string? errorMessage = null;

        await foreach (var evt in _webb.StreamTurnAsync(request, cancellationToken).ConfigureAwait(false))
        {
            switch (evt)
            {
                case WebbTurnCompletedEvent done:
                    completion = done;
                    break;
                case WebbErrorEvent err:
                    errorMessage = err.Message;
                    break;
            }
        }

        if (errorMessage is not null)
        {
            _logger.LogWarning("Webb turn for session {SessionId} failed: {Error}", command.SessionId, errorMessage);
            return Result<SubmitWebbTurnResult>.Failure(errorMessage);
        }
        if (completion is null)
        {
            return Result<SubmitWebbTurnResult>.Failure("Webb did not complete the turn (no completion event received)");
        }

        var turn = WebbAuthoringTurn.Create(
            sessionId: session.Id,
            turnNumber: turnNumber,
            promptId: command.PromptTemplateId,
            promptVersion: command.PromptVersion,
            model: command.Model,
            inputTokens: completion.InputTokens,
            outputTokens: completion.OutputTokens,
            cacheReadTokens: completion.CacheReadTokens,
            cacheCreationTokens: completion.CacheCreationTokens,
            costUsd: completion.CostUsd,
            userPromptText: command.OpenPromptText,
            assistantMessageText: completion.AssistantMessage,
            emittedJsonBlob: completion.EmittedJson,
            toolCallsJsonBlob: null,
            durationMs: completion.DurationMs);

        // Persist the new turn row directly on the context rather than appending
        // to the session's turn collection, which isn't loaded here.
        _context.WebbAuthoringTurns.Add(turn);

        // Roll the turn's cost into the parent session directly.
        session.RecordTurn(completion.CostUsd, completion.EmittedJson);

        // Save with system content scope when the session is tagged to a system org,
        // so the turn and session updates can be written to system content.
        if (SystemEntityIds.IsSystemOrganization(session.OrganizationId))
        {
            using (_context.BeginSystemContentScope())
            {
                await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        else
        {
            await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }

        _logger.LogInformation(
            "Webb turn {TurnId} (#{TurnNumber}) for session {SessionId} completed: {InputTokens}/{OutputTokens} tokens, ${CostUsd}",
            turn.Id, turnNumber, session.Id, completion.InputTokens, completion.OutputTokens, completion.CostUsd);

        return Result<SubmitWebbTurnResult>.Success(new SubmitWebbTurnResult(
            turn.Id,
            completion.AssistantMessage,
            completion.EmittedJson,
            completion.CostUsd,
            completion.InputTokens,
            completion.OutputTokens));
    }
}
