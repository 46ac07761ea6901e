/*
 * Carries an organization's identity, slug, type, contact details, settings, timestamps, member
 * and inventory counts, and an optional active subscription. A second class holds only the
 * visibility and guest checkout switches, keyed by organization ID. The counts are plain settable
 * values that this class does not derive.
 */
using NorraTia.Application.DTOs.Billing;
using NorraTia.Domain.Enums;
using NorraTia.Domain.ValueObjects;

namespace NorraTia.Application.DTOs.Organizations;

public class OrganizationDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Slug { get; set; } = string.Empty;
    public OrganizationType Type { get; set; }
    public string Email { get; set; } = string.Empty;
    public string? Phone { get; set; }
    public Address? Address { get; set; }
    /// <summary>
    /// Typed as the OrganizationSettings value, not the OrganizationSettingsDto defined below, and
    /// starts as a new instance rather than null.
    /// </summary>
    public OrganizationSettings Settings { get; set; } = new();
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }

    // Calculated properties
    public int MemberCount { get; set; }
    public int InventoryCount { get; set; }
    /// <summary>
    /// Null when no active subscription has been attached to this object.
    /// </summary>
    public SubscriptionDto? ActiveSubscription { get; set; }
}

public class OrganizationSettingsDto
{
    /// <summary>
    /// Links these switches to their organization; all four flags default to false until set.
    /// </summary>
    public Guid OrganizationId { get; set; }
    public bool IsProfilePublic { get; set; }
    public bool ShowMemberList { get; set; }
    public bool ShowInventory { get; set; }
    public bool AllowGuestCheckouts { get; set; }
}
