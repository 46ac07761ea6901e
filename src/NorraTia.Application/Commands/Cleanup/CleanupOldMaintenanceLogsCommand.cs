/*
 * Deletes completed maintenance records whose completion date is older than a retention window
 * measured in years, across all tenants. The handler computes the cutoff, loads every Completed
 * record with a non-null CompletedDate before it, and removes them all with one RemoveRange and
 * one save. When nothing matches, it skips the save entirely. Any exception turns the result into
 * a failure carrying the exception text.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Cleanup;

/// <summary>
/// Command to cleanup completed maintenance records older than retention period
/// </summary>
public class CleanupOldMaintenanceLogsCommand : ICommand<CleanupOldMaintenanceLogsResult>
{
    /// <summary>
    /// Years to retain completed maintenance records (default: 2 years)
    /// </summary>
    public int RetentionYears { get; set; } = 2;
}

/// <summary>
/// Result of the cleanup operation
/// </summary>
public class CleanupOldMaintenanceLogsResult
{
    public bool Success { get; set; }
    public int LogsDeleted { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for cleaning up old maintenance logs
/// </summary>
public class CleanupOldMaintenanceLogsCommandHandler : ICommandHandler<CleanupOldMaintenanceLogsCommand, CleanupOldMaintenanceLogsResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<CleanupOldMaintenanceLogsCommandHandler> _logger;

    public CleanupOldMaintenanceLogsCommandHandler(
        IApplicationDbContext context,
        ILogger<CleanupOldMaintenanceLogsCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<CleanupOldMaintenanceLogsResult> HandleAsync(CleanupOldMaintenanceLogsCommand command, CancellationToken cancellationToken = default)
    {
        var result = new CleanupOldMaintenanceLogsResult { Success = true };

        try
        {
            // With the default of 2, a run on 10 March sets the cutoff to 10 March two years
            // earlier, and a record completed the day before that is deleted. AddYears maps 29
            // February to 28 February when the target year is not a leap year. A value of 0 puts
            // the cutoff at now, so every completed record with a past CompletedDate qualifies.
            _logger.LogInformation("Starting cleanup of old maintenance records (retention: {Years} years)", command.RetentionYears);

            // Calculate cutoff date
            var cutoffDate = DateTime.UtcNow.AddYears(-command.RetentionYears);

            // Find completed maintenance records older than retention period
            var oldRecords = await _context.MaintenanceRecords
                .IgnoreQueryFilters() // Process all tenants
                .Where(r => r.Status == MaintenanceStatus.Completed)
                .Where(r => r.CompletedDate != null && r.CompletedDate < cutoffDate)
                .ToListAsync(cancellationToken);

            // Records that are not Completed are never touched here, however old they are.
            _logger.LogInformation("Found {Count} old maintenance records to delete (before {CutoffDate})",
                oldRecords.Count, cutoffDate);

            // When the list is empty the save is skipped, and LogsDeleted keeps its default of 0.
            if (oldRecords.Any())
            {
                // Delete the records
                _context.MaintenanceRecords.RemoveRange(oldRecords);

                // Save changes
                await _context.SaveChangesAsync(cancellationToken);

                // The count is the number of records loaded and passed to RemoveRange, set only
                // after the save returns without throwing.
                result.LogsDeleted = oldRecords.Count;

                _logger.LogInformation("Deleted {Count} old maintenance records", result.LogsDeleted);
            }
            else
            {
                _logger.LogInformation("No old maintenance records found");
            }

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error cleaning up old maintenance records");
            // If the save throws, LogsDeleted stays 0 and Success becomes false. Because
            // everything goes through one save, a failure leaves none of the records removed.
            result.Success = false;
            result.ErrorMessage = ex.Message;
            return result;
        }
    }
}
