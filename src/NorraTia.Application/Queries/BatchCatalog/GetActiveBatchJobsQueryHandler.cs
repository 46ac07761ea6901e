/*
 * Answers the active-jobs query for the current tenant. It builds an EF Core query of queued,
 * processing and partially completed jobs, optionally concatenates jobs created or completed
 * within the look-back window, and loads the distinct set. When item counts are requested and jobs
 * were found, two grouped queries count items per job. The counts are then copied onto DTOs built
 * by MapJobToDto, and jobs with no matching items keep the DTO's default counts.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.BatchCatalog;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.BatchCatalog;

public class GetActiveBatchJobsQueryHandler : IQueryHandler<GetActiveBatchJobsQuery, Result<List<BatchCatalogJobDto>>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetActiveBatchJobsQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<List<BatchCatalogJobDto>>> HandleAsync(GetActiveBatchJobsQuery query, CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();
        
        // A null Mode makes the mode condition true, so jobs of every mode pass. Each branch is
        // capped separately at MaxResults, so with the default of 20 the combined list can hold up
        // to 40 jobs before Distinct runs.
        var jobQuery = _context.BatchCatalogJobs
            .Where(j => j.OrganizationId == organizationId)
            .Where(j => !query.Mode.HasValue || j.Mode == query.Mode)
            .Where(j => j.Status == BatchCatalogStatus.Queued || 
                        j.Status == BatchCatalogStatus.Processing ||
                        j.Status == BatchCatalogStatus.PartiallyCompleted)
            .OrderByDescending(j => j.CreatedAt)
            .Take(query.MaxResults);

        // Add recent completed if requested
        if (query.IncludeCompletedWithinHours > 0)
        {
            // With IncludeCompletedWithinHours = 24, a job whose CreatedAt or CompletedAt falls
            // within 24 hours before UtcNow qualifies, whatever its status.
            var cutoff = DateTime.UtcNow.AddHours(-query.IncludeCompletedWithinHours);
            jobQuery = (IOrderedQueryable<BatchCatalogJob>)jobQuery
                .Concat(_context.BatchCatalogJobs
                    .Where(j => j.OrganizationId == organizationId)
                    .Where(j => !query.Mode.HasValue || j.Mode == query.Mode)
                    .Where(j => j.CreatedAt >= cutoff || j.CompletedAt >= cutoff)
                    .OrderByDescending(j => j.CreatedAt)
                    .Take(query.MaxResults));
        }

        // Distinct drops jobs returned by both branches, so a processing job created inside the
        // window appears once.
        var jobs = await jobQuery.Distinct().ToListAsync(cancellationToken);
        
        // Get item counts
        var completedCounts = new Dictionary<Guid, int>();
        var previewCounts = new Dictionary<Guid, int>();
        
        var jobIds = jobs.Select(j => j.Id).ToList();
        
        // When the flag is off or no jobs were loaded, both dictionaries stay empty and no DTO
        // count is set.
        if (query.IncludeItemCounts && jobIds.Count > 0)
        {
            // Items in preview, confirmed or agent-completed status all count as completed, so
            // CompletedItems includes the items counted in previewCounts below.
            completedCounts = await _context.BatchCatalogItems
                .Where(i => jobIds.Contains(i.BatchCatalogJobId))
                .Where(i => i.Status == BatchCatalogItemStatus.PreviewCreated || 
                            i.Status == BatchCatalogItemStatus.Confirmed ||
                            i.Status == BatchCatalogItemStatus.AgentCompleted)
                .GroupBy(i => i.BatchCatalogJobId)
                .Select(x => new { JobId = x.Key, Count = x.Count() })
                .ToDictionaryAsync(x => x.JobId, x => x.Count, cancellationToken);
                
            previewCounts = await _context.BatchCatalogItems
                .Where(i => jobIds.Contains(i.BatchCatalogJobId))
                .Where(i => i.Status == BatchCatalogItemStatus.PreviewCreated)
                .GroupBy(i => i.BatchCatalogJobId)
                .Select(x => new { JobId = x.Key, Count = x.Count() })
                .ToDictionaryAsync(x => x.JobId, x => x.Count, cancellationToken);
        }

        var dtos = jobs.Select(MapJobToDto).ToList();
        
        // Apply counts
        foreach (var dto in dtos)
        {
            // A job with no items in the counted statuses is absent from the grouped result and
            // keeps its DTO default.
            if (completedCounts.TryGetValue(dto.Id, out var cc)) 
                dto.CompletedItems = cc;
            if (previewCounts.TryGetValue(dto.Id, out var pc)) 
                dto.PreviewItemsCount = pc;
        }

        return Result<List<BatchCatalogJobDto>>.Success(dtos);
    }
    
    /// <summary>
    /// Copies the job's fields and takes progress and success rate from the entity's own
    /// calculation methods.
    /// </summary>
    private static BatchCatalogJobDto MapJobToDto(BatchCatalogJob job)
    {
        return new BatchCatalogJobDto
        {
            Id = job.Id,
            PublicId = job.PublicId,
            OrganizationId = job.OrganizationId,
            Mode = job.Mode,
            Status = job.Status,
            Name = job.Name,
            TotalItems = job.TotalItems,
            ProcessedItems = job.ProcessedItems,
            FailedItems = job.FailedItems,
            PendingItems = job.PendingItems,
            ProgressPercent = job.CalculateProgress(),
            SuccessRate = job.CalculateSuccessRate(),
            CreatedAt = job.CreatedAt,
            StartedAt = job.StartedAt,
            CompletedAt = job.CompletedAt,
            TotalCost = job.TotalCost,
            IdentificationSystemHint = job.IdentificationSystemHint,
            CountryCodeHint = job.CountryCodeHint,
            ErrorMessage = job.ErrorMessage
        };
    }
}
