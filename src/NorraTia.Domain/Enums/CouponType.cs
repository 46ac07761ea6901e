/*
 * Lists the kinds of discount a coupon can apply.
 */
namespace NorraTia.Domain.Enums
{
    public enum CouponType
    {
        /// <summary>
        /// No explicit values, so these number 0 to 3 in order.
        /// </summary>
        Percentage,
        FixedAmount,
        FreeTrial,
        FirstMonthFree
    }
}
