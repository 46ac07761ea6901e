/*
 * Records one plan change for an organization's subscription, written once through Create with the
 * previous plan, the new plan, the user who made the change and an optional trial end.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities
{
    public class SubscriptionChangeHistory : BaseEntity
    {
        public Guid OrganizationId { get; set; }
        public virtual Organization Organization { get; private set; } = null!;

        public Guid OrganizationSubscriptionId { get; set; }
        public virtual OrganizationSubscription OrganizationSubscription { get; private set; } = null!;

        public Guid? PreviousPlanId { get; set; }
        public virtual SubscriptionPlan? PreviousPlan { get; private set; }

        public Guid NewPlanId { get; set; }
        public virtual SubscriptionPlan NewPlan { get; private set; } = null!;

        public Guid ChangedByUserId { get; set; }

        public string AdminNote { get; set; } = string.Empty;

        public DateTime? TrialEndDate { get; set; }

        public DateTime ChangedAt { get; set; }

        private SubscriptionChangeHistory() { }

        /// <summary>
        /// The userSubscriptionId argument is stored as OrganizationSubscriptionId, a null
        /// adminNote is kept as an empty string, and previousPlanId may be null.
        /// </summary>
        public static SubscriptionChangeHistory Create(
            Guid organizationId,
            Guid userSubscriptionId,
            Guid? previousPlanId,
            Guid newPlanId,
            string adminNote,
            Guid changedByUserId,
            DateTime? trialEndDate = null)
        {
            // ChangedAt and CreatedAt come from two separate UtcNow reads, so they can differ
            // slightly.
            return new SubscriptionChangeHistory
            {
                OrganizationId = organizationId,
                OrganizationSubscriptionId = userSubscriptionId,
                PreviousPlanId = previousPlanId,
                NewPlanId = newPlanId,
                AdminNote = adminNote ?? string.Empty,
                ChangedByUserId = changedByUserId,
                TrialEndDate = trialEndDate,
                ChangedAt = DateTime.UtcNow,
                CreatedAt = DateTime.UtcNow
            };
        }
    }
}
