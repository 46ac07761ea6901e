/*
 * Lists the stages of a marketplace listing.
 */
namespace NorraTia.Domain.Enums
{
    public enum ListingStatus
    {
        /// <summary>
        /// Draft is 0, so an unset status reads as Draft.
        /// </summary>
        Draft = 0,
        Active = 1,
        OnHold = 2,
        Sold = 3,
        Expired = 4,
        Cancelled = 5,
        Available = 6
    }
}
