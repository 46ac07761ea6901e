/*
 * Tracks a user's connected payment account within an organization, along with the capability
 * flags reported for it. Create checks the identifiers, starts with every flag false and raises a
 * created event. UpdateStatus then overwrites the flags and, the first time all three are true,
 * promotes the account through MarkOnboardingComplete, which raises a second event. The two query
 * methods derive readiness from the flags and the soft-delete marker.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities
{
    public class StripeConnectedAccount : BaseEntity, ITenantEntity
    {
        public Guid OrganizationId { get; set; }
        public Guid UserId { get; private set; }
        public string StripeAccountId { get; private set; } = string.Empty;
        public bool IsOnboardingComplete { get; private set; }
        public bool DetailsSubmitted { get; private set; }
        public bool ChargesEnabled { get; private set; }
        public bool PayoutsEnabled { get; private set; }

        // EF Core constructor
        private StripeConnectedAccount() { }

        public static StripeConnectedAccount Create(Guid userId, Guid organizationId, string stripeAccountId)
        {
            if (userId == Guid.Empty)
                throw new ArgumentException("User ID is required", nameof(userId));

            if (organizationId == Guid.Empty)
                throw new ArgumentException("Organization ID is required", nameof(organizationId));

            // The prefix check runs on the untrimmed value, so leading whitespace makes it fail,
            // while trailing whitespace passes and is removed by Trim below.
            if (string.IsNullOrWhiteSpace(stripeAccountId))
                throw new ArgumentException("Stripe account ID is required", nameof(stripeAccountId));

            if (!stripeAccountId.StartsWith("acct_", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Invalid Stripe account ID format", nameof(stripeAccountId));

            var account = new StripeConnectedAccount
            {
                UserId = userId,
                OrganizationId = organizationId,
                StripeAccountId = stripeAccountId.Trim(),
                IsOnboardingComplete = false,
                DetailsSubmitted = false,
                ChargesEnabled = false,
                PayoutsEnabled = false,
                CreatedAt = DateTime.UtcNow
            };

            account.AddDomainEvent(new StripeConnectedAccountCreatedEvent(account));

            return account;
        }

        public void MarkOnboardingComplete()
        {
            // Returning early keeps the onboarding-completed event from being raised more than
            // once per account.
            if (IsOnboardingComplete)
                return;

            IsOnboardingComplete = true;
            UpdatedAt = DateTime.UtcNow;

            AddDomainEvent(new StripeConnectedAccountOnboardingCompletedEvent(this));
        }

        public void UpdateStatus(bool detailsSubmitted, bool chargesEnabled, bool payoutsEnabled)
        {
            DetailsSubmitted = detailsSubmitted;
            ChargesEnabled = chargesEnabled;
            PayoutsEnabled = payoutsEnabled;
            UpdatedAt = DateTime.UtcNow;

            // Onboarding only moves forward: if a later update sets a flag back to false, the
            // flags change but IsOnboardingComplete stays true.
            if (detailsSubmitted && chargesEnabled && payoutsEnabled && !IsOnboardingComplete)
            {
                MarkOnboardingComplete();
            }
        }

        /// <summary>
        /// Needs only ChargesEnabled, whereas IsFullyOperational below also requires payouts and
        /// submitted details; neither method reads IsOnboardingComplete.
        /// </summary>
        public bool CanAcceptPayments()
        {
            return ChargesEnabled && !IsDeleted;
        }

        public bool IsFullyOperational()
        {
            return ChargesEnabled && PayoutsEnabled && DetailsSubmitted && !IsDeleted;
        }
    }

    public class StripeConnectedAccountCreatedEvent : IDomainEvent
    {
        public StripeConnectedAccount Account { get; }
        /// <summary>
        /// Set when the event object is constructed, which happens inside the entity method that
        /// raises it.
        /// </summary>
        public DateTime OccurredAt { get; }

        public StripeConnectedAccountCreatedEvent(StripeConnectedAccount account)
        {
            Account = account;
            OccurredAt = DateTime.UtcNow;
        }
    }

    public class StripeConnectedAccountOnboardingCompletedEvent : IDomainEvent
    {
        public StripeConnectedAccount Account { get; }
        public DateTime OccurredAt { get; }

        public StripeConnectedAccountOnboardingCompletedEvent(StripeConnectedAccount account)
        {
            Account = account;
            OccurredAt = DateTime.UtcNow;
        }
    }
}
