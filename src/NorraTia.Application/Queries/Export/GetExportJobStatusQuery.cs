/*
 * Looks up one export job by id, ignoring soft-deleted rows, and returns its status only if the
 * requesting user has a live membership in the organization that owns the job. A missing job, a
 * failed membership check and any thrown exception all come back as a failed Result, not as an
 * exception. The success value copies the job's state, download link, completion time, error text
 * and record count.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Export;
using NorraTia.SharedKernel;
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Queries.Export;

public class GetExportJobStatusQuery : IQuery<Result<ExportJobStatus>>
{
    public Guid JobId { get; set; }
    public Guid RequestingUserId { get; set; }
}

public class GetExportJobStatusQueryHandler : IQueryHandler<GetExportJobStatusQuery, Result<ExportJobStatus>>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<GetExportJobStatusQueryHandler> _logger;

    public GetExportJobStatusQueryHandler(IApplicationDbContext context, ILogger<GetExportJobStatusQueryHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<Result<ExportJobStatus>> HandleAsync(GetExportJobStatusQuery query, CancellationToken cancellationToken)
    {
        try
        {
            var job = await _context.ExportJobs
                .Where(j => j.Id == query.JobId && j.DeletedAt == null)
                .FirstOrDefaultAsync(cancellationToken);

            // A soft-deleted job gives the same not-found failure as an id that never existed.
            if (job == null)
                return Result<ExportJobStatus>.Failure("Export job not found.");

            // The requesting user must be a member of the organization that owns the job
            var isAuthorized = await _context.OrganizationMemberships
                .AnyAsync(om => om.OrganizationId == job.OrganizationId && om.UserId == query.RequestingUserId && om.DeletedAt == null, cancellationToken);

            // The membership check runs only after the job is found, because it needs the job's
            // OrganizationId.
            if (!isAuthorized)
                return Result<ExportJobStatus>.Failure("You are not authorized to view this export job.");

            var status = new ExportJobStatus
            {
                JobId = job.Id,
                State = job.State,
                DownloadUrl = job.DownloadUrl,
                CompletedAt = job.CompletedAt,
                ErrorMessage = job.ErrorMessage,
                RecordCount = job.RecordCount
            };

            return Result<ExportJobStatus>.Success(status);
        }
        catch (Exception ex)
        {
            // Every exception is caught here, including cancellation, and the failure text carries
            // the exception's own message after the fixed prefix.
            _logger.LogError(ex, "Error fetching export job status for {JobId}", query.JobId);
            return Result<ExportJobStatus>.Failure("Failed to get status: " + ex.Message);
        }
    }
}
