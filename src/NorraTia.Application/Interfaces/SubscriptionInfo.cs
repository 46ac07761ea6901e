/*
 * Mutable snapshot of an organization's subscription tier, optional expiry and active flag.
 */
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

public class SubscriptionInfo
{
    public Guid OrganizationId { get; set; }
    public SubscriptionTier Tier { get; set; }
    public DateTime? ExpiresAt { get; set; }
    /// <summary>
    /// Stored on its own; nothing here derives it from ExpiresAt.
    /// </summary>
    public bool IsActive { get; set; }
}
