using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.FinOps;

/// <summary>
/// Command to update an existing coupon.
/// </summary>
public class UpdateCouponCommand : ICommand<UpdateCouponResult>
{
    /// <summary>
    /// ID of the coupon to update.
    /// </summary>
    public Guid CouponId { get; set; }

    /// <summary>
    /// Updated display name.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Updated description.
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// Updated JSON array of eligible plan IDs.
    /// </summary>
    public string? EligiblePlans { get; set; }

    /// <summary>
    /// Whether this coupon is limited to new customers only.
    /// </summary>
    public bool NewCustomersOnly { get; set; }

    /// <summary>
    /// Updated campaign tracking code.
    /// </summary>
    public string? CampaignSource { get; set; }

    /// <summary>
    /// Updated geographic restriction (state code or "ALL").
    /// </summary>
    public string? GeographicRestriction { get; set; }
}

/// <summary>
/// Result of updating a coupon.
/// </summary>
public class UpdateCouponResult
{
    /// <summary>
    /// Unlike the create results, this result carries no Id. The coupon is identified by the
    /// CouponId sent in the command.
    /// </summary>
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}
