/*
 * Carries a founding member's badge number, coupon reference and active flag as plain properties;
 * DiscountCouponId starts as an empty string, not null, when unset.
 */
namespace NorraTia.Application.DTOs.FoundingMember;

/// <summary>
/// A founding member's badge and discount coupon.
/// </summary>
public class FoundingMemberDto
{
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public Guid OrganizationId { get; set; }
    public int BadgeNumber { get; set; }
    public DateTime JoinedAt { get; set; }
    public string DiscountCouponId { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; }
}
