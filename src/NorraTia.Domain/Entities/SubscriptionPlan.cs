/*
 * Defines a subscription plan: its tier, plan type, prices in cents, monthly credits, features and
 * matching payment-provider price ids. Create checks the essentials and leaves the annual price
 * and both price ids unset. Each later mutator changes one aspect and refreshes UpdatedAt, and
 * Activate and Deactivate toggle IsActive.
 */
using NorraTia.SharedKernel;
using NorraTia.Domain.Enums;
using NorraTia.Domain.ValueObjects;

namespace NorraTia.Domain.Entities
{
    public class SubscriptionPlan : BaseEntity
    {
        public string Name { get; private set; } = string.Empty;
        public string Description { get; private set; } = string.Empty;
        public SubscriptionTier Tier { get; private set; }
        public PlanType PlanType { get; private set; }
        public int? TrialDurationDays { get; private set; }
        /// <summary>
        /// Prices are whole cents, so 1999 stands for 19.99.
        /// </summary>
        public int MonthlyPriceCents { get; private set; }
        public int? AnnualPriceCents { get; private set; }
        public int MonthlyCredits { get; private set; }
        public string? StripeMonthlyPriceId { get; private set; }
        public string? StripeAnnualPriceId { get; private set; }
        public int DisplayOrder { get; private set; }
        public PlanFeatures Features { get; private set; } = new();
        public bool IsActive { get; private set; } = true;
        public Dictionary<string, object> Metadata { get; private set; } = new();

        public virtual ICollection<OrganizationSubscription> Subscriptions { get; private set; } = new List<OrganizationSubscription>();

        private SubscriptionPlan() { }

        public static SubscriptionPlan Create(
            string name,
            string description,
            SubscriptionTier tier,
            PlanType planType,
            int monthlyPriceCents,
            PlanFeatures features,
            int displayOrder = 0,
            int? trialDurationDays = null)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("Plan name is required", nameof(name));

            if (monthlyPriceCents < 0)
                throw new ArgumentException("Price cannot be negative", nameof(monthlyPriceCents));

            // A TimedTrial plan must carry a trial length; other plan types may pass one, and it
            // is stored as given.
            if (planType == PlanType.TimedTrial && !trialDurationDays.HasValue)
                throw new ArgumentException("Trial duration is required for TimedTrial plans", nameof(trialDurationDays));

            // AnnualPriceCents, the Stripe price ids and Metadata are not set here and keep their
            // defaults until UpdatePricing or SetStripePriceIds is called.
            return new SubscriptionPlan
            {
                Name = name,
                Description = description,
                Tier = tier,
                PlanType = planType,
                TrialDurationDays = trialDurationDays,
                MonthlyPriceCents = monthlyPriceCents,
                Features = features,
                DisplayOrder = displayOrder,
                CreatedAt = DateTime.UtcNow
            };
        }

        public void UpdateDetails(string name, string description)
        {
            Name = name;
            Description = description;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Both prices are replaced together, so calling UpdatePricing(1999) without an annual
        /// price sets AnnualPriceCents back to null.
        /// </summary>
        public void UpdatePricing(int monthlyPriceCents, int? annualPriceCents = null)
        {
            if (monthlyPriceCents < 0)
                throw new ArgumentException("Price cannot be negative", nameof(monthlyPriceCents));

            MonthlyPriceCents = monthlyPriceCents;
            AnnualPriceCents = annualPriceCents;
            UpdatedAt = DateTime.UtcNow;
        }

        public void SetStripePriceIds(string monthlyPriceId, string annualPriceId)
        {
            StripeMonthlyPriceId = monthlyPriceId;
            StripeAnnualPriceId = annualPriceId;
            UpdatedAt = DateTime.UtcNow;
        }

        public void UpdateFeatures(PlanFeatures features)
        {
            Features = features;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Activate and Deactivate do not check the current state, so repeating either call still
        /// refreshes UpdatedAt.
        /// </summary>
        public void Activate()
        {
            IsActive = true;
            UpdatedAt = DateTime.UtcNow;
        }

        public void Deactivate()
        {
            IsActive = false;
            UpdatedAt = DateTime.UtcNow;
        }
    }
}
