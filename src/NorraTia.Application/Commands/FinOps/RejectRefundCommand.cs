/*
 * Rejects a pending refund request of the current organization on behalf of the signed-in user.
 * The handler finds the request by ID within the tenant and requires Pending status and non-blank
 * admin notes. It then calls Reject with the current user's ID as a string and saves. Failures are
 * returned as Success false rather than thrown.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.FinOps;

/// <summary>
/// Command to reject a pending refund request.
/// </summary>
public class RejectRefundCommand : ICommand<RejectRefundResult>
{
    public Guid RefundRequestId { get; set; }
    public string AdminNotes { get; set; } = string.Empty;
}

/// <summary>
/// Result of rejecting a refund request.
/// </summary>
public class RejectRefundResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for rejecting pending refund requests.
/// </summary>
public class RejectRefundCommandHandler : ICommandHandler<RejectRefundCommand, RejectRefundResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    /// <summary>
    /// Supplies the ID that is recorded as the rejecting admin.
    /// </summary>
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<RejectRefundCommandHandler> _logger;

    public RejectRefundCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ICurrentUserService currentUserService,
        ILogger<RejectRefundCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<RejectRefundResult> HandleAsync(
        RejectRefundCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new RejectRefundResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // Filtering on OrganizationId as well as Id makes a request from another organization
            // look the same as a missing or soft-deleted one.
            var refundRequest = await _context.RefundRequests
                .FirstOrDefaultAsync(r =>
                    r.Id == command.RefundRequestId &&
                    r.OrganizationId == tenantId.Value &&
                    r.DeletedAt == null,
                    cancellationToken);

            if (refundRequest is null)
            {
                return new RejectRefundResult
                {
                    Success = false,
                    ErrorMessage = "Refund request not found"
                };
            }

            if (refundRequest.Status != RefundStatus.Pending)
            {
                return new RejectRefundResult
                {
                    Success = false,
                    ErrorMessage = $"Cannot reject a refund request with status '{refundRequest.Status}'"
                };
            }

            // Notes are checked after status, so a request that is no longer Pending reports the
            // status error even when the notes are blank.
            if (string.IsNullOrWhiteSpace(command.AdminNotes))
            {
                return new RejectRefundResult
                {
                    Success = false,
                    ErrorMessage = "Admin notes are required when rejecting a refund"
                };
            }

            // The user ID is converted with ToString both for Reject and for the log entry below.
            var adminUserId = _currentUserService.UserId.ToString();
            refundRequest.Reject(adminUserId, command.AdminNotes);

            // No Add or Update is called; the save relies on the context tracking the request
            // loaded above.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Rejected refund request {RefundId} by admin {AdminUserId}",
                refundRequest.Id, adminUserId);

            return new RejectRefundResult
            {
                Success = true
            };
        }
        catch (Exception ex)
        {
            // Cancellation and any exception from the query, Reject or the save end here with a
            // generic message.
            _logger.LogError(ex,
                "Error rejecting refund {RefundId}",
                command.RefundRequestId);

            return new RejectRefundResult
            {
                Success = false,
                ErrorMessage = "An error occurred while rejecting the refund request"
            };
        }
    }
}
