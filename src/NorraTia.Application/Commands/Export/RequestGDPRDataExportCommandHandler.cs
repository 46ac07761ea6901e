/*
 * Queues a GDPR data export job for an organization. If a GDPR export for that organization is
 * already pending or processing, it returns that job instead of creating another. Otherwise it
 * counts the organization's rolling stock, and its photos when requested, optionally including
 * soft-deleted rows, to estimate hours. The new job is then added and saved. The result carries
 * the job id, the estimate and a message naming the email address. A missing organization gives a
 * failure Result. Exceptions are logged and answered with a generic message.
 */
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.ComponentModel.DataAnnotations;

namespace NorraTia.Application.Commands.Export;

/// <summary>
/// Request a GDPR data export for an organization
/// Creates an export job for the request
/// </summary>
public class RequestGDPRDataExportCommand : ICommand<Result<RequestGDPRDataExportResult>>
{
    public Guid OrganizationId { get; set; }
    public Guid UserId { get; set; }
    
    /// <summary>
    /// These attributes take effect only where DataAnnotations validation is run on the command.
    /// The handler passes UserEmail to ExportJob.Create without checking it.
    /// </summary>
    [Required(ErrorMessage = "Email address is required")]
    [EmailAddress(ErrorMessage = "Invalid email address format")]
    public string UserEmail { get; set; } = string.Empty;
    
    /// <summary>
    /// The handler passes Format unchanged to ExportJob.Create and does not check it against the
    /// listed values.
    /// </summary>
    public string Format { get; set; } = "json"; // json, excel, csv
    public bool IncludePhotos { get; set; } = false; // Large files, separate export
    /// <summary>
    /// In this handler, IncludePhotos and IncludeDeleted only shape the counts, the time estimate
    /// and the log entry. ExportJob.Create receives neither.
    /// </summary>
    public bool IncludeDeleted { get; set; } // Include soft-deleted records
}

public class RequestGDPRDataExportResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public Guid? JobId { get; set; }
    public int EstimatedHours { get; set; }
    /// <summary>
    /// This handler never sets ErrorMessage; failures come back through the Result failure path
    /// instead.
    /// </summary>
    public string? ErrorMessage { get; set; }
}

public class RequestGDPRDataExportCommandHandler :
    ICommandHandler<RequestGDPRDataExportCommand, Result<RequestGDPRDataExportResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<RequestGDPRDataExportCommandHandler> _logger;

    public RequestGDPRDataExportCommandHandler(
        IApplicationDbContext context,
        ILogger<RequestGDPRDataExportCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<Result<RequestGDPRDataExportResult>> HandleAsync(
        RequestGDPRDataExportCommand command,
        CancellationToken cancellationToken)
    {
        try
        {
            // Verify organization exists
            var organization = await _context.Organizations
                .FirstOrDefaultAsync(o => o.Id == command.OrganizationId && o.DeletedAt == null, cancellationToken);
            
            if (organization == null)
            {
                return Result<RequestGDPRDataExportResult>.Failure("Organization not found");
            }

            // Check for existing pending/processing export job
            var existingJob = await _context.ExportJobs
                .Where(j => j.OrganizationId == command.OrganizationId 
                    && j.Type == ExportType.GdprDataExport
                    && (j.State == ExportJobState.Pending || j.State == ExportJobState.Processing)
                    && j.DeletedAt == null)
                .FirstOrDefaultAsync(cancellationToken);

            // Repeat requests while a job is running get the same job id and a success, not a
            // failure. The estimate is reported as the 24-hour cap rather than recomputed.
            if (existingJob != null)
            {
                return Result<RequestGDPRDataExportResult>.Success(new RequestGDPRDataExportResult
                {
                    Success = true,
                    JobId = existingJob.Id,
                    EstimatedHours = 24,
                    Message = "An export is already in progress. You will receive an email when it's ready."
                });
            }

            // Estimate processing time and record counts
            var inventoryCount = await _context.RollingStocks
                .CountAsync(r => r.OrganizationId == command.OrganizationId 
                    && (command.IncludeDeleted || r.DeletedAt == null), cancellationToken);
            
            // When photos are not requested, no photo query runs and the count is 0, which also
            // adds nothing to the estimate.
            var photoCount = command.IncludePhotos 
                ? await _context.Photos
                    .CountAsync(p => p.OrganizationId == command.OrganizationId 
                        && (command.IncludeDeleted || p.DeletedAt == null), cancellationToken)
                : 0;
            
            var estimatedHours = EstimateCompletionTime(inventoryCount, photoCount, command.IncludePhotos);

            // Create new export job
            var jobId = Guid.NewGuid();
            // The id is created here and passed in, so the value logged and returned is the same
            // one given to the job.
            var exportJob = ExportJob.Create(
                id: jobId,
                organizationId: command.OrganizationId,
                type: ExportType.GdprDataExport,
                userEmail: command.UserEmail,
                format: command.Format);

            _context.ExportJobs.Add(exportJob);
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "GDPR data export requested for organization {OrganizationId}, JobId: {JobId}, " +
                "Format: {Format}, IncludePhotos: {IncludePhotos}, IncludeDeleted: {IncludeDeleted}, " +
                "EstimatedItems: {ItemCount}",
                command.OrganizationId, jobId, command.Format, command.IncludePhotos, 
                command.IncludeDeleted, inventoryCount + photoCount);

            return Result<RequestGDPRDataExportResult>.Success(new RequestGDPRDataExportResult
            {
                Success = true,
                JobId = jobId,
                EstimatedHours = estimatedHours,
                Message = $"Export request submitted successfully. You will receive an email at {command.UserEmail} within {estimatedHours} hours with a download link."
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error requesting GDPR data export for organization {OrganizationId}", command.OrganizationId);
            // The caller sees only this generic text; the exception details go only to the log
            // entry above.
            return Result<RequestGDPRDataExportResult>.Failure(
                "Failed to request export. Please try again or contact support.");
        }
    }

    /// <summary>
    /// Estimate job completion time based on data volume
    /// </summary>
    private static int EstimateCompletionTime(int inventoryCount, int photoCount, bool includePhotos)
    {
        var hours = 1; // Base processing time
        
        // Add time for large inventory (1 hour per 5000 items)
        if (inventoryCount > 1000)
        {
            // Integer division applies here: 1001 to 4999 items add 1 hour, 5000 to 9999 add 2,
            // and 1000 or fewer add nothing.
            hours += (inventoryCount / 5000) + 1;
        }

        // Add time for photos if included (additional hours for large photo sets)
        if (includePhotos && photoCount > 0)
        {
            // Photos add 2 hours plus one per full 100, so 350 photos add 3 + 2 = 5.
            hours += (photoCount / 100) + 2;
        }

        // For example, 12000 items and 350 photos give 1 + (2 + 1) + (3 + 2) = 9 hours. 2500
        // photos alone give 1 + 25 + 2 = 28, which is capped to 24.
        return Math.Min(hours, 24); // Cap at 24 hours
    }
}
