/*
 * Validates a player report, builds a PlayerReport entity scoped to the current user's
 * organization, saves it, and returns its Id wrapped in a Result. HandleAsync runs the checks,
 * builds the entity, saves it, then logs, and it reports every failure as Result.Failure instead
 * of throwing. The Category text must match a PlayerReportCategory name with exact casing or it
 * becomes Other. Severity is parsed ignoring case and falls back to Medium, while Priority is
 * derived separately from the raw Severity string.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Features.Moderation.Commands;

/// <summary>
/// Handles submission of a player report (bug report, player report, chat report, cheat report).
/// </summary>
public class SubmitReportCommandHandler : ICommandHandler<SubmitReportCommand, Result<Guid>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<SubmitReportCommandHandler> _logger;

    public SubmitReportCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<SubmitReportCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<Result<Guid>> HandleAsync(
        SubmitReportCommand command, 
        CancellationToken cancellationToken = default)
    {
        // The try block also covers the organization check and the save, so their exceptions come
        // back as failure results too.
        try
        {
            // Validate that reporter is not reporting themselves
            if (command.ReporterId == command.ReportedPlayerId)
            {
                // The self-report and required-text checks run before any organization lookup or
                // database access, so invalid input never touches the context.
                return Result<Guid>.Failure("Cannot report yourself");
            }

            // Validate required fields
            if (string.IsNullOrWhiteSpace(command.Title))
            {
                return Result<Guid>.Failure("Title is required");
            }

            if (string.IsNullOrWhiteSpace(command.Description))
            {
                return Result<Guid>.Failure("Description is required");
            }

            // Get organization context
            var organizationId = _currentUserService.OrganizationId;
            if (organizationId == Guid.Empty)
            {
                // The catch below turns this into a failure result with the message "Failed to
                // submit report: Organization context required".
                throw new InvalidOperationException("Organization context required");
            }

            // Create the report
            var report = new PlayerReport
            {
                OrganizationId = organizationId,
                ReporterId = command.ReporterId,
                ReportedPlayerId = command.ReportedPlayerId,
                
                // Category and classification
                Category = Enum.TryParse<PlayerReportCategory>(command.Category, out var cat) ? cat : PlayerReportCategory.Other,
                Subcategory = command.Subcategory,
                Severity = Enum.TryParse<PlayerReportSeverity>(command.Severity, true, out var sev) ? sev : PlayerReportSeverity.Medium,
                
                // Report content
                Title = command.Title,
                Description = command.Description,
                
                // Metadata
                IsAnonymous = command.IsAnonymous,
                IncidentTimestamp = command.IncidentTimestamp ?? DateTime.UtcNow,
                GameSessionId = command.GameSessionId,
                
                // Location context
                ChatMessageId = command.ChatMessageId,
                PageUrl = command.PageUrl,
                ComponentContext = command.ComponentContext,
                
                // Status and workflow
                Status = PlayerReportStatus.Submitted,
                Priority = MapSeverityToPriority(command.Severity),
                SubmittedAt = DateTime.UtcNow,
                
                // Audit
                CreatedAt = DateTime.UtcNow,
                CreatedBy = command.ReporterId.ToString()
            };

            // Evidence
            if (command.EvidenceUrls?.Any() == true)
            {
                // HasEvidence is set only when at least one URL is given; a null or empty list
                // leaves both evidence properties at their initial values.
                report.HasEvidence = true;
                // All URLs are stored in one JSON array string, so two URLs "a" and "b" become
                // ["a","b"].
                report.EvidenceUrls = System.Text.Json.JsonSerializer.Serialize(command.EvidenceUrls);
            }

            // A null or empty chat log URL leaves the property untouched.
            if (!string.IsNullOrEmpty(command.ChatLogUrl))
            {
                report.ChatLogUrl = command.ChatLogUrl;
            }

            _context.PlayerReports.Add(report);
            // Saving happens before logging and before the success result, so a failed save goes
            // to the catch and no Id is returned.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Report {ReportId} submitted by {ReporterId} against {ReportedPlayerId} in category {Category}",
                report.Id, command.ReporterId, command.ReportedPlayerId, command.Category);

            return Result<Guid>.Success(report.Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, 
                "Failed to submit report from {ReporterId} against {ReportedPlayerId}",
                command.ReporterId, command.ReportedPlayerId);
            // Every exception, including one raised by cancellation, is logged and returned as a
            // failure carrying its message; nothing is rethrown.
            return Result<Guid>.Failure($"Failed to submit report: {ex.Message}");
        }
    }

    /// <summary>
    /// Works from the raw severity text and ignores case, so "CRITICAL" maps to "Immediate", and
    /// unrecognized text such as "Severe" maps to "Normal".
    /// </summary>
    private static string MapSeverityToPriority(string severity)
    {
        // A null severity would throw here; HandleAsync's catch turns that into a failure result.
        return severity.ToLower() switch
        {
            "critical" => "Immediate",
            "high" => "High",
            "medium" => "Normal",
            "low" => "Low",
            _ => "Normal"
        };
    }
}
