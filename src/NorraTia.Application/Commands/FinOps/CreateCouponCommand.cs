/*
 * Defines the request and response shapes for creating a discount coupon: the coupon's code, name,
 * type, discount value and duration, optional limits on redemptions, expiry, plans, new customers
 * and region, and a result carrying success, the new ID or an error.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.FinOps;

// ==================== COMMAND ====================

/// <summary>
/// Command to create a new discount coupon.
/// </summary>
public class CreateCouponCommand : ICommand<CreateCouponResult>
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public CouponType Type { get; set; }
    public decimal DiscountValue { get; set; }
    /// <summary>
    /// Free text defaulting to "once"; these types neither constrain it nor tie it to
    /// DurationInMonths.
    /// </summary>
    public string Duration { get; set; } = "once";
    public int? DurationInMonths { get; set; }
    public int? MaxRedemptions { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public string? EligiblePlans { get; set; }
    public bool NewCustomersOnly { get; set; }
    public string? CampaignSource { get; set; }
    public string? GeographicRestriction { get; set; }
}

// ==================== RESULT ====================

/// <summary>
/// Result of creating a coupon.
/// </summary>
public class CreateCouponResult
{
    public bool Success { get; set; }
    public Guid Id { get; set; }
    public string? ErrorMessage { get; set; }
}
