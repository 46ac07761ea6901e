/*
 * Records one use of a coupon and counts it on the coupon. The handler loads the coupon by ID
 * alone, with no organization filter. It rejects the coupon, in this order, when it is missing or
 * soft-deleted, inactive, at its redemption cap, or expired. It then creates a CouponRedemption,
 * calls RecordRedemption on the coupon and saves both in one SaveChanges.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.FinOps;

/// <summary>
/// Command to record a coupon redemption.
/// </summary>
public class RecordRedemptionCommand : ICommand<RecordRedemptionResult>
{
    public Guid CouponId { get; set; }
    public string UserId { get; set; } = string.Empty;
    public string StripeSubscriptionId { get; set; } = string.Empty;
    /// <summary>
    /// Stored on the redemption exactly as passed in.
    /// </summary>
    public decimal DiscountAmount { get; set; }
}

/// <summary>
/// Result of recording a coupon redemption.
/// </summary>
public class RecordRedemptionResult
{
    public bool Success { get; set; }
    public Guid Id { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for recording coupon redemptions.
/// </summary>
public class RecordRedemptionCommandHandler : ICommandHandler<RecordRedemptionCommand, RecordRedemptionResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<RecordRedemptionCommandHandler> _logger;

    public RecordRedemptionCommandHandler(
        IApplicationDbContext context,
        ILogger<RecordRedemptionCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<RecordRedemptionResult> HandleAsync(
        RecordRedemptionCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Load the coupon to validate
            var coupon = await _context.Coupons
                .FirstOrDefaultAsync(c => c.Id == command.CouponId && c.DeletedAt == null, cancellationToken);

            // A soft-deleted coupon is filtered out by the query, so it reports the same "not
            // found" error as an unknown ID.
            if (coupon is null)
            {
                return new RecordRedemptionResult
                {
                    Success = false,
                    ErrorMessage = "Coupon not found"
                };
            }

            if (!coupon.IsActive)
            {
                return new RecordRedemptionResult
                {
                    Success = false,
                    ErrorMessage = "Coupon is not active"
                };
            }

            // A null MaxRedemptions means no cap. With a cap of 100, a coupon at 100 redemptions
            // is rejected and one at 99 is accepted.
            if (coupon.MaxRedemptions.HasValue && coupon.CurrentRedemptions >= coupon.MaxRedemptions.Value)
            {
                return new RecordRedemptionResult
                {
                    Success = false,
                    ErrorMessage = "Coupon has reached its maximum redemptions"
                };
            }

            // Expiry is strict, so a coupon whose ExpiresAt equals the current time still passes.
            // A null ExpiresAt never expires.
            if (coupon.ExpiresAt.HasValue && coupon.ExpiresAt.Value < DateTime.UtcNow)
            {
                return new RecordRedemptionResult
                {
                    Success = false,
                    ErrorMessage = "Coupon has expired"
                };
            }

            // Create the redemption record
            var redemption = CouponRedemption.Create(
                couponId: command.CouponId,
                userId: command.UserId,
                stripeSubscriptionId: command.StripeSubscriptionId,
                discountAmount: command.DiscountAmount);

            // Called before the save, so the coupon's change and the new redemption are written
            // together. The coupon was loaded through the context, so no Update call is made.
            coupon.RecordRedemption();

            _context.CouponRedemptions.Add(redemption);
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Recorded redemption {RedemptionId} for coupon {CouponId} '{Code}' by user {UserId}",
                redemption.Id, coupon.Id, coupon.Code, command.UserId);

            // Id is the new redemption's ID, not the coupon's.
            return new RecordRedemptionResult
            {
                Success = true,
                Id = redemption.Id
            };
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation, ends here and the caller gets only a generic
            // message.
            _logger.LogError(ex,
                "Error recording redemption for coupon {CouponId}",
                command.CouponId);

            return new RecordRedemptionResult
            {
                Success = false,
                ErrorMessage = "An error occurred while recording the redemption"
            };
        }
    }
}
