/*
 * Carries one organisation's record to the admin console as a flat property bag with no behaviour.
 * Every non-nullable string starts empty, so a fresh instance never holds null there. The optional
 * fields default to null: phone, billing email, the Stripe and plan identifiers, the trial dates
 * and days left, the home-organisation user, the operations details and the update and delete
 * times.
 */
using NorraTia.Domain.Enums;

namespace NorraTia.Application.DTOs.Organizations;

/// <summary>
/// An organisation as the admin console shows it: contact, billing, trial and module fields and
/// its member, inventory and location counts.
/// </summary>
public class OrganizationAdminDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Slug { get; set; } = string.Empty;
    public OrganizationType Type { get; set; }
    public string Email { get; set; } = string.Empty;
    public string? Phone { get; set; }
    public string? BillingEmail { get; set; }
    public SubscriptionTier SubscriptionTier { get; set; }
    public AccountStatus AccountStatus { get; set; }
    public string? StripeCustomerId { get; set; }
    public string? StripeSubscriptionId { get; set; }
    public string? SubscriptionPlanId { get; set; }
    public DateTime? TrialStartDate { get; set; }
    public DateTime? TrialEndDate { get; set; }
    public int? TrialDaysRemaining { get; set; }
    public bool IsHomeOrganization { get; set; }
    public Guid? HomeOrganizationUserId { get; set; }
    public bool HasOperationsModule { get; set; }
    public string? OperationsTier { get; set; }
    public DateTime? OperationsStartDate { get; set; }
    /// <summary>
    /// The three counts are plain ints set by whoever fills the DTO and start at zero; nothing here
    /// keeps them in step with the organisation's data.
    /// </summary>
    public int MemberCount { get; set; }
    public int InventoryCount { get; set; }
    public int LocationCount { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public DateTime? DeletedAt { get; set; }
}
