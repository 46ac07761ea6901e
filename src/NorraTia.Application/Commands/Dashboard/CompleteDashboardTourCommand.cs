/*
 * Marks the dashboard spotlight tour as done for one user. The handler looks up that user's
 * UserPreference row, or creates and tracks a new one when none exists. It then lets the entity
 * record completion for the given tour version and saves. The result carries the completion time
 * read back from the entity. On any exception it returns a failure flag with the exception message
 * instead of throwing.
 */
using FluentValidation;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Commands.Dashboard;

/// <summary>
/// Command to mark the spotlight tour as completed for a user
/// </summary>
public class CompleteDashboardTourCommand : ICommand<CompleteDashboardTourResult>
{
    public Guid UserId { get; set; }
    /// <summary>
    /// This default is used when the caller does not set a version; the handler passes it to the
    /// entity and the log without checking it.
    /// </summary>
    public string TourVersion { get; set; } = "1.0";
}

/// <summary>
/// Result of marking the spotlight tour as completed
/// </summary>
public class CompleteDashboardTourResult
{
    public bool Success { get; set; }
    public DateTime? CompletedAt { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for CompleteDashboardTourCommand.
/// Records the timestamp on UserPreference.DashboardTourCompletedAt.
/// </summary>
public class CompleteDashboardTourCommandHandler : ICommandHandler<CompleteDashboardTourCommand, CompleteDashboardTourResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<CompleteDashboardTourCommandHandler> _logger;

    /// <summary>
    /// The parameter has the same name as the field, so the body needs this. to assign the field
    /// rather than the parameter to itself.
    /// </summary>
    public CompleteDashboardTourCommandHandler(IApplicationDbContext context, ILogger<CompleteDashboardTourCommandHandler> _logger)
    {
        _context = context;
        this._logger = _logger;
    }

    public async Task<CompleteDashboardTourResult> HandleAsync(CompleteDashboardTourCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            // Get or create user preference record
            var userPreference = await _context.UserPreferences
                .FirstOrDefaultAsync(x => x.UserId == command.UserId, cancellationToken);

            // This is the first completion for a user who has no preference row; the new entity is
            // added to the context, so the single SaveChangesAsync below inserts it together with
            // the completion change.
            if (userPreference == null)
            {
                userPreference = new UserPreference
                {
                    UserId = command.UserId,
                    CreatedAt = DateTime.UtcNow
                };
                await _context.UserPreferences.AddAsync(userPreference, cancellationToken);
            }

            // Record the tour as completed
            userPreference.CompleteDashboardTour(command.TourVersion);

            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Dashboard tour (v{TourVersion}) completed for user {UserId} at {CompletedAt}",
                command.TourVersion, command.UserId, userPreference.DashboardTourCompletedAt);

            // CompletedAt is read after saving, so it holds whatever CompleteDashboardTour left in
            // DashboardTourCompletedAt.
            return new CompleteDashboardTourResult
            {
                Success = true,
                CompletedAt = userPreference.DashboardTourCompletedAt
            };
        }
        catch (Exception ex)
        {
            // Every exception lands here, including cancellation of the token, and each one
            // becomes a failed result rather than an exception for the caller.
            _logger.LogError(ex, "Failed to complete dashboard tour for user {UserId}", command.UserId);
            return new CompleteDashboardTourResult
            {
                Success = false,
                ErrorMessage = $"Failed to complete dashboard tour: {ex.Message}"
            };
        }
    }
}
