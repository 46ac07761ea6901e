/*
 * Archives or reactivates one of the current organization's coupons. The handler resolves the
 * tenant and loads the coupon within that tenant, skipping soft-deleted rows. It then calls
 * Archive or Activate on the entity according to the command flag, saves, and logs the action with
 * the coupon code. Failures come back as an ArchiveCouponResult with Success false rather than as
 * exceptions.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.FinOps;

// ==================== COMMAND ====================

/// <summary>
/// Command to archive or activate a coupon.
/// </summary>
public class ArchiveCouponCommand : ICommand<ArchiveCouponResult>
{
    public Guid CouponId { get; set; }
    /// <summary>
    /// Defaults to true, so a command that sets only CouponId archives the coupon; set it to false
    /// to call Activate instead.
    /// </summary>
    public bool Archive { get; set; } = true;
}

// ==================== RESULT ====================

/// <summary>
/// Result of archiving or activating a coupon.
/// </summary>
public class ArchiveCouponResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

// ==================== HANDLER ====================

/// <summary>
/// Handler for archiving or activating a coupon.
/// Archived coupons cannot be used by customers at checkout.
/// </summary>
public class ArchiveCouponCommandHandler : ICommandHandler<ArchiveCouponCommand, ArchiveCouponResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<ArchiveCouponCommandHandler> _logger;

    public ArchiveCouponCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<ArchiveCouponCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<ArchiveCouponResult> HandleAsync(ArchiveCouponCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            // Get current tenant
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new ArchiveCouponResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // Get coupon entity
            var coupon = await _context.Coupons
                .FirstOrDefaultAsync(
                    c => c.Id == command.CouponId && c.OrganizationId == tenantId.Value && c.DeletedAt == null,
                    cancellationToken);

            // A coupon outside the current organization, or one already soft-deleted, is reported
            // as not found.
            if (coupon == null)
            {
                return new ArchiveCouponResult
                {
                    Success = false,
                    ErrorMessage = "Coupon not found"
                };
            }

            // Archive or activate the coupon
            if (command.Archive)
            {
                // The handler does not check the coupon's current state first; how a repeated
                // Archive or Activate behaves is up to the entity's methods.
                coupon.Archive();
            }
            else
            {
                coupon.Activate();
            }

            // One save persists the status change, and it runs only after the coupon was found in
            // this tenant.
            await _context.SaveChangesAsync(cancellationToken);

            // Used only for the log line; the result itself does not say which action ran.
            var action = command.Archive ? "Archived" : "Activated";
            _logger.LogInformation("{Action} coupon {CouponId} '{Code}' for organization {OrganizationId}",
                action, coupon.Id, coupon.Code, tenantId.Value);

            return new ArchiveCouponResult
            {
                Success = true
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error archiving coupon {CouponId}", command.CouponId);
            return new ArchiveCouponResult
            {
                Success = false,
                ErrorMessage = "An error occurred while updating the coupon status"
            };
        }
    }
}
