/*
 * Records player behavior reports and moves them through a moderation lifecycle, saving each
 * change through the tenant database context right away. SubmitReportAsync takes the organization
 * from the current user, checks for a recent duplicate through FindDuplicateReportAsync, turns
 * free-text category and severity into enums with fallbacks, and stores the report as Pending. The
 * moderation calls load a report by id and set it to Investigating, ActionTaken or Dismissed. The
 * read methods page through non-deleted reports or count them per status.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;
using System.Text.Json;

namespace NorraTia.Infrastructure.Services.Moderation;

/// <summary>
/// Service for managing player behavior reports
/// </summary>
public class ReportingService : IReportingService
{
    private readonly TenantDbContext _dbContext;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<ReportingService> _logger;

    public ReportingService(
        TenantDbContext dbContext,
        ICurrentUserService currentUserService,
        ILogger<ReportingService> logger)
    {
        _dbContext = dbContext;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    /// <summary>
    /// Submit a new player behavior report
    /// </summary>
    public async Task<PlayerReport> SubmitReportAsync(
        Guid reporterId,
        Guid reportedPlayerId,
        string category,
        string severity,
        string title,
        string description,
        bool isAnonymous = false,
        List<string>? evidenceUrls = null,
        CancellationToken cancellationToken = default)
    {
        // The organization comes from the current user context, not from the caller; an empty Guid
        // means there is no tenant, so the call is rejected before any query runs.
        var organizationId = _currentUserService.OrganizationId;
        if (organizationId == Guid.Empty)
        {
            throw new InvalidOperationException("Organization context required");
        }

        // Check for duplicate reports
        var existingReport = await FindDuplicateReportAsync(
            reporterId, reportedPlayerId, category,
            lookbackPeriod: TimeSpan.FromHours(24),
            cancellationToken: cancellationToken);

        // A duplicate found within the last 24 hours is only logged; the new report is still
        // created and saved.
        if (existingReport is not null)
        {
            _logger.LogWarning(
                "Duplicate report detected for {ReporterId} against {ReportedId}",
                reporterId, reportedPlayerId);
        }

        // Category parsing is case-sensitive while severity parsing ignores case, and unrecognized
        // values fall back to Other and Minor. Priority is mapped from the raw severity string
        // rather than the parsed enum, so "xyz" yields severity Minor and priority Normal. The
        // three timestamps come from separate UtcNow calls and can differ by a few ticks.
        var report = new PlayerReport
        {
            OrganizationId = organizationId,
            ReporterId = reporterId,
            ReportedPlayerId = reportedPlayerId,
            Category = Enum.TryParse<PlayerReportCategory>(category, out var parsedCategory) ? parsedCategory : PlayerReportCategory.Other,
            Severity = Enum.TryParse<PlayerReportSeverity>(severity, true, out var parsedSeverity) ? parsedSeverity : PlayerReportSeverity.Minor,
            Title = title,
            Description = description,
            IsAnonymous = isAnonymous,
            Status = PlayerReportStatus.Pending,
            Priority = MapSeverityToPriority(severity),
            SubmittedAt = DateTime.UtcNow,
            IncidentTimestamp = DateTime.UtcNow,
            CreatedAt = DateTime.UtcNow,
            CreatedBy = reporterId.ToString()
        };

        // Handle evidence
        if (evidenceUrls?.Any() == true)
        {
            // Evidence is stored as a JSON array string; a null or empty list leaves HasEvidence
            // and EvidenceUrls at the entity's defaults.
            report.HasEvidence = true;
            report.EvidenceUrls = JsonSerializer.Serialize(evidenceUrls);
        }

        _dbContext.PlayerReports.Add(report);
        await _dbContext.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Report {ReportId} submitted by {ReporterId} against {ReportedId}",
            report.Id, reporterId, reportedPlayerId);

        return report;
    }

    /// <summary>
    /// Find duplicate reports within time period
    /// </summary>
    public async Task<PlayerReport?> FindDuplicateReportAsync(
        Guid reporterId,
        Guid reportedPlayerId,
        string category,
        TimeSpan? lookbackPeriod = null,
        CancellationToken cancellationToken = default)
    {
        // A null lookback means 24 hours. Called at 10:00 with the default, the cutoff is 10:00
        // the previous day, and a report submitted exactly at the cutoff still matches because of
        // the >= comparison.
        var lookback = lookbackPeriod ?? TimeSpan.FromHours(24);
        var cutoff = DateTime.UtcNow - lookback;

        // This uses the same case-sensitive parse as submission so that stored categories compare
        // equally; every unrecognized string maps to Other, so two different unknown categories
        // count as the same.
        var parsedCategory = Enum.TryParse<PlayerReportCategory>(category, out var cat) ? cat : PlayerReportCategory.Other;

        // Soft-deleted reports are excluded. The newest match is returned, or null when there is
        // none.
        return await _dbContext.PlayerReports
            .Where(r => r.ReporterId == reporterId
                && r.ReportedPlayerId == reportedPlayerId
                && r.Category == parsedCategory
                && r.SubmittedAt >= cutoff
                && r.DeletedAt == null)
            .OrderByDescending(r => r.SubmittedAt)
            .FirstOrDefaultAsync(cancellationToken);
    }

    /// <summary>
    /// Get pending reports for moderation queue
    /// </summary>
    public async Task<List<PlayerReport>> GetPendingReportsAsync(
        int skip = 0,
        int take = 50,
        CancellationToken cancellationToken = default)
    {
        // Sorting by Severity relies on the enum's numeric order, so higher values come first;
        // ties are served oldest first. Skip and take are passed through without checks.
        return await _dbContext.PlayerReports
            .Where(r => r.Status == PlayerReportStatus.Pending && r.DeletedAt == null)
            .OrderByDescending(r => r.Severity)
            .ThenBy(r => r.SubmittedAt)
            .Skip(skip)
            .Take(take)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Get reports by status
    /// </summary>
    public async Task<List<PlayerReport>> GetReportsByStatusAsync(
        string status,
        int skip = 0,
        int take = 50,
        CancellationToken cancellationToken = default)
    {
        // An unparseable or wrongly cased status silently becomes Pending, so such a call returns
        // the pending reports.
        var parsedStatus = Enum.TryParse<PlayerReportStatus>(status, out var s) ? s : PlayerReportStatus.Pending;
        return await _dbContext.PlayerReports
            .Where(r => r.Status == parsedStatus && r.DeletedAt == null)
            .OrderByDescending(r => r.SubmittedAt)
            .Skip(skip)
            .Take(take)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Assign report to moderator
    /// </summary>
    public async Task AssignReportAsync(
        Guid reportId,
        Guid moderatorId,
        CancellationToken cancellationToken = default)
    {
        // The lookup by id does not filter on DeletedAt or on the current status, so any report
        // with that id can be assigned.
        var report = await _dbContext.PlayerReports
            .FirstOrDefaultAsync(r => r.Id == reportId, cancellationToken);

        if (report is null)
        {
            throw new InvalidOperationException($"Report {reportId} not found");
        }

        // Assigning again overwrites the moderator and AssignedAt, and the status is set to
        // Investigating whatever it was before.
        report.AssignedToModeratorId = moderatorId;
        report.AssignedAt = DateTime.UtcNow;
        report.Status = PlayerReportStatus.Investigating;
        report.UpdatedAt = DateTime.UtcNow;

        await _dbContext.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Report {ReportId} assigned to moderator {ModeratorId}",
            reportId, moderatorId);
    }

    /// <summary>
    /// Resolve report with action taken
    /// </summary>
    public async Task ResolveReportAsync(
        Guid reportId,
        Guid moderatorId,
        string actionTaken,
        string reason,
        CancellationToken cancellationToken = default)
    {
        // As with assignment, the report is found by id alone, regardless of deletion or status.
        var report = await _dbContext.PlayerReports
            .FirstOrDefaultAsync(r => r.Id == reportId, cancellationToken);

        if (report is null)
        {
            throw new InvalidOperationException($"Report {reportId} not found");
        }

        // ReviewedAt and ResolvedAt are set from separate clock reads in the same step;
        // ActionTaken is stored as the caller's free text.
        report.Status = PlayerReportStatus.ActionTaken;
        report.ActionTaken = actionTaken;
        report.ActionReason = reason;
        report.ReviewedBy = moderatorId;
        report.ReviewedAt = DateTime.UtcNow;
        report.ResolvedAt = DateTime.UtcNow;
        report.UpdatedAt = DateTime.UtcNow;

        await _dbContext.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Report {ReportId} resolved by {ModeratorId} with action {Action}",
            reportId, moderatorId, actionTaken);
    }

    /// <summary>
    /// Dismiss a report
    /// </summary>
    public async Task DismissReportAsync(
        Guid reportId,
        Guid moderatorId,
        string reason,
        CancellationToken cancellationToken = default)
    {
        // The report is found by id alone, regardless of deletion or status.
        var report = await _dbContext.PlayerReports
            .FirstOrDefaultAsync(r => r.Id == reportId, cancellationToken);

        if (report is null)
        {
            throw new InvalidOperationException($"Report {reportId} not found");
        }

        // Dismissal leaves any earlier ActionTaken value as it was and only overwrites
        // ActionReason and the review fields.
        report.Status = PlayerReportStatus.Dismissed;
        report.ActionReason = reason;
        report.ReviewedBy = moderatorId;
        report.ReviewedAt = DateTime.UtcNow;
        report.ResolvedAt = DateTime.UtcNow;
        report.UpdatedAt = DateTime.UtcNow;

        await _dbContext.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Report {ReportId} dismissed by {ModeratorId}: {Reason}",
            reportId, moderatorId, reason);
    }

    /// <summary>
    /// Get report counts by status
    /// </summary>
    public async Task<Dictionary<string, int>> GetReportCountsByStatusAsync(
        CancellationToken cancellationToken = default)
    {
        // Only non-deleted reports are counted, grouped by status.
        var counts = await _dbContext.PlayerReports
            .Where(r => r.DeletedAt == null)
            .GroupBy(r => r.Status)
            .Select(g => new { Status = g.Key.ToString(), Count = g.Count() })
            .ToListAsync(cancellationToken);

        // The dictionary keys are enum names such as "Pending"; a status with no reports is absent
        // from the dictionary rather than mapped to zero.
        return counts.ToDictionary(x => x.Status, x => x.Count);
    }

    /// <summary>
    /// The comparison ignores case through ToLower, so "Critical" maps to "Immediate", and any
    /// string not listed, such as "Minor", maps to "Normal".
    /// </summary>
    private static string MapSeverityToPriority(string severity)
    {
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
