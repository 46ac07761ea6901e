/*
 * Keeps one score row per organization, ops session and participant, and applies recorded results
 * to it. Each public record method goes through one private step: fetch or create the row, apply
 * the result through the passed action, recalculate points, then save. Creating a row saves at
 * once, so the first record call for a participant saves twice.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Application.Services.RailCommand;

/// <summary>
/// Records a participant's session results on their <see cref="SessionScore"/> row (created on
/// first use) and recalculates the points after each record.
/// </summary>
public sealed class ScoringService : IScoringService
{
    private readonly IApplicationDbContext _context;

    public ScoringService(IApplicationDbContext context) => _context = context;

    public async Task<SessionScore> GetOrCreateScoreAsync(Guid organizationId, Guid opsSessionId, Guid participantId, CancellationToken ct = default)
    {
        // The row is matched on all three ids, so the same participant in another session or
        // another organization gets a separate row.
        var score = await _context.SessionScores.FirstOrDefaultAsync(s =>
            s.OrganizationId == organizationId && s.OpsSessionId == opsSessionId && s.ParticipantId == participantId, ct);
        if (score is null)
        {
            score = SessionScore.Create(organizationId, opsSessionId, participantId);
            _context.SessionScores.Add(score);
            // The new row is saved at once, so it exists even when the caller only reads the score
            // and records nothing.
            await _context.SaveChangesAsync(ct);
        }
        return score;
    }

    public Task RecordOnTimePerformanceAsync(Guid organizationId, Guid opsSessionId, Guid participantId, int scheduled, int onTime, CancellationToken ct = default) =>
        RecordAsync(organizationId, opsSessionId, participantId, s => s.RecordOnTimePerformance(scheduled, onTime), ct);

    public Task RecordSwitchMoveCompletionAsync(Guid organizationId, Guid opsSessionId, Guid participantId, int totalMoves, CancellationToken ct = default) =>
        RecordAsync(organizationId, opsSessionId, participantId, s => s.RecordSwitchMoveCompleted(totalMoves), ct);

    public Task RecordIncidentAsync(Guid organizationId, Guid opsSessionId, Guid participantId, CancellationToken ct = default) =>
        RecordAsync(organizationId, opsSessionId, participantId, s => s.RecordIncident(), ct);

    private async Task RecordAsync(Guid organizationId, Guid opsSessionId, Guid participantId, Action<SessionScore> record, CancellationToken ct)
    {
        var score = await GetOrCreateScoreAsync(organizationId, opsSessionId, participantId, ct);
        // The action is one of the three SessionScore record methods chosen by the public wrapper;
        // it only changes the in-memory row.
        record(score);
        // Points are recalculated after the result is applied and before the save, so the stored
        // points match the counts just recorded.
        score.CalculatePoints();
        await _context.SaveChangesAsync(ct);
    }
}
