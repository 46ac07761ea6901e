using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Moderation;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Moderation;

/// <summary>
/// Command to review (resolve or dismiss) a user-submitted report.
/// </summary>
public class ReviewReportCommand : ICommand<ReviewReportResult>
{
    /// <summary>
    /// Gets or sets the ID of the report to review.
    /// </summary>
    public Guid ReportId { get; set; }
    
    /// <summary>
    /// Gets or sets the action to take: "Resolve" or "Dismiss".
    /// </summary>
    public string Action { get; set; } = string.Empty;
    
    /// <summary>
    /// Gets or sets the ID of the reviewing Admin/Moderator.
    /// </summary>
    public Guid ReviewerId { get; set; }
    
    /// <summary>
    /// Gets or sets the action taken (e.g., "User Banned", "Content Removed", "No Action Needed").
    /// Required for Resolve action.
    /// </summary>
    public string? ActionTaken { get; set; }
    
    /// <summary>
    /// Gets or sets additional review notes/reasoning.
    /// </summary>
    public string? ReviewNotes { get; set; }
}

/// <summary>
/// Result of reviewing a report.
/// </summary>
public class ReviewReportResult
{
    /// <summary>
    /// Gets or sets whether the operation was successful.
    /// </summary>
    public bool Success { get; set; }
    
    /// <summary>
    /// Gets or sets an error message if the operation failed.
    /// </summary>
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for reviewing user reports (Admin/Moderator action).
/// </summary>
public class ReviewReportCommandHandler : ICommandHandler<ReviewReportCommand, ReviewReportResult>
{
    private readonly IApplicationDbContext _context;

    /// <summary>
    /// Initializes a new instance of the <see cref="ReviewReportCommandHandler"/> class.
    /// </summary>
    /// <param name="context">The database context.</param>
    public ReviewReportCommandHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    /// <inheritdoc/>
    public async Task<ReviewReportResult> HandleAsync(ReviewReportCommand command, CancellationToken cancellationToken = default)
    {
        // No filter on organization or reviewer appears here, so a report is found by its id
        // alone.
        var report = await _context.UserReports.FirstOrDefaultAsync(r => r.Id == command.ReportId, cancellationToken);
        
        if (report == null)
        {
            return new ReviewReportResult 
            { 
                Success = false, 
                ErrorMessage = "Report not found" 
            };
        }

        // Status is compared as exact, case-sensitive text, so only "Pending" and "UnderReview"
        // can be reviewed; any other value, including different casing, counts as already
        // processed.
        if (report.Status != "Pending" && report.Status != "UnderReview")
        {
            return new ReviewReportResult 
            { 
                Success = false, 
                ErrorMessage = "Report has already been processed" 
            };
        }

        // Action is lowercased before matching, so "Resolve", "RESOLVE" and "resolve" all take the
        // same branch; an empty Action falls through to the default error.
        switch (command.Action.ToLower())
        {
            case "resolve":
                // Whitespace-only text counts as missing, so "   " is refused here before Resolve
                // is called.
                if (string.IsNullOrWhiteSpace(command.ActionTaken))
                {
                    return new ReviewReportResult 
                    { 
                        Success = false, 
                        ErrorMessage = "Action taken is required when resolving" 
                    };
                }
                // ReviewerId is not passed to Resolve or Dismiss, so the reviewer is not recorded
                // by this handler.
                report.Resolve(command.ActionTaken, command.ReviewNotes);
                break;
                
            case "dismiss":
                report.Dismiss(command.ReviewNotes);
                break;
                
            default:
                return new ReviewReportResult 
                { 
                    Success = false, 
                    ErrorMessage = "Invalid action. Use 'Resolve' or 'Dismiss'" 
                };
        }

        // Changes are saved only after a valid branch; every early return leaves the report
        // untouched and saves nothing.
        await _context.SaveChangesAsync(cancellationToken);

        return new ReviewReportResult { Success = true };
    }
}
