/*
 * Holds one organization's lending rules as settable properties covering loan length, item limits,
 * renewals, grace period and fees, penalties, condition photos, notifications and public viewing.
 * Create takes optional arguments whose defaults match the property initializers. A policy built
 * from only an organization ID therefore equals one made with new and the ID assigned. Neither the
 * properties nor Create check values, so each rule holds exactly what was assigned.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities
{
    public class LoanPolicy : BaseEntity, ITenantEntity
    {
        // Basic loan durations
        public int DefaultLoanDurationDays { get; set; } = 14;
        public int MaxLoanDurationDays { get; set; } = 30;

        // Limits
        public int MaxItemsPerMember { get; set; } = 5;

        // Renewals
        public bool AllowRenewals { get; set; } = true;
        public int MaxRenewals { get; set; } = 2;
        /// <summary>
        /// Create never assigns MaxRenewalCount, so a policy made through Create keeps 2 here
        /// whatever maxRenewals is passed. For example, Create(org, maxRenewals: 5) gives
        /// MaxRenewals 5 and MaxRenewalCount 2.
        /// </summary>
        public int MaxRenewalCount { get; set; } = 2;
        public bool AllowOverdueRenewal { get; set; }

        // Grace period and fees
        public int GracePeriodDays { get; set; } = 2;
        /// <summary>
        /// Both fee properties are nullable, so a policy can carry no loan fee or late fee at all.
        /// Create leaves them null unless values are passed.
        /// </summary>
        public decimal? LoanFee { get; set; }
        public decimal? LateFeePerDay { get; set; }

        // Penalties
        public bool BlockMembersWithOverdueItems { get; set; } = true;
        public int SuspensionDaysForLateReturn { get; set; }

        // Conditions
        public bool RequireConditionCheck { get; set; } = true;
        public bool RequirePhotoOnCheckout { get; set; }
        public bool RequirePhotoOnReturn { get; set; }

        // Notifications
        public bool SendReturnConfirmation { get; set; } = true;
        public bool SendOverdueNotice { get; set; } = true;
        public int SendReminderBeforeDueDays { get; set; } = 3;

        // Public Loaning (per-entity settings)
        public bool AllowNonMemberViewing { get; set; }
        public bool AllowPurchaseOption { get; set; }

        public Guid OrganizationId { get; set; }
        public virtual Organization? Organization { get; set; }

        /// <summary>
        /// Copies every argument straight onto the new policy without range or consistency checks.
        /// For example, defaultLoanDurationDays 45 with maxLoanDurationDays 30 is accepted as is,
        /// and an empty organization ID is not rejected here, unlike LoanPayment.Create.
        /// </summary>
        public static LoanPolicy Create(
            Guid organizationId,
            int defaultLoanDurationDays = 14,
            int maxLoanDurationDays = 30,
            int maxItemsPerMember = 5,
            bool allowRenewals = true,
            int maxRenewals = 2,
            bool allowOverdueRenewal = false,
            int gracePeriodDays = 2,
            decimal? loanFee = null,
            decimal? lateFeePerDay = null,
            bool blockMembersWithOverdueItems = true,
            bool requireConditionCheck = true,
            int suspensionDaysForLateReturn = 0,
            bool sendReturnConfirmation = true,
            bool sendOverdueNotice = true,
            int sendReminderBeforeDueDays = 3,
            bool requirePhotoOnCheckout = false,
            bool requirePhotoOnReturn = false,
            bool allowNonMemberViewing = false,
            bool allowPurchaseOption = false)
        {
            return new LoanPolicy
            {
                OrganizationId = organizationId,
                DefaultLoanDurationDays = defaultLoanDurationDays,
                MaxLoanDurationDays = maxLoanDurationDays,
                MaxItemsPerMember = maxItemsPerMember,
                AllowRenewals = allowRenewals,
                MaxRenewals = maxRenewals,
                AllowOverdueRenewal = allowOverdueRenewal,
                GracePeriodDays = gracePeriodDays,
                LoanFee = loanFee,
                LateFeePerDay = lateFeePerDay,
                BlockMembersWithOverdueItems = blockMembersWithOverdueItems,
                RequireConditionCheck = requireConditionCheck,
                SuspensionDaysForLateReturn = suspensionDaysForLateReturn,
                SendReturnConfirmation = sendReturnConfirmation,
                SendOverdueNotice = sendOverdueNotice,
                SendReminderBeforeDueDays = sendReminderBeforeDueDays,
                RequirePhotoOnCheckout = requirePhotoOnCheckout,
                RequirePhotoOnReturn = requirePhotoOnReturn,
                AllowNonMemberViewing = allowNonMemberViewing,
                AllowPurchaseOption = allowPurchaseOption
            };
        }
    }
}
