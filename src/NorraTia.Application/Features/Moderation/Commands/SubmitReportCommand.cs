/*
 * Carries the data a player submits when reporting another player. Most text fields default to
 * empty strings, and the incident, session, chat, page and evidence details are optional.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.Moderation;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Features.Moderation.Commands;

public record SubmitReportCommand : ICommand<Result<Guid>>
{
    public Guid ReporterId { get; init; }
    public Guid ReportedPlayerId { get; init; }
    public string Category { get; init; } = string.Empty;
    public string? Subcategory { get; init; }
    /// <summary>
    /// Severity is free text. It defaults to "Medium" when the caller does not set it.
    /// </summary>
    public string Severity { get; init; } = "Medium";
    public string Title { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to false, so a report is not anonymous unless the caller asks for it.
    /// </summary>
    public bool IsAnonymous { get; init; }
    public DateTime? IncidentTimestamp { get; init; }
    public Guid? GameSessionId { get; init; }
    public Guid? ChatMessageId { get; init; }
    public string? PageUrl { get; init; }
    public string? ComponentContext { get; init; }
    public List<string>? EvidenceUrls { get; init; }
    public string? ChatLogUrl { get; init; }
}
