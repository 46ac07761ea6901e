/*
 * Shapes operations session data for transport: one participant with type and authority as
 * strings, and one session summary. Text properties default to empty strings, and Era stays
 * nullable.
 */
namespace NorraTia.Application.DTOs.RailCommand;

public sealed class OpsSessionParticipantDto
{
    public Guid Id { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public string ParticipantType { get; set; } = string.Empty;
    public string AuthorityLevel { get; set; } = string.Empty;
    public DateTime JoinedAtUtc { get; set; }
}

public sealed class OpsSessionSummaryDto
{
    public Guid Id { get; set; }
    public Guid LayoutId { get; set; }
    public string SessionName { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string? Era { get; set; }
    /// <summary>
    /// A stored number filled in by the builder, not counted from participant objects.
    /// </summary>
    public int ParticipantCount { get; set; }
    public DateTime StartedAtUtc { get; set; }
}
