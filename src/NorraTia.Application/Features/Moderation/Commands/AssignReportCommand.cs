/*
 * Assigns a player report to a moderator within the caller's organization, moves it to under
 * review, and can add a note. The handler gets the organization from the current user. It loads
 * the report only if it belongs to that organization and is not soft-deleted, and it refuses
 * closed reports. It then changes the tracked entity and persists everything with one save.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;
namespace NorraTia.Application.Features.Moderation.Commands;
public record AssignReportCommand : ICommand<Result<bool>>
{
    public Guid ReportId { get; init; }
    public Guid ModeratorId { get; init; }
    public string? Notes { get; init; }
}
public class AssignReportCommandHandler : ICommandHandler<AssignReportCommand, Result<bool>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<AssignReportCommandHandler> _logger;
    public AssignReportCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<AssignReportCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
    }
    public async Task<Result<bool>> HandleAsync(AssignReportCommand command, CancellationToken cancellationToken)
    {
        var organizationId = _currentUserService.OrganizationId;
        if (organizationId == Guid.Empty)
        {
            return Result<bool>.Failure("Organization context required");
        }
        // A report from another organization, or one with DeletedAt set, gets the same not-found
        // message as an unknown id, so ids outside the tenant are not told apart.
        var report = await _context.PlayerReports
            .FirstOrDefaultAsync(r => r.Id == command.ReportId
                && r.OrganizationId == organizationId
                && r.DeletedAt == null, cancellationToken);
        if (report is null)
        {
            return Result<bool>.Failure($"Report {command.ReportId} not found");
        }
        // Rejected reports are refused along with resolved ones under the same message. Any other
        // status passes, so an already assigned report is simply reassigned and the previous
        // moderator is replaced.
        if (report.Status == PlayerReportStatus.Resolved ||
            report.Status == PlayerReportStatus.Rejected)
        {
            return Result<bool>.Failure("Cannot assign a resolved report");
        }
        report.AssignedToModeratorId = command.ModeratorId;
        // AssignedAt and UpdatedAt come from separate DateTime.UtcNow reads, so they can differ by
        // a few ticks.
        report.AssignedAt = DateTime.UtcNow;
        report.Status = PlayerReportStatus.UnderReview;
        report.UpdatedAt = DateTime.UtcNow;
        // Notes are only ever appended. With existing "Checked logs" and new "Escalated", the
        // field becomes "Checked logs", a "---" line, then the current UTC time in the culture's
        // short "g" format followed by ": Escalated". The first note on an empty field is stored
        // without a timestamp.
        if (!string.IsNullOrEmpty(command.Notes))
        {
            report.ModeratorNotes = string.IsNullOrEmpty(report.ModeratorNotes)
                ? command.Notes
                : $"{report.ModeratorNotes}\n---\n{DateTime.UtcNow:g}: {command.Notes}";
        }
        await _context.SaveChangesAsync(cancellationToken);
        _logger.LogInformation(
            "Report {ReportId} assigned to moderator {ModeratorId}",
            command.ReportId, command.ModeratorId);
        return Result<bool>.Success(true);
    }
}
