/*
 * Session calls around a layout: list active sessions, read one session's participants, create a
 * session with a name and optional era, and join one at a chosen authority level.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.App.Services;

/// <summary>
/// Operations Session REST surface (create / list / join).
/// </summary>
public interface IOpsSessionCatalog
{
    Task<IReadOnlyList<OpsSessionSummary>> ListActiveAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<OpsParticipant>> GetParticipantsAsync(Guid sessionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Era is nullable, so a session can be created without one.
    /// </summary>
    Task<OpsSessionCreateResult> CreateAsync(Guid layoutId, string sessionName, RailroadEra? era, CancellationToken cancellationToken = default);

    Task<OpsSessionJoinResult> JoinAsync(Guid sessionId, AuthorityLevel authority, CancellationToken cancellationToken = default);
}
