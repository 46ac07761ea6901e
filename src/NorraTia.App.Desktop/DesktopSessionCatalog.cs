/*
 * Lists active sessions and starts new ones for the desktop host by dispatching a session query
 * and a create-session command, then turning their success flags into view-friendly results.
 * Starting a session reads the organization from the current-user service at call time, so it uses
 * whatever organization that service reports at that moment.
 */
using NorraTia.Application.Common;
using NorraTia.Application.Commands.Simulation;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Queries.Simulation;
using NorraTia.App.Services;
using StartSessionResult = NorraTia.App.Services.StartSessionResult;
using NorraTia.Domain.Enums;
using NorraTia.Domain.ValueObjects;

namespace NorraTia.App.Desktop.Hosting;

/// <summary>Desktop <see cref="ISessionCatalog"/> — dispatches the session queries and maps to view types.</summary>
internal sealed class DesktopSessionCatalog : ISessionCatalog
{
    private readonly IDispatcher _dispatcher;
    private readonly ICurrentUserService _currentUser;
    public DesktopSessionCatalog(IDispatcher dispatcher, ICurrentUserService currentUser) { _dispatcher = dispatcher; _currentUser = currentUser; }

    public async Task<IReadOnlyList<SessionListItem>> GetActiveSessionsAsync(CancellationToken cancellationToken = default)
    {
        // Inactive sessions are excluded, and a failed query yields an empty list rather than an
        // error, so callers cannot tell a failure from having no sessions.
        var res = await _dispatcher.QueryAsync(new GetActiveSessionsQuery { IncludeInactive = false }, cancellationToken);
        return res.Success ? SessionListItemMapper.ToSessionListItems(res.Sessions) : Array.Empty<SessionListItem>();
    }

    public async Task<StartSessionResult> StartSessionAsync(
        Guid layoutId, string layoutName, SessionStartOptions? options = null, CancellationToken cancellationToken = default)
    {
        // The session name is the layout name plus a suffix, so layout "Main Yard" becomes "Main
        // Yard session". Type and the cap of 8 participants are fixed here, and with no options
        // both HostRole and Era are null.
        var res = await _dispatcher.SendAsync(new CreateSessionCommand
        {
            OrganizationId = _currentUser.OrganizationId,
            LayoutId = layoutId,
            Name = layoutName + " session",
            SessionType = SessionType.Multiplayer,
            MaxParticipants = 8,
            // The host's chosen role and era.
            HostRole = options?.Role,
            Era = options?.Era,
        }, cancellationToken);
        // The generic message is used only when the command reports failure without any error
        // text.
        return res.Success ? StartSessionResult.Ok(res.Id) : StartSessionResult.Fail(res.ErrorMessage ?? "Couldn't start the session.");
    }
}
