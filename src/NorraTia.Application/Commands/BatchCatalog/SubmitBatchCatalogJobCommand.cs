/*
 * Submits a batch catalog job by moving it into processing status and returns the job as a
 * BatchCatalogJobDto inside a Result. The organization comes from the tenant service, not from the
 * command, so only jobs of the current tenant that are not soft-deleted can be found. Status
 * checks run before any change. A job already processing returns success unchanged and without
 * saving; completed, cancelled and failed jobs are refused, and so is a job with no items.
 * Otherwise StartProcessing runs, the change is saved, and the DTO is built from the updated
 * entity. Any exception becomes a failure Result.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.BatchCatalog;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.Application.Commands.BatchCatalog;

/// <summary>
/// Command to submit a batch catalog job for AI processing
/// </summary>
public class SubmitBatchCatalogJobCommand : ICommand<Result<BatchCatalogJobDto>>
{
    /// <summary>
    /// Only the job id travels with the command; the handler resolves the organization itself.
    /// </summary>
    public Guid JobId { get; set; }

    /// <summary>
    /// Leaves JobId at Guid.Empty until it is assigned.
    /// </summary>
    public SubmitBatchCatalogJobCommand()
    {
    }

    public SubmitBatchCatalogJobCommand(Guid jobId)
    {
        JobId = jobId;
    }
}

/// <summary>
/// Handler for SubmitBatchCatalogJobCommand
/// Marks the job as ready for background processing
/// </summary>
public class SubmitBatchCatalogJobCommandHandler
    : ICommandHandler<SubmitBatchCatalogJobCommand, Result<BatchCatalogJobDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<SubmitBatchCatalogJobCommandHandler> _logger;

    public SubmitBatchCatalogJobCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<SubmitBatchCatalogJobCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<Result<BatchCatalogJobDto>> HandleAsync(
        SubmitBatchCatalogJobCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Guid.Empty here means no tenant was resolved, and the handler stops before any
            // query.
            var organizationId = _tenantService.GetCurrentTenantId();

            if (organizationId == Guid.Empty)
            {
                return Result<BatchCatalogJobDto>.Failure("No organization context available");
            }

            // Filtering by the tenant's organization makes another organization's job look the
            // same as a missing one.
            var job = await _context.BatchCatalogJobs
                .FirstOrDefaultAsync(j =>
                    j.Id == command.JobId &&
                    j.OrganizationId == organizationId &&
                    j.DeletedAt == null,
                    cancellationToken);

            if (job == null)
            {
                return Result<BatchCatalogJobDto>.Failure("Batch catalog job not found");
            }

            // Validate job can be submitted
            if (job.Status == BatchCatalogStatus.Processing)
            {
                _logger.LogInformation("Job {JobId} is already processing", job.Id);
                // Resubmitting a running job counts as success: it returns the current state
                // without calling StartProcessing or saving, so repeated submits do not restart
                // it.
                return Result<BatchCatalogJobDto>.Success(MapToDto(job));
            }

            if (job.Status == BatchCatalogStatus.Completed)
            {
                return Result<BatchCatalogJobDto>.Failure("Job has already been completed");
            }

            if (job.Status == BatchCatalogStatus.Cancelled)
            {
                return Result<BatchCatalogJobDto>.Failure("Job has been cancelled");
            }

            if (job.Status == BatchCatalogStatus.Failed)
            {
                return Result<BatchCatalogJobDto>.Failure("Job has failed and cannot be resubmitted");
            }

            // This check runs after the status tests, so a completed job with zero items reports
            // the "already completed" message.
            if (job.TotalItems == 0)
            {
                return Result<BatchCatalogJobDto>.Failure("Cannot submit a job with no items");
            }

            // Mark job as processing
            job.StartProcessing();

            // Saves the status change made by StartProcessing; the handler changes nothing else on
            // the job.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Submitted batch catalog job {JobId} with {TotalItems} items for AI processing",
                job.Id, job.TotalItems);

            return Result<BatchCatalogJobDto>.Success(MapToDto(job));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to submit batch catalog job {JobId}", command.JobId);
            // Every exception, database errors included, is reported as a failure Result whose
            // text starts with "An error occurred:".
            return Result<BatchCatalogJobDto>.Failure($"An error occurred: {ex.Message}");
        }
    }

    /// <summary>
    /// Copies fields one to one, except ProgressPercent and SuccessRate. Those are computed by the
    /// entity's CalculateProgress and CalculateSuccessRate at mapping time, so after a submit they
    /// reflect the state set by StartProcessing.
    /// </summary>
    private static BatchCatalogJobDto MapToDto(NorraTia.Domain.Entities.BatchCatalogJob job)
    {
        return new BatchCatalogJobDto
        {
            Id = job.Id,
            OrganizationId = job.OrganizationId,
            Name = job.Name,
            Mode = job.Mode,
            Status = job.Status,
            TotalItems = job.TotalItems,
            ProcessedItems = job.ProcessedItems,
            FailedItems = job.FailedItems,
            PendingItems = job.PendingItems,
            ProgressPercent = job.CalculateProgress(),
            SuccessRate = job.CalculateSuccessRate(),
            StartedAt = job.StartedAt,
            CompletedAt = job.CompletedAt,
            TotalCost = job.TotalCost,
            IdentificationSystemHint = job.IdentificationSystemHint,
            CountryCodeHint = job.CountryCodeHint,
            ErrorMessage = job.ErrorMessage,
            CreatedAt = job.CreatedAt
        };
    }
}
