/*
 * Links a layout to a SystemRulebook with a non-negative Order, an optional effective date range
 * and an optional reason. Create checks both ids, the order and the range before building the row.
 * UpdateOrder and UpdateEffectiveRange repeat the matching checks, and each Update method stamps
 * UpdatedAt with the UTC time.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>Binds a Layout to a SystemRulebook, with an order and an optional effective date range.</summary>
public class LayoutRulesetBinding : BaseEntity, ITenantEntity
{
    /// <summary>
    /// Public setter; Create copies the given value without checking it for Guid.Empty, unlike the
    /// two ids.
    /// </summary>
    public Guid OrganizationId { get; set; }
    public Guid LayoutId { get; private set; }
    public Guid SystemRulebookId { get; private set; }
    /// <summary>
    /// Defaults to 100 and must be zero or more; nothing here checks that a layout's bindings have
    /// distinct orders.
    /// </summary>
    public int Order { get; private set; }
    public DateOnly? EffectiveFrom { get; private set; }
    public DateOnly? EffectiveTo { get; private set; }
    public string? Reason { get; private set; }

    public virtual SystemRulebook? SystemRulebook { get; private set; }

    private LayoutRulesetBinding() { }

    public static LayoutRulesetBinding Create(
        Guid organizationId,
        Guid layoutId,
        Guid systemRulebookId,
        int order = 100,
        DateOnly? effectiveFrom = null,
        DateOnly? effectiveTo = null,
        string? reason = null)
    {
        if (layoutId == Guid.Empty)
        {
            throw new ArgumentException("LayoutId is required", nameof(layoutId));
        }
        if (systemRulebookId == Guid.Empty)
        {
            throw new ArgumentException("SystemRulebookId is required", nameof(systemRulebookId));
        }
        if (order < 0)
        {
            throw new ArgumentException("Order must be non-negative", nameof(order));
        }
        // Applied only when both bounds are given; equal dates pass.
        if (effectiveFrom.HasValue && effectiveTo.HasValue && effectiveTo.Value < effectiveFrom.Value)
        {
            throw new ArgumentException("EffectiveTo must be on or after EffectiveFrom", nameof(effectiveTo));
        }

        return new LayoutRulesetBinding
        {
            OrganizationId = organizationId,
            LayoutId = layoutId,
            SystemRulebookId = systemRulebookId,
            Order = order,
            EffectiveFrom = effectiveFrom,
            EffectiveTo = effectiveTo,
            Reason = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim()
        };
    }

    public void UpdateOrder(int order)
    {
        if (order < 0)
        {
            throw new ArgumentException("Order must be non-negative", nameof(order));
        }
        Order = order;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Replaces both bounds at once, so passing null for either one clears it; the pair is
    /// validated together, so a from date later than the to date throws.
    /// </summary>
    public void UpdateEffectiveRange(DateOnly? from, DateOnly? to)
    {
        if (from.HasValue && to.HasValue && to.Value < from.Value)
        {
            throw new ArgumentException("EffectiveTo must be on or after EffectiveFrom", nameof(to));
        }
        EffectiveFrom = from;
        EffectiveTo = to;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Null, empty or whitespace clears Reason to null; anything else is stored trimmed.
    /// </summary>
    public void UpdateReason(string? reason)
    {
        Reason = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim();
        UpdatedAt = DateTime.UtcNow;
    }
}
