/*
 * Records a retention offer on a refund request of the current organization. The handler loads the
 * request by ID within the tenant, ignoring soft-deleted rows. Only a Pending request with
 * non-blank offer text takes an offer; the handler then calls MakeRetentionOffer on the entity and
 * saves. Every failure is returned as Success false rather than thrown.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.FinOps;

/// <summary>
/// Command to make a retention offer to a customer requesting a refund.
/// </summary>
public class MakeRetentionOfferCommand : ICommand<MakeRetentionOfferResult>
{
    public Guid RefundRequestId { get; set; }
    public string OfferDescription { get; set; } = string.Empty;
}

/// <summary>
/// Result of making a retention offer.
/// </summary>
public class MakeRetentionOfferResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for making retention offers on pending refund requests.
/// </summary>
public class MakeRetentionOfferCommandHandler : ICommandHandler<MakeRetentionOfferCommand, MakeRetentionOfferResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<MakeRetentionOfferCommandHandler> _logger;

    public MakeRetentionOfferCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<MakeRetentionOfferCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<MakeRetentionOfferResult> HandleAsync(
        MakeRetentionOfferCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new MakeRetentionOfferResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // Filtering on OrganizationId as well as Id makes a request from another organization
            // look the same as a missing one.
            var refundRequest = await _context.RefundRequests
                .FirstOrDefaultAsync(r =>
                    r.Id == command.RefundRequestId &&
                    r.OrganizationId == tenantId.Value &&
                    r.DeletedAt == null,
                    cancellationToken);

            if (refundRequest is null)
            {
                return new MakeRetentionOfferResult
                {
                    Success = false,
                    ErrorMessage = "Refund request not found"
                };
            }

            // The status check runs before the text check, so a non-pending request with blank
            // offer text reports the status error.
            if (refundRequest.Status != RefundStatus.Pending)
            {
                return new MakeRetentionOfferResult
                {
                    Success = false,
                    ErrorMessage = $"Cannot make retention offer on a request with status '{refundRequest.Status}'"
                };
            }

            if (string.IsNullOrWhiteSpace(command.OfferDescription))
            {
                return new MakeRetentionOfferResult
                {
                    Success = false,
                    ErrorMessage = "Offer description is required"
                };
            }

            // No Add or Update follows; the save relies on the context tracking the entity it has
            // just loaded.
            refundRequest.MakeRetentionOffer(command.OfferDescription);

            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Made retention offer '{Offer}' on refund request {RefundId}",
                command.OfferDescription, refundRequest.Id);

            return new MakeRetentionOfferResult
            {
                Success = true
            };
        }
        catch (Exception ex)
        {
            // Cancellation and any exception from the query, the entity method or the save end
            // here with a generic message.
            _logger.LogError(ex,
                "Error making retention offer on refund {RefundId}",
                command.RefundRequestId);

            return new MakeRetentionOfferResult
            {
                Success = false,
                ErrorMessage = "An error occurred while making the retention offer"
            };
        }
    }
}
