/*
 * Holds the role and era chosen to start a session, and that start's outcome, built through two
 * factories so that success and failure stay consistent.
 */
using NorraTia.Domain.Enums;

namespace NorraTia.App.Services;

public sealed record SessionStartOptions(ParticipantRole Role, RailroadEra Era);

public sealed record StartSessionResult(bool Success, Guid SessionId, string? Error)
{
    public static StartSessionResult Ok(Guid sessionId) => new(true, sessionId, null);

    /// <summary>
    /// A failure carries Guid.Empty as its session id, so check Success before using SessionId.
    /// </summary>
    public static StartSessionResult Fail(string error) => new(false, Guid.Empty, error);
}
