/*
 * Approves a Pending or Reviewed refund request for the current organization and pays it back
 * through Stripe. The handler validates the tenant, the request, its status and the amount, then
 * calls the entity's Approve with the current user as reviewer. It then asks IStripeService for a
 * refund against the stored payment intent. A Stripe failure marks the request failed and saves
 * that state, while success marks it processed with the Stripe refund ID and saves. Exceptions
 * outside the Stripe call become a generic error result.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.FinOps;

// ==================== COMMAND ====================

/// <summary>
/// Command to approve a refund request and optionally process via Stripe.
/// </summary>
public class ApproveRefundCommand : ICommand<ApproveRefundResult>
{
    public Guid RefundRequestId { get; set; }
    /// <summary>
    /// Decimal amount that the handler multiplies by 100 and casts to long to get Stripe cents. The
    /// cast truncates, so 49.99 becomes 4999 and 10.005 becomes 1000. Zero or negative values are
    /// rejected.
    /// </summary>
    public decimal ApprovedAmount { get; set; }
    public string? AdminNotes { get; set; }
}

// ==================== RESULT ====================

/// <summary>
/// Result of approving a refund request.
/// </summary>
public class ApproveRefundResult
{
    public bool Success { get; set; }
    /// <summary>
    /// Set only on success, from the ID that IStripeService.CreateRefundAsync returned.
    /// </summary>
    public string? StripeRefundId { get; set; }
    public string? ErrorMessage { get; set; }
}

// ==================== HANDLER ====================

/// <summary>
/// Handler for approving a refund request and processing it via Stripe.
/// </summary>
public class ApproveRefundCommandHandler : ICommandHandler<ApproveRefundCommand, ApproveRefundResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ICurrentUserService _currentUserService;
    private readonly IStripeService _stripeService;
    private readonly ILogger<ApproveRefundCommandHandler> _logger;

    public ApproveRefundCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ICurrentUserService currentUserService,
        IStripeService stripeService,
        ILogger<ApproveRefundCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _currentUserService = currentUserService;
        _stripeService = stripeService;
        _logger = logger;
    }

    public async Task<ApproveRefundResult> HandleAsync(ApproveRefundCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            // Get current tenant
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new ApproveRefundResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // Get refund request
            var refundRequest = await _context.RefundRequests
                .FirstOrDefaultAsync(r => r.Id == command.RefundRequestId && r.OrganizationId == tenantId.Value && r.DeletedAt == null, cancellationToken);

            if (refundRequest == null)
            {
                return new ApproveRefundResult
                {
                    Success = false,
                    ErrorMessage = "Refund request not found"
                };
            }

            // Validate refund request status
            if (refundRequest.Status != Domain.Enums.RefundStatus.Pending &&
                refundRequest.Status != Domain.Enums.RefundStatus.Reviewed)
            {
                // Approval is allowed only from Pending or Reviewed; every other status is refused
                // before anything on the entity changes.
                return new ApproveRefundResult
                {
                    Success = false,
                    ErrorMessage = $"Cannot approve a refund request with status '{refundRequest.Status}'"
                };
            }

            // Validate approved amount
            if (command.ApprovedAmount <= 0)
            {
                // Checked after the status, so an invalid amount on a request in the wrong status
                // reports the status error first.
                return new ApproveRefundResult
                {
                    Success = false,
                    ErrorMessage = "Approved amount must be greater than zero"
                };
            }

            // Get current user ID as string
            var reviewedBy = _currentUserService.UserId.ToString();

            // Approve refund in domain layer
            refundRequest.Approve(command.ApprovedAmount, reviewedBy, command.AdminNotes);

            // Process refund via Stripe
            string? stripeRefundId;
            // Only the Stripe call and its preparation sit in this inner try, so a Stripe error is
            // recorded on the request, while errors before or after it fall through to the outer
            // catch.
            try
            {
                // The refund is issued against the stored payment intent, so a request without one
                // cannot be sent to Stripe.
                if (string.IsNullOrWhiteSpace(refundRequest.StripePaymentIntentId))
                {
                    return new ApproveRefundResult
                    {
                        Success = false,
                        ErrorMessage = "No Stripe payment intent ID available for refund processing"
                    };
                }

                // Convert refund amount to Stripe cents
                var refundAmountCents = (long)(command.ApprovedAmount * 100);

                // Metadata for Stripe refund
                var metadata = new Dictionary<string, string>
                {
                    ["refundRequestId"] = refundRequest.Id.ToString(),
                    ["organizationId"] = tenantId.Value.ToString(),
                    ["reason"] = refundRequest.Reason.ToString()
                };

                // Create Stripe refund
                stripeRefundId = await _stripeService.CreateRefundAsync(
                    paymentIntentId: refundRequest.StripePaymentIntentId,
                    amountCents: refundAmountCents,
                    reason: refundRequest.Reason.ToString().ToLowerInvariant(),
                    metadata: metadata,
                    cancellationToken: cancellationToken);
            }
            catch (Exception stripeEx)
            {
                // The exception message is stored on the request and returned to the caller,
                // unlike the outer catch, which hides the details.
                _logger.LogError(stripeEx,
                    "Stripe refund failed for request {RefundId}",
                    refundRequest.Id);

                // Mark refund as failed
                refundRequest.MarkFailed($"Stripe refund failed: {stripeEx.Message}");
                // Persists every change tracked on the request so far, which includes the fields
                // set by Approve as well as those set by MarkFailed.
                await _context.SaveChangesAsync(cancellationToken);

                return new ApproveRefundResult
                {
                    Success = false,
                    ErrorMessage = $"Stripe refund processing failed: {stripeEx.Message}"
                };
            }

            // Mark refund as processed
            refundRequest.MarkProcessed(stripeRefundId);

            // The approval and the processed state, with its Stripe refund ID, are written
            // together by this one save.
            await _context.SaveChangesAsync(cancellationToken);

            // The leading $ in the template is literal text before the Amount placeholder, not
            // string interpolation.
            _logger.LogInformation(
                "Processed refund {RefundId} for ${Amount} via Stripe refund {StripeRefundId}",
                refundRequest.Id,
                command.ApprovedAmount,
                stripeRefundId);

            return new ApproveRefundResult
            {
                Success = true,
                StripeRefundId = stripeRefundId
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error approving refund {RefundId}", command.RefundRequestId);
            // Reached for failures outside the Stripe call, such as a database error during the
            // lookup or the final save.
            return new ApproveRefundResult
            {
                Success = false,
                ErrorMessage = "An error occurred while processing the refund"
            };
        }
    }
}
