/*
 * Carries the moderation queue's filters, sort key and paging settings; the handler skips each
 * filter left null and joins the set ones with AND.
 */
using NorraTia.Application.DTOs.Moderation;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Moderation;

/// <summary>
/// Query to get moderation queue with filtering options
/// </summary>
public class GetModerationQueueQuery : IQuery<List<PlayerReportDto>>
{
    public PlayerReportStatus? Status { get; set; }
    public string? Priority { get; set; }
    public PlayerReportSeverity? Severity { get; set; }
    public PlayerReportCategory? Category { get; set; }
    public bool? IsAssigned { get; set; }
    public Guid? AssignedToModeratorId { get; set; }
    public DateTime? FromDate { get; set; }
    public DateTime? ToDate { get; set; }
    /// <summary>
    /// Matched case-insensitively; null or any other value sorts newest first.
    /// </summary>
    public string? SortBy { get; set; } = "newest"; // newest, oldest, priority, severity
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 20;
}
