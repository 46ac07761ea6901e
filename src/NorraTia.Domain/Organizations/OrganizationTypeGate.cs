namespace NorraTia.Domain.Organizations;

using NorraTia.Domain.Enums;

/// <summary>
/// The ONLY "no commercial entitlement" gate. An installation owner
/// (Museum/Club) has no commercial product concept, so there is
/// no tier/trial panel, no subscription list, selector, renew, or upgrade
/// affordance, and no financial operations. This is deliberately NOT derived from the member role:
/// role-based hiding would mis-hide a subscribed user who happens to be an
/// installation member (users are never single-bucket). Visibility is
/// driven by membership-of-installation plus THIS entitlement-surface gate only.
/// </summary>
public static class OrganizationTypeGate
{
    /// <summary>Museum/Club = installation owners (no commercial entitlement).</summary>
    public static bool RequiresCommercialEntitlement(OrganizationType type)
        => type is OrganizationType.Museum
             or OrganizationType.Club;

    /// <summary>
    /// Gates the legal Create-New branch. A Club or Museum org needs its own
    /// commercial entitlement (Club Plus/Pro/Enterprise; Museum Pro/Enterprise);
    /// every other type qualifies. This is the single source of truth both for
    /// whether the registration link appears AND for whether its submission
    /// is honored.
    /// </summary>
    public static bool QualifiesToBe(OrganizationType type, SubscriptionTier? tier) => type switch
    {
        OrganizationType.Club =>
            tier is SubscriptionTier.ClubPlus or SubscriptionTier.ClubPro or SubscriptionTier.ClubEnterprise,
        OrganizationType.Museum =>
            tier is SubscriptionTier.MuseumPro or SubscriptionTier.MuseumEnterprise,
        _ => true,
    };
}
