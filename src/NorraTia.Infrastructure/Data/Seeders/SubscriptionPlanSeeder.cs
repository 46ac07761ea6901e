using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Domain.ValueObjects;
using NorraTia.Infrastructure.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace NorraTia.Infrastructure.Data.Seeders;

/// <summary>
/// Seeds NorraTia subscription plans with actual pricing data.
/// This seeder creates all available subscription tiers for the multi-tenant platform.
/// </summary>
/// <remarks>
/// <para>
/// <strong>DEPRECATED (per ADR-0059).</strong> Plans and features are seeded by the SQL
/// project (<c>NorraTiaSQL/Scripts/Post-Deployment/03-Seed-Data/</c>), deployed via
/// SqlPackage / .dacpac. Do not run this EF-based seeder.
/// </para>
/// <para>
/// Creates 8 subscription tiers — Starter (Free), Hobbyist, Family, Pro, Club, Museum,
/// Creator, and Enterprise — with explicit pricing for monthly and annual billing.
/// Creator and Enterprise are stored with a monthly price of 0: Creator pricing is still
/// to be determined, and Enterprise is custom-priced ("contact sales").
/// </para>
/// </remarks>
[System.Obsolete("Deprecated per ADR-0059 (SQL-First). Plans and features are seeded via the SQL project at " +
            "NorraTiaSQL/Scripts/Post-Deployment/03-Seed-Data/, deployed via SqlPackage / .dacpac. Do not run this EF-based seeder.")]
public class SubscriptionPlanSeeder
{
    private readonly TenantDbContext _context;
    private readonly ILogger<SubscriptionPlanSeeder> _logger;

    public SubscriptionPlanSeeder(TenantDbContext context, ILogger<SubscriptionPlanSeeder> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Seeds the database with all available subscription plans with proper pricing
    /// </summary>
    public async Task SeedAsync()
    {
        // Any failure is logged and then rethrown, so the caller still sees the exception and
        // nothing is swallowed.
        try
        {
            // Check if plans already exist
            if (await _context.Set<SubscriptionPlan>().AnyAsync())
            {
                _logger.LogInformation("Subscription plans already exist, skipping seed");
                return;
            }

            _logger.LogInformation("Seeding subscription plans with actual pricing data");

            // The list is built in full before anything is tracked, so a throw while creating a
            // plan leaves the context untouched.
            var plans = GetSubscriptionPlans();

            // Add plans to context
            foreach (var plan in plans)
            {
                _context.Set<SubscriptionPlan>().Add(plan);
            }


            // All eight plans are written in one SaveChangesAsync call, so either every tier is
            // saved or none is.
            await _context.SaveChangesAsync();


            // Count comes from the in-memory list, which matches the rows saved because the save
            // succeeded.
            _logger.LogInformation("Successfully seeded {Count} subscription plans", plans.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error seeding subscription plans");
            throw;
        }
    }

    /// <summary>
    /// Creates subscription plans with actual pricing tiers
    /// </summary>
    private List<SubscriptionPlan> GetSubscriptionPlans()
    {
        // Plans are added in displayOrder sequence, 0 through 7, one per tier.
        var plans = new List<SubscriptionPlan>();

        // 1. Starter Plan (30-day full-feature trial)
        var starterPlan = SubscriptionPlan.Create(
            name: "Starter",
            description: "Try NorraTia free for 30 days",
            tier: SubscriptionTier.Starter,
            planType: PlanType.Consumer,
            monthlyPriceCents: 0,
            features: PlanFeatures.CreateStarter(),
            displayOrder: 0);

        // Starter has no real Stripe billing IDs — users work the trial, then choose a paid plan.
        starterPlan.SetStripePriceIds("trial", "trial");
        // Starter uses the same "trial" marker for both monthly and annual ids, and it never calls
        // UpdatePricing, so it keeps only the monthly price of 0 given to Create.
        plans.Add(starterPlan);

        // 2. Hobbyist Plan (Public - $19/month)
        var hobbyistPlan = SubscriptionPlan.Create(
            name: "Hobbyist",
            description: "All features unlocked for individual hobbyists",
            tier: SubscriptionTier.Hobbyist,
            planType: PlanType.Public,
            monthlyPriceCents: 1900, // $19.00
            features: PlanFeatures.CreateHobbyist(),
            displayOrder: 1);

        // Set annual pricing - expressed as cents
        hobbyistPlan.UpdatePricing(1900, 19000); // $190.00 for 12 months
        // Prices are in cents. The annual price is ten times the monthly price, so a year costs
        // the same as ten months: 1900 a month gives 19000 a year, and twelve monthly payments
        // would be 22800.
        hobbyistPlan.SetStripePriceIds("price_hobbyist_monthly", "price_hobbyist_annual");
        hobbyistPlan.Metadata["stripe_product_id"] = "prod_hobbyist";
        plans.Add(hobbyistPlan);

        // 3. Family Plan (Public - $29/month)
        var familyPlan = SubscriptionPlan.Create(
            name: "Family",
            description: "Share with up to 5 family members",
            tier: SubscriptionTier.Family,
            planType: PlanType.Public,
            monthlyPriceCents: 2900, // $29.00
            features: PlanFeatures.CreateFamily(),
            displayOrder: 2);

        // Same ten-times rule: 2900 a month gives 29000 a year.
        familyPlan.UpdatePricing(2900, 29000);
        familyPlan.SetStripePriceIds("price_family_monthly", "price_family_annual");
        familyPlan.Metadata["stripe_product_id"] = "prod_family";
        plans.Add(familyPlan);

        // 4. Pro Plan (Public - $49/month)
        var proPlan = SubscriptionPlan.Create(
            name: "Pro",
            description: "For serious collectors with API access",
            tier: SubscriptionTier.Pro,
            planType: PlanType.Public,
            monthlyPriceCents: 4900, // $49.00
            features: PlanFeatures.CreatePro(),
            displayOrder: 3);

        proPlan.UpdatePricing(4900, 49000);
        proPlan.SetStripePriceIds("price_pro_monthly", "price_pro_annual");
        proPlan.Metadata["stripe_product_id"] = "prod_pro";
        // Pro is the only plan given the is_featured flag, and the flag is stored as a bool, not a
        // string.
        proPlan.Metadata["is_featured"] = true;
        plans.Add(proPlan);

        // 5. Club Plan (Public - $129/month)
        var clubPlan = SubscriptionPlan.Create(
            name: "Club",
            description: "For model railroad clubs with up to 50 members",
            tier: SubscriptionTier.Club,
            planType: PlanType.Public,
            monthlyPriceCents: 12900, // $129.00
            features: PlanFeatures.CreateClub(),
            displayOrder: 4);

        // Same ten-times rule: 12900 a month gives 129000 a year.
        clubPlan.UpdatePricing(12900, 129000);
        clubPlan.SetStripePriceIds("price_club_monthly", "price_club_annual");
        clubPlan.Metadata["stripe_product_id"] = "prod_club";
        plans.Add(clubPlan);

        // 6. Museum Plan (Public - $349/month)
        var museumPlan = SubscriptionPlan.Create(
            name: "Museum",
            description: "For museums and institutions with unlimited users",
            tier: SubscriptionTier.Museum,
            planType: PlanType.Public,
            monthlyPriceCents: 34900, // $349.00
            features: PlanFeatures.CreateMuseum(),
            displayOrder: 5);

        // Same ten-times rule: 34900 a month gives 349000 a year.
        museumPlan.UpdatePricing(34900, 349000);
        museumPlan.SetStripePriceIds("price_museum_monthly", "price_museum_annual");
        museumPlan.Metadata["stripe_product_id"] = "prod_museum";
        plans.Add(museumPlan);

        // 7. Creator Plan (Public - pricing not yet determined)
        // Distinct from Free Starter: Creator is the paid tier for content creators
        // monetizing their work.
        var creatorPlan = SubscriptionPlan.Create(
            name: "Creator",
            description: "Content creators monetizing — enhanced profile + marketplace seller priority + custom branding + analytics",
            tier: SubscriptionTier.Creator,
            planType: PlanType.Public,
            monthlyPriceCents: 0, // pricing not yet determined
            features: PlanFeatures.CreateCreator(),
            displayOrder: 6);

        // Creator never calls UpdatePricing, so it has no annual price set here beyond what Create
        // gives it.
        creatorPlan.SetStripePriceIds("price_creator_monthly_tbd", "price_creator_annual_tbd");
        creatorPlan.Metadata["pricing_status"] = "TBD";
        creatorPlan.Metadata["stripe_product_id"] = "prod_creator_tbd";
        plans.Add(creatorPlan);

        // 8. Enterprise Plan (Custom Pricing - contact sales)
        // Enterprise is custom-priced: monthly_price = 0 is the "call sales" marker.
        var enterprisePlan = SubscriptionPlan.Create(
            name: "Enterprise",
            description: "Custom-priced for large clubs/museums/manufacturers/private-cloud — unlimited seats + custom SLA + dedicated support + white-label",
            tier: SubscriptionTier.Enterprise,
            planType: PlanType.Public,
            monthlyPriceCents: 0, // Custom — "call sales"
            features: PlanFeatures.CreateEnterprise(),
            displayOrder: 7);

        // Enterprise plans are quote/invoice driven, so the price IDs are contract markers.
        enterprisePlan.SetStripePriceIds("price_enterprise_custom_contract", "price_enterprise_custom_contract");
        // Metadata values here are strings, so contact_sales is the text "true" and not a bool.
        enterprisePlan.Metadata["pricing_status"] = "CustomContract";
        enterprisePlan.Metadata["contact_sales"] = "true";
        enterprisePlan.Metadata["stripe_product_id"] = "prod_enterprise_custom";
        plans.Add(enterprisePlan);

        return plans;
    }
}

/// <summary>
/// Factory methods to help with plan seeding
/// </summary>
public static class PlanFeaturesFactory
{
    /// <summary>
    /// Creates Starter plan features (30-day trial)
    /// </summary>
    public static PlanFeatures CreateStarter()
    {
        return PlanFeatures.CreateStarter();
    }

    /// <summary>
    /// Creates Hobbyist plan features
    /// </summary>
    public static PlanFeatures CreateHobbyist()
    {
        return PlanFeatures.CreateHobbyist();
    }

    /// <summary>
    /// Backward-compatibility alias for <see cref="CreateHobbyist"/>.
    /// </summary>
    public static PlanFeatures CreateBasic()
    {
        // This returns the same features as CreateHobbyist, so both names give identical results.
        return PlanFeatures.CreateHobbyist();
    }

    /// <summary>
    /// Creates Family plan features
    /// </summary>
    public static PlanFeatures CreateFamily()
    {
        return PlanFeatures.CreateFamily();
    }

    /// <summary>
    /// Creates Professional plan features
    /// </summary>
    public static PlanFeatures CreatePro()
    {
        return PlanFeatures.CreatePro();
    }

    /// <summary>
    /// Creates Club plan features
    /// </summary>
    public static PlanFeatures CreateClub()
    {
        return PlanFeatures.CreateClub();
    }

    /// <summary>
    /// Creates Museum plan features
    /// </summary>
    public static PlanFeatures CreateMuseum()
    {
        return PlanFeatures.CreateMuseum();
    }

    /// <summary>
    /// Creates Creator plan features (paid content-creator tier)
    /// </summary>
    public static PlanFeatures CreateCreator()
    {
        return PlanFeatures.CreateCreator();
    }

    /// <summary>
    /// Creates Enterprise plan features (custom-priced tier)
    /// </summary>
    public static PlanFeatures CreateEnterprise()
    {
        return PlanFeatures.CreateEnterprise();
    }
}
