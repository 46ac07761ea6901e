using NorraTia.Domain.Entities;

namespace NorraTia.Application.DTOs.Billing
{
    /// <summary>
    /// UpdateSubscriptionDto.cs
    /// Request DTO for updating a subscription
    /// </summary>
    public class UpdateSubscriptionDto
    {
        /// <summary>
        /// New plan ID to upgrade/downgrade to
        /// </summary>
        public Guid? NewPlanId { get; set; }

        /// <summary>
        /// New billing interval
        /// </summary>
        public BillingInterval? NewBillingInterval { get; set; }
    }
}
