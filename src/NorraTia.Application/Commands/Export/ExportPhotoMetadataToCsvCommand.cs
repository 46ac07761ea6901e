/*
 * Produces a CSV of photo metadata for an organization, either as bytes in the response or as a
 * queued job. The export can be narrowed to the photos whose EntityId matches one inventory item.
 * Checks run in order: membership of the requesting user, the plan's export permission, then a
 * count of matching non-deleted photos. A count at or under the threshold sends the organization
 * and item id to the CSV service for immediate bytes, and a larger count queues a job through the
 * same service. A plan denial comes back as Success with QuotaExceeded set, while errors and
 * exceptions come back as Failure results.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Export;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Commands.Export;

/// <summary>
/// Command to export photo metadata to CSV
/// </summary>
public class ExportPhotoMetadataToCsvCommand : ICommand<Result<ExportPhotoMetadataToCsvResult>>, ITrackedCommand
{
    public Guid OrganizationId { get; set; }
    public Guid RequestingUserId { get; set; }
    public string UserEmail { get; set; } = string.Empty;
    /// <summary>
    /// Optional filter. When set, the count and the in-request export are limited to photos whose
    /// EntityId equals this id.
    /// </summary>
    public Guid? InventoryItemId { get; set; }

    /// <summary>
    /// Fixed operation code for this command, exposed through ITrackedCommand.
    /// </summary>
    public string OperationCode => "EXP_PHOTO_META";
}

/// <summary>
/// Handler for ExportPhotoMetadataToCsvCommand
/// </summary>
public class ExportPhotoMetadataToCsvCommandHandler : ICommandHandler<ExportPhotoMetadataToCsvCommand, Result<ExportPhotoMetadataToCsvResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICsvExportService _csvExportService;
    private readonly ISubscriptionEnforcementService _subscriptionEnforcement;
    private readonly ILogger<ExportPhotoMetadataToCsvCommandHandler> _logger;

    /// <summary>
    /// Inclusive limit: a count of 100,000 photos is exported in the request, while 100,001 is
    /// queued.
    /// </summary>
    private const int ASYNC_THRESHOLD = 100_000;

    public ExportPhotoMetadataToCsvCommandHandler(
        IApplicationDbContext context,
        ICsvExportService csvExportService,
        ISubscriptionEnforcementService subscriptionEnforcement,
        ILogger<ExportPhotoMetadataToCsvCommandHandler> logger)
    {
        _context = context;
        _csvExportService = csvExportService;
        _subscriptionEnforcement = subscriptionEnforcement;
        _logger = logger;
    }

    public async Task<Result<ExportPhotoMetadataToCsvResult>> HandleAsync(
        ExportPhotoMetadataToCsvCommand command,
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
                return Result<ExportPhotoMetadataToCsvResult>.Failure("You are not a member of this organization.");
            }

            // ── Tier enforcement ───────────────────────────────────────────
            var exportResult = await _subscriptionEnforcement.CanExportDataAsync(command.OrganizationId, cancellationToken);
            // Denial is reported as Success with QuotaExceeded, so IsSuccess alone does not mean a
            // file was produced; callers must also read QuotaExceeded and ErrorMessage.
            if (!exportResult.IsAllowed)
            {
                _logger.LogWarning("Export photo metadata denied for organization {OrganizationId}: {DenialReason}",
                    command.OrganizationId, exportResult.DenialReason);
                return Result<ExportPhotoMetadataToCsvResult>.Success(new ExportPhotoMetadataToCsvResult
                {
                    IsAsync = false,
                    QuotaExceeded = true,
                    ErrorMessage = exportResult.DenialReason ?? "You cannot export data on your current plan.",
                    SuggestedUpgradeTier = exportResult.SuggestedUpgradeTier
                });
            }
            // ──────────────────────────────────────────────────────────────

            // Count photos to determine if async processing is needed
            var photoQuery = _context.Photos
                .Where(p => p.OrganizationId == command.OrganizationId && p.DeletedAt == null);
            
            // The item filter is added only when a value is given, so a null id counts every
            // non-deleted photo of the organization.
            if (command.InventoryItemId.HasValue)
            {
                photoQuery = photoQuery.Where(p => p.EntityId == command.InventoryItemId.Value);
            }

            // Example: 120,000 organization photos with 40 for the chosen item gives a count of
            // 40, which stays on the synchronous path.
            var recordCount = await photoQuery.CountAsync(cancellationToken);

            _logger.LogInformation(
                "Export photos request for org {OrgId}: {Count} records",
                command.OrganizationId, recordCount);

            // Small exports: process synchronously
            if (recordCount <= ASYNC_THRESHOLD)
            {
                // The item id, null or not, is passed to this call next to the organization id.
                // The queue call below receives the organization id and email only.
                var result = await _csvExportService.ExportPhotoMetadataToCsvAsync(
                    command.OrganizationId, 
                    command.InventoryItemId,
                    cancellationToken);

                if (!result.IsSuccess)
                {
                    return Result<ExportPhotoMetadataToCsvResult>.Failure(result.Error ?? "Export failed.");
                }

                // On this path IsAsync is false and CsvBytes holds the service output; JobId stays
                // unset.
                return Result<ExportPhotoMetadataToCsvResult>.Success(new ExportPhotoMetadataToCsvResult
                {
                    IsAsync = false,
                    CsvBytes = result.Value
                });
            }

            // Large exports: queue as background job
            var jobResult = await _csvExportService.QueueLargePhotoExportAsync(
                command.OrganizationId,
                command.UserEmail,
                cancellationToken);

            if (!jobResult.IsSuccess)
            {
                return Result<ExportPhotoMetadataToCsvResult>.Failure(jobResult.Error ?? "Failed to queue export.");
            }

            // IsAsync is true with the queued job id, and CsvBytes stays unset.
            return Result<ExportPhotoMetadataToCsvResult>.Success(new ExportPhotoMetadataToCsvResult
            {
                IsAsync = true,
                JobId = jobResult.Value
            });
        }
        catch (Exception ex)
        {
            // Any exception, cancellation included, is logged with the organization id and
            // returned as a Failure carrying the exception message.
            _logger.LogError(ex, 
                "Error handling export photos command for org {OrgId}",
                command.OrganizationId);

            return Result<ExportPhotoMetadataToCsvResult>.Failure(
                $"Export failed: {ex.Message}");
        }
    }
}
