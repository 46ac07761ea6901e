/*
 * Lets a customer accept a retention offer on one of the current organization's refund requests.
 * The handler reads the tenant from ITenantService and loads the refund request within that
 * tenant. It then checks that an offer was recorded and that the request is still Pending, calls
 * the entity's AcceptRetentionOffer, and saves. Every outcome, including an unexpected exception,
 * comes back as an AcceptRetentionOfferResult rather than a thrown error, so callers must inspect
 * Success and ErrorMessage.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.FinOps;

// ==================== COMMAND ====================

/// <summary>
/// Command to accept a retention offer on a refund request.
/// </summary>
public class AcceptRetentionOfferCommand : ICommand<AcceptRetentionOfferResult>
{
    /// <summary>
    /// The handler finds this refund request only if it also belongs to the current tenant and has
    /// no DeletedAt value.
    /// </summary>
    public Guid RefundRequestId { get; set; }
}

// ==================== RESULT ====================

/// <summary>
/// Result of accepting a retention offer.
/// </summary>
public class AcceptRetentionOfferResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

// ==================== HANDLER ====================

/// <summary>
/// Handler for accepting a retention offer on a refund request.
/// Customer accepts the retention offer, cancelling the refund.
/// </summary>
public class AcceptRetentionOfferCommandHandler : ICommandHandler<AcceptRetentionOfferCommand, AcceptRetentionOfferResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<AcceptRetentionOfferCommandHandler> _logger;

    public AcceptRetentionOfferCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<AcceptRetentionOfferCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<AcceptRetentionOfferResult> HandleAsync(AcceptRetentionOfferCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            // Get current tenant
            var tenantId = _tenantService.CurrentTenantId;
            // Without a tenant there is no organization to scope the lookup to, so the handler
            // stops before touching the database.
            if (!tenantId.HasValue)
            {
                return new AcceptRetentionOfferResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // Get refund request
            var refundRequest = await _context.RefundRequests
                .FirstOrDefaultAsync(r => r.Id == command.RefundRequestId && r.OrganizationId == tenantId.Value && r.DeletedAt == null, cancellationToken);

            // A request from another organization, or one with DeletedAt set, gets the same
            // not-found answer as an unknown ID, so callers cannot tell these cases apart.
            if (refundRequest == null)
            {
                return new AcceptRetentionOfferResult
                {
                    Success = false,
                    ErrorMessage = "Refund request not found"
                };
            }

            // Validate refund request has a retention offer
            if (string.IsNullOrWhiteSpace(refundRequest.RetentionOfferMade))
            {
                return new AcceptRetentionOfferResult
                {
                    Success = false,
                    ErrorMessage = "No retention offer has been made for this request"
                };
            }

            // Validate refund request status
            if (refundRequest.Status != Domain.Enums.RefundStatus.Pending)
            {
                // Only Pending qualifies here, while ApproveRefundCommandHandler also accepts
                // Reviewed, so a Reviewed request can still be approved but cannot have its offer
                // accepted.
                return new AcceptRetentionOfferResult
                {
                    Success = false,
                    ErrorMessage = $"Cannot accept retention offer on a request with status '{refundRequest.Status}'"
                };
            }

            // Accept the retention offer
            refundRequest.AcceptRetentionOffer();

            // Persists whatever AcceptRetentionOffer changed on the tracked entity; nothing is
            // written if any earlier check returned.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Customer accepted retention offer on refund request {RefundId}. Offer: {Offer}",
                refundRequest.Id,
                refundRequest.RetentionOfferMade);

            return new AcceptRetentionOfferResult
            {
                Success = true
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error accepting retention offer on refund {RefundId}", command.RefundRequestId);
            // Any exception ends here, including a cancelled token or a failed save; the caller
            // gets a fixed message and the details go only to the log.
            return new AcceptRetentionOfferResult
            {
                Success = false,
                ErrorMessage = "An error occurred while accepting the retention offer"
            };
        }
    }
}
