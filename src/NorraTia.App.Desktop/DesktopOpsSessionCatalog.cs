/*
 * Lists, creates and joins ops sessions through the dispatcher, turning failed results into empty
 * lists or Fail results rather than exceptions. Queries go through QueryAsync and commands through
 * SendAsync. OpsSessionSummaryMapper maps the results to the app's summary and participant types.
 * Joining fills in the current user's organization, id and display name, and always joins as a
 * Dispatcher participant.
 */
using NorraTia.App.Services;
using NorraTia.Application.Commands.RailCommand;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Queries.RailCommand;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.App.Desktop.Hosting;

/// <summary>
/// In-process Desktop implementation of the <see cref="IOpsSessionCatalog"/> port. Same
/// <see cref="IDispatcher"/> seam as <see cref="DesktopOpsReadinessCatalog"/>.
/// </summary>
internal sealed class DesktopOpsSessionCatalog : IOpsSessionCatalog
{
    private readonly IDispatcher _dispatcher;
    /// <summary>
    /// The user's properties are read inside JoinAsync, not here, so each join uses whatever
    /// identity the service reports at that moment.
    /// </summary>
    private readonly ICurrentUserService _currentUser;

    public DesktopOpsSessionCatalog(IDispatcher dispatcher, ICurrentUserService currentUser)
    {
        _dispatcher = dispatcher;
        _currentUser = currentUser;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<OpsSessionSummary>> ListActiveAsync(CancellationToken cancellationToken = default)
    {
        GetActiveOpsSessionsResult res = await _dispatcher.QueryAsync(
            new GetActiveOpsSessionsQuery(), cancellationToken);
        // A failed query returns an empty array, so callers cannot tell a failure apart from there
        // being no active sessions.
        if (!res.Success) return Array.Empty<OpsSessionSummary>();
        return OpsSessionSummaryMapper.ToSummaries(res.Sessions);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<OpsParticipant>> GetParticipantsAsync(Guid sessionId, CancellationToken cancellationToken = default)
    {
        GetOpsSessionParticipantsResult res = await _dispatcher.QueryAsync(
            new GetOpsSessionParticipantsQuery { OpsSessionId = sessionId }, cancellationToken);
        if (!res.Success) return Array.Empty<OpsParticipant>();
        return OpsSessionSummaryMapper.ToParticipants(res.Participants);
    }

    /// <inheritdoc />
    public async Task<OpsSessionCreateResult> CreateAsync(Guid layoutId, string? sessionName, RailroadEra? era, CancellationToken cancellationToken = default)
    {
        // A blank or whitespace name falls back to "Operations session". A null era becomes a null
        // Era string.
        CreateOpsSessionResult res = await _dispatcher.SendAsync(new CreateOpsSessionCommand
        {
            LayoutId = layoutId,
            SessionName = string.IsNullOrWhiteSpace(sessionName) ? "Operations session" : sessionName,
            Era = era?.ToString(), // Desktop's RailroadEra → wire-contract string
        }, cancellationToken);
        // If the result has no error message, a fixed fallback text is used, so Fail always
        // carries a message.
        return res.Success ? OpsSessionCreateResult.Ok(res.SessionId) : OpsSessionCreateResult.Fail(res.ErrorMessage ?? "Couldn't create the ops session.");
    }

    /// <inheritdoc />
    public async Task<OpsSessionJoinResult> JoinAsync(Guid sessionId, AuthorityLevel authority, CancellationToken cancellationToken = default)
    {
        // UserId is sent as a string through ToString. The participant type is fixed to
        // Dispatcher, and only the authority level comes from the caller.
        JoinOpsSessionResult res = await _dispatcher.SendAsync(new JoinOpsSessionCommand
        {
            OpsSessionId = sessionId,
            OrganizationId = _currentUser.OrganizationId,
            UserId = _currentUser.UserId.ToString(),
            DisplayName = _currentUser.DisplayName,
            ParticipantType = ParticipantType.Dispatcher,
            AuthorityLevel = authority,
        }, cancellationToken);
        return res.Success ? OpsSessionJoinResult.Ok() : OpsSessionJoinResult.Fail(res.ErrorMessage ?? "Couldn't join the ops session.");
    }
}
