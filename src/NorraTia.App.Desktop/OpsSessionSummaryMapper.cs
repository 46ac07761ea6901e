/*
 * Turns session and participant DTOs into operator records, substituting display defaults for
 * blank names and status while copying ids, layout, counts, type and authority level unchanged.
 */
using NorraTia.App.Services;
using NorraTia.Application.DTOs.RailCommand;

namespace NorraTia.App.Desktop.Hosting;

/// <summary>Maps the transport <see cref="OpsSessionSummaryDto"/> to the operator <see cref="OpsSessionSummary"/>.</summary>
internal static class OpsSessionSummaryMapper
{
    public static IReadOnlyList<OpsSessionSummary> ToSummaries(IEnumerable<OpsSessionSummaryDto>? sessions)
    {
        // A null sequence yields an empty array rather than null; otherwise each element goes
        // through ToSummary into a materialized list.
        return sessions is null
            ? Array.Empty<OpsSessionSummary>()
            : sessions.Select(ToSummary).ToList();
    }

    public static OpsSessionSummary ToSummary(OpsSessionSummaryDto dto)
    {
        // Whitespace-only values count as blank, so a name of "  " becomes "Operations session"
        // and a blank status becomes "Active".
        return new OpsSessionSummary(
            SessionId: dto.Id,
            Name: string.IsNullOrWhiteSpace(dto.SessionName) ? "Operations session" : dto.SessionName,
            Status: string.IsNullOrWhiteSpace(dto.Status) ? "Active" : dto.Status,
            LayoutId: dto.LayoutId,
            ParticipantCount: dto.ParticipantCount);
    }

    public static IReadOnlyList<OpsParticipant> ToParticipants(IEnumerable<OpsSessionParticipantDto>? participants)
    {
        return participants is null
            ? Array.Empty<OpsParticipant>()
            : participants.Select(ToParticipant).ToList();
    }

    public static OpsParticipant ToParticipant(OpsSessionParticipantDto dto)
    {
        // A blank display name shows as "Operator"; ParticipantType and AuthorityLevel pass
        // through with no fallback.
        return new OpsParticipant(
            Id: dto.Id,
            DisplayName: string.IsNullOrWhiteSpace(dto.DisplayName) ? "Operator" : dto.DisplayName,
            ParticipantType: dto.ParticipantType,
            AuthorityLevel: dto.AuthorityLevel);
    }
}
