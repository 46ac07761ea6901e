/*
 * Reads one Webb authoring session and all of its turns by session Id and returns them as one DTO,
 * or null when no session has that Id. Two no-tracking queries run in order. The session is loaded
 * first, and only if it exists are its turns fetched, sorted by TurnNumber and projected straight
 * into WebbAuthoringTurnDto records.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Webb;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Webb;

/// <summary>
/// Fetch a Webb authoring session + its full turn history. Used by the
/// chat panel to rehydrate after a page reload AND by the audit /admin/webb/sessions
/// drilldown. RLS filters the session by org; admin reads use IgnoreQueryFilters
/// in the controller (mirrors GetCommandAuditLogQuery's pattern).
/// </summary>
public sealed record GetWebbAuthoringSessionQuery(Guid SessionId) : IQuery<WebbAuthoringSessionDto?>;

public sealed class GetWebbAuthoringSessionQueryHandler
    : IQueryHandler<GetWebbAuthoringSessionQuery, WebbAuthoringSessionDto?>
{
    private readonly IApplicationDbContext _context;

    public GetWebbAuthoringSessionQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<WebbAuthoringSessionDto?> HandleAsync(
        GetWebbAuthoringSessionQuery query,
        CancellationToken cancellationToken = default)
    {
        // Both reads call IgnoreQueryFilters, so the match depends only on the Id and not on any
        // global filter configured on the context. AsNoTracking fits because the rows are only
        // copied into DTOs and never saved.
        var session = await _context.WebbAuthoringSessions
            .IgnoreQueryFilters()
            .AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == query.SessionId, cancellationToken)
            .ConfigureAwait(false);

        // Returning null here skips the turns query entirely for an unknown Id.
        if (session is null)
        {
            return null;
        }

        // Sorting by TurnNumber returns the turns in conversation order, and ModelUsed is
        // converted to a string inside the projection. A session with no turns gets an empty list,
        // not null.
        var turns = await _context.WebbAuthoringTurns
            .IgnoreQueryFilters()
            .AsNoTracking()
            .Where(t => t.SessionId == query.SessionId)
            .OrderBy(t => t.TurnNumber)
            .Select(t => new WebbAuthoringTurnDto(
                t.Id,
                t.TurnNumber,
                t.PromptId,
                t.PromptVersion,
                t.ModelUsed.ToString(),
                t.InputTokens,
                t.OutputTokens,
                t.CacheReadTokens,
                t.CacheCreationTokens,
                t.CostUsd,
                t.UserPromptText,
                t.AssistantMessageText,
                t.EmittedJsonBlob,
                t.DurationMs,
                t.CreatedAt))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Session fields are copied one to one. TotalCostUsd is the stored value; it is not summed
        // from the turns' CostUsd here.
        return new WebbAuthoringSessionDto(
            session.Id,
            session.SystemRulebookId,
            session.OrganizationId,
            session.UserId,
            session.StartedAt,
            session.EndedAt,
            session.TotalCostUsd,
            session.LastEmittedJsonBlob,
            session.ExpiresAt,
            turns);
    }
}
