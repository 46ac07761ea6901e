/*
 * Creates or fetches a score for each participant in an operations session and records on-time
 * performance, switch-move completion and incidents against it. Every call is scoped by
 * organization, session and participant ids.
 */
using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Application.Services.RailCommand;

/// <summary>
/// Owns the <see cref="SessionScore"/> mutation boundary during an active operations session.
/// </summary>
public interface IScoringService
{
    Task<SessionScore> GetOrCreateScoreAsync(Guid organizationId, Guid opsSessionId, Guid participantId, CancellationToken ct = default);
    /// <summary>
    /// The caller passes two counts, for example 8 on time out of 10 scheduled.
    /// </summary>
    Task RecordOnTimePerformanceAsync(Guid organizationId, Guid opsSessionId, Guid participantId, int scheduled, int onTime, CancellationToken ct = default);
    Task RecordSwitchMoveCompletionAsync(Guid organizationId, Guid opsSessionId, Guid participantId, int totalMoves, CancellationToken ct = default);
    Task RecordIncidentAsync(Guid organizationId, Guid opsSessionId, Guid participantId, CancellationToken ct = default);
}
