/*
 * Records a report by one user against another user, a piece of content, or both, stores it, and
 * returns the new report's ID in a ReportUserResult. The only guard in the handler is that at
 * least one target ID is present; reason, details and content type go to UserReport.Create as
 * given. Nothing checks for an earlier report, so repeating a report creates a new row each time.
 */
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Moderation;

public class ReportUserCommand : ICommand<ReportUserResult>
{
    public Guid ReportingUserId { get; set; }
    public Guid? ReportedUserId { get; set; }
    public Guid? ReportedContentId { get; set; }
    public string? ReportedContentType { get; set; }
    public string Reason { get; set; } = string.Empty;
    public string? Details { get; set; }
}

public class ReportUserResult
{
    public bool Success { get; set; }
    public Guid ReportId { get; set; }
    public string? ErrorMessage { get; set; }
}

public class ReportUserCommandHandler : ICommandHandler<ReportUserCommand, ReportUserResult>
{
    private readonly IApplicationDbContext _context;

    public ReportUserCommandHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<ReportUserResult> HandleAsync(ReportUserCommand command, CancellationToken cancellationToken = default)
    {
        // Validate that either user or content is reported
        if (command.ReportedUserId == null && command.ReportedContentId == null)
        {
            // For example, a command with only a ReportedContentType but neither ID is rejected
            // here and nothing is saved.
            return new ReportUserResult { Success = false, ErrorMessage = "Must report either a user or content" };
        }

        // Arguments go reporter, reason, details, then the optional targets, which differs from
        // the property order on the command.
        var report = UserReport.Create(
            command.ReportingUserId,
            command.Reason,
            command.Details,
            command.ReportedUserId,
            command.ReportedContentId,
            command.ReportedContentType);

        await _context.UserReports.AddAsync(report, cancellationToken);
        await _context.SaveChangesAsync(cancellationToken);

        return new ReportUserResult { Success = true, ReportId = report.Id };
    }
}
