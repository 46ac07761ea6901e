using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Feedback;

/// <summary>
/// Command to add "Me Too" vote to a bug report
/// </summary>
public class AddMeTooCommand : ICommand<AddMeTooResult>
{
    /// <summary>
    /// ID of the bug report
    /// </summary>
    public Guid BugReportId { get; set; }

    /// <summary>
    /// ID of the voting user
    /// </summary>
    public Guid UserId { get; set; }

    /// <summary>
    /// Organization ID
    /// </summary>
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// Optional description of how this bug impacts their work
    /// </summary>
    public string? ImpactDescription { get; set; }
}

/// <summary>
/// Result of adding a "Me Too" vote
/// </summary>
public class AddMeTooResult
{
    /// <summary>
    /// Whether the vote was added successfully
    /// </summary>
    public bool IsSuccess { get; set; }

    /// <summary>
    /// Error message if failed
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Updated "Me Too" count
    /// </summary>
    public int NewMeTooCount { get; set; }

    /// <summary>
    /// Whether the user already voted (returned true if duplicate)
    /// </summary>
    public bool AlreadyVoted { get; set; }
}

/// <summary>
/// Handler for AddMeTooCommand
/// </summary>
public class AddMeTooCommandHandler : ICommandHandler<AddMeTooCommand, AddMeTooResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<AddMeTooCommandHandler> _logger;

    public AddMeTooCommandHandler(
        IApplicationDbContext context,
        ILogger<AddMeTooCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// One vote per user per bug report. A repeat vote succeeds without writing anything, so
    /// callers can treat retries as harmless.
    /// </summary>
    public async Task<AddMeTooResult> HandleAsync(AddMeTooCommand command, CancellationToken cancellationToken)
    {
        try
        {
            // Get bug report
            var bugReport = await _context.BugReports
                .FirstOrDefaultAsync(b => b.Id == command.BugReportId && b.DeletedAt == null, cancellationToken);

            // Soft-deleted bug reports count as not found.
            if (bugReport == null)
            {
                return new AddMeTooResult
                {
                    IsSuccess = false,
                    ErrorMessage = "Bug report not found"
                };
            }

            // Check if user already voted
            var existingVote = await _context.BugReportVotes
                .FirstOrDefaultAsync(v => v.BugReportId == command.BugReportId && v.UserId == command.UserId && v.DeletedAt == null, cancellationToken);

            // A duplicate is reported as success with AlreadyVoted set, and the count is returned
            // unchanged. Only a vote that is not soft-deleted counts as existing.
            if (existingVote != null)
            {
                return new AddMeTooResult
                {
                    IsSuccess = true,
                    AlreadyVoted = true,
                    NewMeTooCount = bugReport.MeTooCount
                };
            }

            // Create vote
            var vote = BugReportVote.Create(
                command.BugReportId,
                command.UserId,
                command.OrganizationId,
                command.ImpactDescription
            );

            // The vote row and the incremented MeTooCount are saved together by the single
            // SaveChangesAsync below.
            _context.BugReportVotes.Add(vote);

            // Update bug report "Me Too" count
            bugReport.IncrementMeTooCount();

            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "User {UserId} added 'Me Too' to bug report {BugReportId}",
                command.UserId, command.BugReportId
            );

            // AlreadyVoted stays false here, which separates a new vote from the duplicate path
            // above.
            return new AddMeTooResult
            {
                IsSuccess = true,
                NewMeTooCount = bugReport.MeTooCount
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error adding 'Me Too' to bug report {BugReportId}", command.BugReportId);
            // The exception detail is logged only. Callers see this fixed message.
            return new AddMeTooResult
            {
                IsSuccess = false,
                ErrorMessage = "An error occurred while adding your vote"
            };
        }
    }
}
