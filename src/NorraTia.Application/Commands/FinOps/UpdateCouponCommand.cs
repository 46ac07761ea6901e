/*
 * Updates the descriptive and eligibility fields of one coupon owned by the current tenant, and
 * reports the outcome as a result object instead of throwing. The handler reads the tenant id from
 * ITenantService, loads the coupon by id, tenant and non-deleted state, passes the command values
 * to the entity's Update method, then saves. A missing tenant, an absent or soft-deleted coupon, a
 * coupon from another organization, and any exception all return Success = false with a message.
 */
using NorraTia.SharedKernel;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Commands.FinOps;

public record UpdateCouponCommand : ICommand<UpdateCouponResult>
{
    public Guid CouponId { get; init; }
    public string Name { get; init; } = string.Empty;
    public string? Description { get; init; }
    public string? EligiblePlans { get; init; }
    /// <summary>
    /// Because this defaults to false, an omitted value is sent to Update as false rather than
    /// meaning "keep the stored setting".
    /// </summary>
    public bool NewCustomersOnly { get; init; } = false;
    public string? CampaignSource { get; init; }
    public string? GeographicRestriction { get; init; }
}

public record UpdateCouponResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
}

public class UpdateCouponCommandHandler : ICommandHandler<UpdateCouponCommand, UpdateCouponResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<UpdateCouponCommandHandler> _logger;

    public UpdateCouponCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<UpdateCouponCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<UpdateCouponResult> HandleAsync(
        UpdateCouponCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The tenant comes from the ambient service, not from the command, so a caller cannot
            // pick another organization's coupon by supplying its id.
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new UpdateCouponResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // Because the lookup also filters on tenant and DeletedAt, a foreign or soft-deleted
            // coupon gets the same "Coupon not found" answer as one that does not exist.
            var coupon = await _context.Coupons
                .FirstOrDefaultAsync(c => c.Id == command.CouponId &&
                                         c.OrganizationId == tenantId.Value &&
                                         c.DeletedAt == null,
                                         cancellationToken);

            if (coupon == null)
            {
                return new UpdateCouponResult
                {
                    Success = false,
                    ErrorMessage = "Coupon not found"
                };
            }

            coupon.Update(
                command.Name,
                command.Description,
                command.EligiblePlans,
                command.NewCustomersOnly,
                command.CampaignSource,
                command.GeographicRestriction);

            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Updated coupon {CouponId} '{Code}' for organization {OrganizationId}",
                coupon.Id, coupon.Code, tenantId.Value);

            return new UpdateCouponResult { Success = true };
        }
        catch (Exception ex)
        {
            // Every exception, including cancellation, is logged with the coupon id and turned
            // into a failed result instead of being rethrown.
            _logger.LogError(ex, "Error updating coupon {CouponId}", command.CouponId);

            return new UpdateCouponResult
            {
                Success = false,
                ErrorMessage = "An error occurred while updating the coupon"
            };
        }
    }
}
