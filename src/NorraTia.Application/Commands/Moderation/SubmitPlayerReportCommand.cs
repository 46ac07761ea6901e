using System.Text.Json;
using AutoMapper;
using FluentValidation;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Moderation;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Shared;
using NorraTia.Domain.Events.Moderation;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Commands.Moderation;

/// <summary>
/// Command to submit a player report.
/// </summary>
public class SubmitPlayerReportCommand : ICommand<Result<PlayerReportDto>>
{
    /// <summary>
    /// Gets or sets the organization ID.
    /// </summary>
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// Gets or sets the reporter's user ID.
    /// </summary>
    public Guid ReporterId { get; set; }

    /// <summary>
    /// Gets or sets the reported player's user ID.
    /// </summary>
    public Guid ReportedPlayerId { get; set; }

    /// <summary>
    /// Gets or sets the report title (headline).
    /// </summary>
    public string Title { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the detailed description.
    /// </summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the report category.
    /// </summary>
    public PlayerReportCategory Category { get; set; }

    /// <summary>
    /// Gets or sets the specific incident type (subcategory).
    /// </summary>
    public string? Subcategory { get; set; }

    /// <summary>
    /// Gets or sets the report severity.
    /// </summary>
    public PlayerReportSeverity Severity { get; set; }

    /// <summary>
    /// Gets or sets whether the report is anonymous.
    /// </summary>
    public bool IsAnonymous { get; set; }

    /// <summary>
    /// Gets or sets when the incident occurred.
    /// </summary>
    public DateTime? IncidentTimestamp { get; set; }

    /// <summary>
    /// Gets or sets the game session ID if applicable.
    /// </summary>
    public Guid? GameSessionId { get; set; }

    /// <summary>
    /// Gets or sets the chat message ID if applicable.
    /// </summary>
    public Guid? ChatMessageId { get; set; }

    /// <summary>
    /// Gets or sets the page URL where report was submitted.
    /// </summary>
    public string? PageUrl { get; set; }

    /// <summary>
    /// Gets or sets the component context.
    /// </summary>
    public string? ComponentContext { get; set; }

    /// <summary>
    /// Gets or sets the evidence file URLs.
    /// </summary>
    public List<string>? EvidenceUrls { get; set; }

    /// <summary>
    /// Gets or sets the chat log export URL.
    /// </summary>
    public string? ChatLogUrl { get; set; }

    /// <summary>
    /// Gets or sets the system snapshot.
    /// </summary>
    public string? SystemSnapshot { get; set; }
}

/// <summary>
/// Handler for SubmitPlayerReportCommand.
/// </summary>
public class SubmitPlayerReportCommandHandler : ICommandHandler<SubmitPlayerReportCommand, Result<PlayerReportDto>>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IMapper _mapper;
    private readonly IValidator<SubmitPlayerReportCommand> _validator;
    private readonly IDomainEventDispatcher _eventDispatcher;
    private readonly ILogger<SubmitPlayerReportCommandHandler> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="SubmitPlayerReportCommandHandler"/> class.
    /// </summary>
    public SubmitPlayerReportCommandHandler(
        IUnitOfWork unitOfWork,
        IMapper mapper,
        IValidator<SubmitPlayerReportCommand> validator,
        IDomainEventDispatcher eventDispatcher,
        ILogger<SubmitPlayerReportCommandHandler> logger)
    {
        _unitOfWork = unitOfWork;
        _mapper = mapper;
        _validator = validator;
        _eventDispatcher = eventDispatcher;
        _logger = logger;
    }

    /// <inheritdoc/>
    public async Task<Result<PlayerReportDto>> HandleAsync(
        SubmitPlayerReportCommand command,
        CancellationToken cancellationToken = default)
    {
        // Any exception, including a cancellation or a failure after the commit, is logged and
        // returned as a generic Failure, so callers never see it thrown.
        try
        {
            // Validate command
            var validationResult = await _validator.ValidateAsync(command, cancellationToken);
            if (!validationResult.IsValid)
            {
                // Errors are grouped by property, so a field that breaks two rules maps to one key
                // holding both messages.
                return Result<PlayerReportDto>.ValidationFailure(
                    validationResult.Errors
                        .GroupBy(x => x.PropertyName)
                        .ToDictionary(g => g.Key, g => g.Select(x => x.ErrorMessage).ToArray()));
            }

            // Check for duplicate report (same reporter + reported player + pending status)
            var existingPendingReport = await _unitOfWork.PlayerReports
                .Query()
                .Where(pr => pr.OrganizationId == command.OrganizationId &&
                            pr.ReporterId == command.ReporterId &&
                            pr.ReportedPlayerId == command.ReportedPlayerId &&
                            pr.Status == PlayerReportStatus.Pending &&
                            pr.DeletedAt == null)
                .OrderByDescending(pr => pr.SubmittedAt)
                .FirstOrDefaultAsync(cancellationToken);

            // The check and the insert are not atomic, so two submissions at the same moment can
            // both find no pending report and both be saved. Reports in any non-Pending status do
            // not block a new report.
            if (existingPendingReport != null)
            {
                _logger.LogWarning(
                    "Duplicate report attempt: Reporter {ReporterId} already has pending report against {ReportedPlayerId}",
                    command.ReporterId, command.ReportedPlayerId);
                // The same message is returned whatever the existing report contains; only its
                // existence matters, so the ordering above has no effect on the result.
                return Result<PlayerReportDto>.Failure("You already have a pending report against this player.");
            }

            // Create the report
            var report = PlayerReport.Create(
                organizationId: command.OrganizationId,
                reporterId: command.ReporterId,
                reportedPlayerId: command.ReportedPlayerId,
                category: command.Category,
                severity: command.Severity,
                title: command.Title,
                description: command.Description,
                isAnonymous: command.IsAnonymous);

            // Set subcategory
            report.Subcategory = command.Subcategory;

            // Set incident context
            report.IncidentTimestamp = command.IncidentTimestamp;
            // These context fields are copied as given, with null kept as null; nothing here
            // checks that the session or message exists.
            report.GameSessionId = command.GameSessionId;
            report.ChatMessageId = command.ChatMessageId;
            report.PageUrl = command.PageUrl;
            report.ComponentContext = command.ComponentContext;

            // Set evidence URLs (JSON serialized)
            if (command.EvidenceUrls?.Any() == true)
            {
                // An empty evidence list counts as no evidence: HasEvidence stays false and
                // EvidenceUrls is left unset instead of holding "[]".
                report.HasEvidence = true;
                // The list is stored as one JSON array string, for example ["a","b"], so readers
                // must deserialize it back into a list.
                report.EvidenceUrls = System.Text.Json.JsonSerializer.Serialize(command.EvidenceUrls);
            }

            // Set chat log URL
            if (!string.IsNullOrEmpty(command.ChatLogUrl))
            {
                report.ChatLogUrl = command.ChatLogUrl;
                // A chat log alone is enough to mark the report as having evidence, even with no
                // evidence URLs.
                report.HasEvidence = true;
            }

            // Set system snapshot
            if (!string.IsNullOrEmpty(command.SystemSnapshot))
            {
                report.SystemSnapshot = command.SystemSnapshot;
            }

            // Set priority
            report.SetPriority();

            // Persist the report
            await _unitOfWork.PlayerReports.AddAsync(report, cancellationToken);
            // The report is committed before the event is dispatched, so if dispatch fails the
            // report stays saved while the caller still receives a Failure.
            await _unitOfWork.CommitAsync(cancellationToken);

            // Load navigation properties for DTO mapping
            await _unitOfWork.PlayerReports
                .Query()
                .Include(pr => pr.Reporter)
                .Include(pr => pr.ReportedPlayer)
                .Where(pr => pr.Id == report.Id)
                .LoadAsync(cancellationToken);

            // Mapping runs after the load above so the Reporter and ReportedPlayer navigations are
            // filled in on the tracked entity.
            var reportDto = _mapper.Map<PlayerReportDto>(report);

            _logger.LogInformation(
                "Player report submitted: {ReportId} by {ReporterId} against {ReportedPlayerId} in org {OrganizationId}",
                report.Id, command.ReporterId, command.ReportedPlayerId, command.OrganizationId);

            // Dispatch domain event
            var domainEvent = new PlayerReportSubmittedEvent(
                report.Id,
                report.OrganizationId,
                report.ReporterId,
                report.ReportedPlayerId,
                report.Title,
                report.Severity.ToString(),
                report.Category.ToString(),
                report.SubmittedAt);
            
            // The event gets Severity and Category as enum names (strings), so renaming an enum
            // member changes what listeners receive.
            await _eventDispatcher.DispatchAsync(domainEvent, cancellationToken);

            return Result<PlayerReportDto>.Success(reportDto);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Error submitting player report: Reporter {ReporterId} against {ReportedPlayerId}",
                command.ReporterId, command.ReportedPlayerId);
            // The exception detail is only logged; the caller sees only this fixed message.
            return Result<PlayerReportDto>.Failure("An error occurred while submitting the report.");
        }
    }
}
