/*
 * Holds a tenant's discount coupon, linked to a Stripe coupon by its id, along with local rules
 * for eligibility, limits and attribution. Create builds an active coupon with no redemptions.
 * Update edits only descriptive and eligibility fields, Archive and Activate toggle IsActive, and
 * RecordRedemption raises the usage counter. Each change refreshes UpdatedAt.
 */
using NorraTia.SharedKernel;
using NorraTia.Domain.Enums;

namespace NorraTia.Domain.Entities;

public class Coupon : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public string StripeCouponId { get; private set; } = string.Empty;
    public string Code { get; private set; } = string.Empty;
    public string Name { get; private set; } = string.Empty;
    public string? Description { get; private set; }
    
    public CouponType Type { get; private set; }
    public decimal DiscountValue { get; private set; } // Percentage or fixed amount
    
    public string Duration { get; private set; } = "once"; // once, repeating, forever
    public int? DurationInMonths { get; private set; }
    
    /// <summary>
    /// Null stores no cap. A cap of 100 is reached when CurrentRedemptions hits 100, though nothing
    /// in this class compares the two.
    /// </summary>
    public int? MaxRedemptions { get; private set; }
    public int CurrentRedemptions { get; private set; } = 0;
    
    public DateTime? ExpiresAt { get; private set; }
    public bool IsActive { get; private set; } = true;
    
    // Plan restrictions
    public string? EligiblePlans { get; private set; } // Comma-separated plan names or null for all
    public bool NewCustomersOnly { get; private set; } = false;
    
    // Marketing attribution
    public string? CampaignSource { get; private set; } // e.g., "LinkedIn Jan 2026"
    public string? GeographicRestriction { get; private set; }
    
    public static Coupon Create(
        Guid organizationId,
        string stripeCouponId,
        string code,
        string name,
        CouponType type,
        decimal discountValue,
        string duration,
        int? durationInMonths = null,
        int? maxRedemptions = null,
        DateTime? expiresAt = null,
        string? description = null,
        string? eligiblePlans = null,
        bool newCustomersOnly = false,
        string? campaignSource = null,
        string? geographicRestriction = null)
    {
        // Code is upper-cased with the invariant culture, so "save10" is stored as "SAVE10". Raw
        // user input matches the stored code only after the same upper-casing.
        return new Coupon
        {
            OrganizationId = organizationId,
            StripeCouponId = stripeCouponId,
            Code = code.ToUpperInvariant(),
            Name = name,
            Type = type,
            DiscountValue = discountValue,
            Duration = duration,
            DurationInMonths = durationInMonths,
            MaxRedemptions = maxRedemptions,
            ExpiresAt = expiresAt,
            Description = description,
            EligiblePlans = eligiblePlans,
            NewCustomersOnly = newCustomersOnly,
            CampaignSource = campaignSource,
            GeographicRestriction = geographicRestriction,
            IsActive = true,
            CurrentRedemptions = 0,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Code, Type, DiscountValue, Duration, DurationInMonths, MaxRedemptions and ExpiresAt are left
    /// as Create set them.
    /// </summary>
    public void Update(string name, string? description, string? eligiblePlans, bool newCustomersOnly, string? campaignSource, string? geographicRestriction)
    {
        Name = name;
        Description = description;
        EligiblePlans = eligiblePlans;
        NewCustomersOnly = newCustomersOnly;
        CampaignSource = campaignSource;
        GeographicRestriction = geographicRestriction;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Archiving only clears IsActive, so the row and its redemptions remain and Activate reverses
    /// it.
    /// </summary>
    public void Archive()
    {
        IsActive = false;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Activate()
    {
        IsActive = true;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Adds one without checking IsActive, ExpiresAt or MaxRedemptions. The count is separate from
    /// the Redemptions collection, so adding a CouponRedemption does not change it.
    /// </summary>
    public void RecordRedemption()
    {
        CurrentRedemptions++;
        UpdatedAt = DateTime.UtcNow;
    }

    // Navigation
    public virtual ICollection<CouponRedemption> Redemptions { get; private set; } = new List<CouponRedemption>();
}
