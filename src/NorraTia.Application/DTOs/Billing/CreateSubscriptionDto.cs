using NorraTia.Domain.Entities;

namespace NorraTia.Application.DTOs.Billing
{
    /// <summary>
    /// CreateSubscriptionDto.cs
    /// Request DTO for creating a new subscription
    /// </summary>
    public class CreateSubscriptionDto
    {
        /// <summary>
        /// ID of the subscription plan
        /// </summary>
        public Guid SubscriptionPlanId { get; set; }

        /// <summary>
        /// Billing interval the subscription renews on
        /// </summary>
        public BillingInterval BillingInterval { get; set; }

        /// <summary>
        /// Whether to start in trial mode
        /// </summary>
        public bool StartTrial { get; set; }
    }
}
