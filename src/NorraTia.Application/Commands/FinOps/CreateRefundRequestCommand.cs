/*
 * Defines the command and result for opening a refund request, and the handler that stores the
 * request for the current organization. The handler validates input and refuses a second
 * non-deleted Pending request for the same organization and subscription. It then builds the
 * RefundRequest and decides auto-approval before a single save: a small amount approves at once,
 * and otherwise a recently created organization subscription does. AutoApproved in the result
 * reports that decision, and failures come back as Success false instead of exceptions.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.FinOps;

/// <summary>
/// Command to create a refund request.
/// </summary>
public class CreateRefundRequestCommand : ICommand<CreateRefundRequestResult>
{
    public string UserId { get; set; } = string.Empty;
    public string StripeSubscriptionId { get; set; } = string.Empty;
    public string? StripePaymentIntentId { get; set; }
    public RefundType Type { get; set; }
    public decimal RequestedAmount { get; set; }
    /// <summary>
    /// Stored with the request as given; the auto-approval threshold is compared with
    /// RequestedAmount without consulting this value.
    /// </summary>
    public string Currency { get; set; } = "usd";
    public RefundReason Reason { get; set; }
    public string? ReasonDetails { get; set; }
}

/// <summary>
/// Result of creating a refund request.
/// </summary>
public class CreateRefundRequestResult
{
    public bool Success { get; set; }
    public Guid Id { get; set; }
    /// <summary>
    /// True only when the handler called AutoApprove before saving; false both for requests left
    /// for manual review and for failures.
    /// </summary>
    public bool AutoApproved { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for creating refund requests with auto-approval logic.
/// </summary>
public class CreateRefundRequestCommandHandler : ICommandHandler<CreateRefundRequestCommand, CreateRefundRequestResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<CreateRefundRequestCommandHandler> _logger;

    /// <summary>Auto-approve refunds up to this amount (USD).</summary>
    private static readonly decimal AutoApproveThreshold = 50.00m;

    /// <summary>Number of days from subscription start for the no-refund window.</summary>
    private const int AutoApproveDays = 7;

    public CreateRefundRequestCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<CreateRefundRequestCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<CreateRefundRequestResult> HandleAsync(
        CreateRefundRequestCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            // Every query below filters on this tenant, so the handler stops here when there is
            // none.
            if (!tenantId.HasValue)
            {
                return new CreateRefundRequestResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            if (string.IsNullOrWhiteSpace(command.UserId))
            {
                return new CreateRefundRequestResult
                {
                    Success = false,
                    ErrorMessage = "User ID is required"
                };
            }

            // Zero and negative amounts are rejected before any database query runs.
            if (command.RequestedAmount <= 0)
            {
                return new CreateRefundRequestResult
                {
                    Success = false,
                    ErrorMessage = "Refund amount must be greater than zero"
                };
            }

            // Check for existing pending refund on the same subscription
            var existingPending = await _context.RefundRequests
                .AnyAsync(r =>
                    r.OrganizationId == tenantId.Value &&
                    r.StripeSubscriptionId == command.StripeSubscriptionId &&
                    r.Status == RefundStatus.Pending &&
                    r.DeletedAt == null,
                    cancellationToken);

            // The check covers one organization and StripeSubscriptionId and counts only
            // non-deleted Pending requests. A subscription whose earlier request is no longer
            // Pending can therefore get a new one.
            if (existingPending)
            {
                return new CreateRefundRequestResult
                {
                    Success = false,
                    ErrorMessage = "A pending refund request already exists for this subscription"
                };
            }

            // Create the refund request
            var refundRequest = RefundRequest.Create(
                organizationId: tenantId.Value,
                userId: command.UserId,
                stripeSubscriptionId: command.StripeSubscriptionId,
                stripePaymentIntentId: command.StripePaymentIntentId,
                type: command.Type,
                requestedAmount: command.RequestedAmount,
                reason: command.Reason,
                reasonDetails: command.ReasonDetails,
                currency: command.Currency);

            // Determine auto-approval eligibility:
            // Amount must be <= threshold OR subscription must be within no-refund window
            var shouldAutoApprove = command.RequestedAmount <= AutoApproveThreshold;

            // The threshold is inclusive: 50.00 approves here, while 50.01 falls through to the
            // subscription check.
            if (!shouldAutoApprove)
            {
                // Check if within the 7-day no-refund window by looking at the subscription
                var subscription = await _context.OrganizationSubscriptions
                    .FirstOrDefaultAsync(s =>
                        s.OrganizationId == tenantId.Value &&
                        s.DeletedAt == null,
                        cancellationToken);

                // The query matches on organization only, not on the command's
                // StripeSubscriptionId, and has no ordering, so with several subscriptions the row
                // the database returns first decides. When no subscription is found, the request
                // stays for manual review.
                if (subscription is not null)
                {
                    // The window is strict: a subscription created 6 days ago approves any amount,
                    // while one created 8 days ago does not.
                    shouldAutoApprove = subscription.CreatedAt > DateTime.UtcNow.AddDays(-AutoApproveDays);
                }
            }

            // AutoApprove runs before Add, so the approved state is written in the same
            // SaveChanges as the new request.
            if (shouldAutoApprove)
            {
                refundRequest.AutoApprove(command.RequestedAmount);
                _logger.LogInformation(
                    "Auto-approved refund request for ${Amount} on subscription {SubscriptionId}",
                    command.RequestedAmount, command.StripeSubscriptionId);
            }

            _context.RefundRequests.Add(refundRequest);
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Created refund request {RefundId} for ${Amount} by user {UserId} in organization {OrganizationId}. Auto-approved: {AutoApproved}",
                refundRequest.Id, command.RequestedAmount, command.UserId, tenantId.Value, shouldAutoApprove);

            return new CreateRefundRequestResult
            {
                Success = true,
                Id = refundRequest.Id,
                AutoApproved = shouldAutoApprove
            };
        }
        catch (Exception ex)
        {
            // Cancellation and any exception from the entity factory, the queries or the save end
            // here with a generic message.
            _logger.LogError(ex,
                "Error creating refund request for user {UserId}",
                command.UserId);

            return new CreateRefundRequestResult
            {
                Success = false,
                ErrorMessage = "An error occurred while creating the refund request"
            };
        }
    }
}
