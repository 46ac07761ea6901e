/*
 * Produces a CSV export of an organization's non-deleted rolling stock, either as bytes returned
 * at once or as a queued background job. The handler runs its checks in a fixed order: membership
 * of the requesting user, then the plan's export permission, then a row count that picks the path.
 * At or under the threshold it asks the CSV service for the file; above it, it asks the same
 * service to queue a job and returns the job id. Exceptions from any step are logged and turned
 * into a Failure result.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Export;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Commands.Export;

/// <summary>
/// Command to export rolling stock inventory to CSV
/// Enforces async threshold (100,000 records) for large exports
/// </summary>
public class ExportInventoryToCsvCommand : ICommand<Result<ExportInventoryToCsvResult>>, ITrackedCommand
{
    public Guid OrganizationId { get; set; }
    public Guid RequestingUserId { get; set; }
    public string UserEmail { get; set; } = string.Empty;

    /// <summary>
    /// Fixed operation code exposed through ITrackedCommand for this command.
    /// </summary>
    public string OperationCode => "EXP_CSV";
}

/// <summary>
/// Handler for ExportInventoryToCsvCommand
/// </summary>
public class ExportInventoryToCsvCommandHandler : ICommandHandler<ExportInventoryToCsvCommand, Result<ExportInventoryToCsvResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICsvExportService _csvExportService;
    private readonly ISubscriptionEnforcementService _subscriptionEnforcement;
    private readonly ILogger<ExportInventoryToCsvCommandHandler> _logger;

    /// <summary>
    /// Record count above which the export is queued. The comparison below is inclusive: 100,000
    /// rows are exported in the request, while 100,001 rows are queued.
    /// </summary>
    private const int ASYNC_THRESHOLD = 100_000;

    public ExportInventoryToCsvCommandHandler(
        IApplicationDbContext context,
        ICsvExportService csvExportService,
        ISubscriptionEnforcementService subscriptionEnforcement,
        ILogger<ExportInventoryToCsvCommandHandler> logger)
    {
        _context = context;
        _csvExportService = csvExportService;
        _subscriptionEnforcement = subscriptionEnforcement;
        _logger = logger;
    }

    public async Task<Result<ExportInventoryToCsvResult>> HandleAsync(
        ExportInventoryToCsvCommand command,
        CancellationToken cancellationToken)
    {
        try
        {
            // Verify user is a member of the organization
            var isMember = await _context.OrganizationMemberships
                .AnyAsync(om => om.OrganizationId == command.OrganizationId 
                    && om.UserId == command.RequestingUserId 
                    && om.DeletedAt == null, cancellationToken);

            if (!isMember)
            {
                return Result<ExportInventoryToCsvResult>.Failure("You are not a member of this organization.");
            }

            // ── Tier enforcement ───────────────────────────────────────────
            var exportResult = await _subscriptionEnforcement.CanExportDataAsync(command.OrganizationId, cancellationToken);
            // A plan denial is returned as Success with QuotaExceeded set, not as Failure, so
            // IsSuccess alone does not mean a file was produced. A null DenialReason falls back to
            // a default message, and the suggested tier is passed through as given.
            if (!exportResult.IsAllowed)
            {
                _logger.LogWarning("Export data denied for organization {OrganizationId}: {DenialReason}",
                    command.OrganizationId, exportResult.DenialReason);
                return Result<ExportInventoryToCsvResult>.Success(new ExportInventoryToCsvResult
                {
                    IsAsync = false,
                    QuotaExceeded = true,
                    ErrorMessage = exportResult.DenialReason ?? "You cannot export data on your current plan.",
                    SuggestedUpgradeTier = exportResult.SuggestedUpgradeTier
                });
            }
            // ──────────────────────────────────────────────────────────────

            // Count records to determine if async processing is needed
            var recordCount = await _context.RollingStocks
                .Where(rs => rs.OrganizationId == command.OrganizationId && rs.DeletedAt == null)
                .CountAsync(cancellationToken);

            _logger.LogInformation(
                "Export inventory request for org {OrgId}: {Count} records",
                command.OrganizationId, recordCount);

            // Small exports: process synchronously
            if (recordCount <= ASYNC_THRESHOLD)
            {
                // The count only chooses the path. The CSV service receives just the organization
                // id, so the rows it writes come from its own read.
                var result = await _csvExportService.ExportInventoryToCsvAsync(
                    command.OrganizationId, 
                    cancellationToken);

                if (!result.IsSuccess)
                {
                    // A null Error from the service is replaced with a generic message, so this
                    // Failure always carries text.
                    return Result<ExportInventoryToCsvResult>.Failure(result.Error ?? "Export failed.");
                }

                return Result<ExportInventoryToCsvResult>.Success(new ExportInventoryToCsvResult
                {
                    IsAsync = false,
                    CsvBytes = result.Value
                });
            }

            // Large exports: queue as background job
            var jobResult = await _csvExportService.QueueLargeInventoryExportAsync(
                command.OrganizationId,
                command.UserEmail,
                cancellationToken);

            // UserEmail is handed to the service only when queuing; the in-request path does not
            // use it. A failed queue call becomes a Failure with the service error or a default
            // message.
            if (!jobResult.IsSuccess)
            {
                return Result<ExportInventoryToCsvResult>.Failure(jobResult.Error ?? "Failed to queue export.");
            }

            // On this path IsAsync is true and JobId holds the value from the queue call; CsvBytes
            // is not set, so callers pick the field by IsAsync.
            return Result<ExportInventoryToCsvResult>.Success(new ExportInventoryToCsvResult
            {
                IsAsync = true,
                JobId = jobResult.Value
            });
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation through the token, ends here and is returned
            // as a Failure whose text includes the exception message.
            _logger.LogError(ex, 
                "Error handling export inventory command for org {OrgId}",
                command.OrganizationId);

            return Result<ExportInventoryToCsvResult>.Failure(
                $"Export failed: {ex.Message}");
        }
    }
}
