using NorraTia.Domain.Enums;
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Represents a Founding Member of PelvaVan Pro platform.
/// Limited to badge numbers 1 to 500.
/// </summary>
public class FoundingMember : BaseEntity
{
    /// <summary>
    /// User ID — links to ApplicationUser
    /// </summary>
    public Guid UserId { get; private set; }

    /// <summary>
    /// Organization ID — links to Organization
    /// </summary>
    public Guid OrganizationId { get; private set; }

    /// <summary>
    /// Badge number — sequential from 1 to 500
    /// </summary>
    public int BadgeNumber { get; private set; }

    /// <summary>
    /// When this user became a founding member
    /// </summary>
    public DateTime JoinedAt { get; private set; }

    /// <summary>
    /// Coupon ID used for the founding member discount
    /// </summary>
    public string DiscountCouponId { get; private set; } = string.Empty;

    /// <summary>
    /// Which plan this user chose
    /// </summary>
    public PlanType PlanType { get; private set; }

    /// <summary>
    /// Whether the membership is still active
    /// </summary>
    public bool IsActive { get; private set; }

    // Navigation properties
    public ApplicationUser User { get; private set; } = null!;
    public Organization Organization { get; private set; } = null!;

    // EF Core parameterless constructor
    private FoundingMember() { }

    /// <summary>
    /// Factory method to create a new FoundingMember.
    /// </summary>
    public static FoundingMember Create(
        Guid userId,
        Guid organizationId,
        int badgeNumber,
        string discountCouponId,
        PlanType planType = PlanType.Paid)
    {
        // Both ids must be non-empty so the membership always points at a real user and
        // organisation.
        if (userId == Guid.Empty)
            throw new ArgumentException("User ID cannot be empty", nameof(userId));

        if (organizationId == Guid.Empty)
            throw new ArgumentException("Organization ID cannot be empty", nameof(organizationId));

        // The 1–500 range is enforced here; picking an unused number is up to the caller.
        if (badgeNumber < 1 || badgeNumber > 500)
            throw new ArgumentException("Badge number must be between 1 and 500", nameof(badgeNumber));

        // Blank coupon ids throw; the stored value is trimmed.
        if (string.IsNullOrWhiteSpace(discountCouponId))
            throw new ArgumentException("Discount coupon ID is required", nameof(discountCouponId));

        return new FoundingMember
        {
            UserId = userId,
            OrganizationId = organizationId,
            BadgeNumber = badgeNumber,
            JoinedAt = DateTime.UtcNow,
            DiscountCouponId = discountCouponId.Trim(),
            PlanType = planType,
            IsActive = true,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Deactivate the founding member membership.
    /// </summary>
    public void Deactivate(string? reason = null)
    {
        if (!IsActive)
            return;

        IsActive = false;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Reactivate a deactivated membership.
    /// </summary>
    public void Reactivate()
    {
        if (IsActive)
            return;

        IsActive = true;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Update the discount coupon ID.
    /// </summary>
    public void UpdateCouponId(string newCouponId)
    {
        if (string.IsNullOrWhiteSpace(newCouponId))
            throw new ArgumentException("Coupon ID cannot be empty", nameof(newCouponId));

        DiscountCouponId = newCouponId.Trim();
        UpdatedAt = DateTime.UtcNow;
    }
}
