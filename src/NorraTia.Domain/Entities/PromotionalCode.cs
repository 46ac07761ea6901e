/*
 * Models a discount code with a validity window and an optional cap on redemptions. Create
 * validates the inputs and starts the code active, with UsesRemaining equal to MaxUses. IsValid
 * combines the active flag, the remaining uses and the UTC window, and Use relies on it before
 * spending one use. Deactivate, Reactivate, ExtendExpiration and IncreaseMaxUses adjust those same
 * fields afterwards.
 */
namespace NorraTia.Domain.Entities;

using NorraTia.SharedKernel;

public class PromotionalCode : BaseEntity
{
    public string Code { get; private set; } = string.Empty;
    public string Name { get; private set; } = string.Empty;
    public string CouponId { get; private set; } = string.Empty;
    public string PromotionCodeId { get; private set; } = string.Empty;
    public decimal DiscountPercent { get; private set; }
    public string? Description { get; private set; }
    public DateTime StartsAt { get; private set; }
    public DateTime ExpiresAt { get; private set; }
    public int? MaxUses { get; private set; }
    public int? UsesRemaining { get; private set; }
    public bool IsActive { get; private set; }

    private PromotionalCode() { }

    public static PromotionalCode Create(
        string code,
        string name,
        string couponId,
        string promotionCodeId,
        decimal discountPercent,
        DateTime startsAt,
        DateTime expiresAt,
        int? maxUses = null,
        string? description = null)
    {
        if (string.IsNullOrWhiteSpace(code))
            throw new ArgumentException("Code is required", nameof(code));

        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Name is required", nameof(name));

        if (string.IsNullOrWhiteSpace(couponId))
            throw new ArgumentException("Coupon ID is required", nameof(couponId));

        if (string.IsNullOrWhiteSpace(promotionCodeId))
            throw new ArgumentException("Promotion code ID is required", nameof(promotionCodeId));

        // The range is open at 0 and closed at 100: 0.5 and 100 pass, while 0 and 100.01 fail.
        if (discountPercent <= 0 || discountPercent > 100)
            throw new ArgumentException("Discount percent must be between 0 and 100", nameof(discountPercent));

        // Both dates are later compared with DateTime.UtcNow, so callers should pass UTC values
        // for the window to hold.
        if (startsAt >= expiresAt)
            throw new ArgumentException("Start date must be before expiration date", nameof(startsAt));

        if (maxUses.HasValue && maxUses.Value <= 0)
            throw new ArgumentException("Max uses must be positive", nameof(maxUses));

        // Code is stored upper-cased, so summer10 is kept as SUMMER10, and UsesRemaining starts
        // equal to MaxUses.
        return new PromotionalCode
        {
            Id = Guid.NewGuid(),
            Code = code.ToUpperInvariant(),
            Name = name,
            CouponId = couponId,
            PromotionCodeId = promotionCodeId,
            DiscountPercent = discountPercent,
            Description = description,
            StartsAt = startsAt,
            ExpiresAt = expiresAt,
            MaxUses = maxUses,
            UsesRemaining = maxUses,
            IsActive = true,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
    }

    public bool IsValid()
    {
        // A null UsesRemaining means unlimited uses. Both ends of the window are inclusive, so a
        // code is valid at exactly StartsAt and at exactly ExpiresAt.
        return IsActive &&
               (!UsesRemaining.HasValue || UsesRemaining.Value > 0) &&
               DateTime.UtcNow >= StartsAt &&
               DateTime.UtcNow <= ExpiresAt;
    }

    public void Use()
    {
        if (!IsValid())
            throw new InvalidOperationException("Promo code not valid");
        
        // Example: with MaxUses 3, UsesRemaining goes from 3 to 2 to 1 to 0 over three uses, and
        // the fourth call fails IsValid and throws.
        if (UsesRemaining.HasValue)
            UsesRemaining = UsesRemaining.Value - 1;
        
        UpdatedAt = DateTime.UtcNow;
    }

    public void Deactivate()
    {
        IsActive = false;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Reactivate()
    {
        // Only expiry is checked here. A code with no uses left can still be reactivated, but
        // IsValid goes on reporting it as invalid.
        if (DateTime.UtcNow > ExpiresAt)
            throw new InvalidOperationException("Cannot reactivate expired promo code");
        
        IsActive = true;
        UpdatedAt = DateTime.UtcNow;
    }

    public void ExtendExpiration(DateTime newExpiresAt)
    {
        if (newExpiresAt <= ExpiresAt)
            throw new ArgumentException("New expiration must be after current expiration", nameof(newExpiresAt));
        
        ExpiresAt = newExpiresAt;
        UpdatedAt = DateTime.UtcNow;
    }

    public void IncreaseMaxUses(int additionalUses)
    {
        if (additionalUses <= 0)
            throw new ArgumentException("Additional uses must be positive", nameof(additionalUses));
        
        // This uses lifted nullable addition, so on an unlimited code both fields stay null.
        // Example: MaxUses 5 with 2 remaining, plus 3, gives 8 and 5.
        MaxUses = MaxUses + additionalUses;
        UsesRemaining = UsesRemaining + additionalUses;
        UpdatedAt = DateTime.UtcNow;
    }
}
