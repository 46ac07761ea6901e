/*
 * Defines a query that carries a single report id, and the detailed report shape returned for it
 * inside a Result. Required text fields default to empty strings, and optional details are
 * nullable.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Features.Moderation.Queries
{
    public record GetPlayerReportQuery : IQuery<Result<PlayerReportDetailDto>>
    {
        /// <summary>
        /// With no value set, this stays Guid.Empty, because the init-only property is not marked
        /// required.
        /// </summary>
        public Guid ReportId { get; init; }
    }

    public class PlayerReportDetailDto
    {
        public Guid Id { get; init; }
        public Guid ReporterId { get; init; }
        /// <summary>
        /// Non-nullable strings start as string.Empty, so an unset name reads as empty text rather
        /// than null.
        /// </summary>
        public string ReporterName { get; init; } = string.Empty;
        public bool IsAnonymous { get; init; }
        public Guid ReportedPlayerId { get; init; }
        public string ReportedPlayerName { get; init; } = string.Empty;
        public string Category { get; init; } = string.Empty;
        public string? Subcategory { get; init; }
        public string Severity { get; init; } = string.Empty;
        public string Title { get; init; } = string.Empty;
        public string Description { get; init; } = string.Empty;
        public string Status { get; init; } = string.Empty;
        public DateTime SubmittedAt { get; init; }
        public DateTime? IncidentTimestamp { get; init; }
        /// <summary>
        /// Nothing in this type links HasEvidence to EvidenceUrls, so the flag and the list are set
        /// independently.
        /// </summary>
        public bool HasEvidence { get; init; }
        /// <summary>
        /// The list starts empty, so it is not null unless set to null explicitly.
        /// </summary>
        public List<string> EvidenceUrls { get; init; } = new();
        public string? ChatLogUrl { get; init; }
        public Guid? AssignedToId { get; init; }
        public string? AssignedToName { get; init; }
        public DateTime? AssignedAt { get; init; }
        public string? ActionTaken { get; init; }
        public string? ActionReason { get; init; }
        public string? ModeratorNotes { get; init; }
        public DateTime? ResolvedAt { get; init; }
    }
}
