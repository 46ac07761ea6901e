/*
 * Filters operating sessions down to the ones a user could join and reshapes them into list items.
 * Only Ready, Running and Paused sessions are kept. Each kept session gets a display label, and it
 * gets start options only when its settings JSON names both a host role and an era that parse as
 * enum values. The input must not be null, because it is enumerated directly.
 */
using NorraTia.App.Services;
using NorraTia.Domain.Enums;

namespace NorraTia.App.Desktop.Hosting;

/// <summary>
/// Converts the hosted-backend <c>OperatingSessionDto</c> rows into the
/// <see cref="SessionListItem"/> shape, keeping only ready, running and
/// paused sessions.
/// </summary>
internal static class SessionListItemMapper
{
    public static IReadOnlyList<SessionListItem> ToSessionListItems(
        IEnumerable<NorraTia.Application.DTOs.Simulation.OperatingSessionDto> sessions) =>
        sessions
            .Where(s => s.Status is OperatingSessionStatus.Ready
                or OperatingSessionStatus.Running
                or OperatingSessionStatus.Paused)
            .Select(s => new SessionListItem(
                s.Id,
                s.LayoutId,
                s.Name,
                StatusLabel(s.Status),
                s.ActiveParticipantCount,
                s.MaxParticipants,
                s.CurrentShift,
                Options(s.Settings)))
            .ToList();

    /// <summary>The host's role and era from the session settings; null unless both are named.</summary>
    private static SessionStartOptions? Options(string? settings)
    {
        if (string.IsNullOrWhiteSpace(settings)) return null;
        var json = System.Text.Json.Nodes.JsonNode.Parse(settings);
        // Both keys must parse, so HostRole present but Era missing gives null. Enum.TryParse also
        // accepts numeric strings, and settings text that is not valid JSON makes Parse throw.
        return Enum.TryParse<ParticipantRole>((string?)json?["HostRole"], out var role)
            && Enum.TryParse<RailroadEra>((string?)json?["Era"], out var era)
                ? new SessionStartOptions(role, era)
                : null;
    }

    /// <summary>
    /// Running is shown as Active. Statuses outside the three kept ones fall back to their enum
    /// name, but the filter above means ToSessionListItems never reaches that arm.
    /// </summary>
    private static string StatusLabel(OperatingSessionStatus status) =>
        status switch
        {
            OperatingSessionStatus.Running => "Active",
            OperatingSessionStatus.Paused => "Paused",
            OperatingSessionStatus.Ready => "Ready",
            _ => status.ToString(),
        };
}
