/*
 * Carries one player report for the moderation queue as plain properties. Category, severity and
 * status use the imported domain enums, while Priority is a free nullable string.
 */
using NorraTia.Domain.Enums;

namespace NorraTia.Application.DTOs.Moderation;

/// <summary>
/// A player report as the moderation queue shows it; mapped from the PlayerReport entity.
/// </summary>
public class PlayerReportDto
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid ReporterId { get; set; }
    /// <summary>
    /// ReporterId is a non-nullable Guid even when IsAnonymous is set, so anonymity rests on the
    /// flag alone.
    /// </summary>
    public bool IsAnonymous { get; set; }
    public Guid ReportedPlayerId { get; set; }
    public PlayerReportCategory Category { get; set; }
    public PlayerReportSeverity Severity { get; set; }
    public PlayerReportStatus Status { get; set; }
    public string? Priority { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public Guid? AssignedToModeratorId { get; set; }
    public DateTime? ReviewedAt { get; set; }
    public string? ActionTaken { get; set; }
    public DateTime SubmittedAt { get; set; }
    public DateTime? ResolvedAt { get; set; }
}
