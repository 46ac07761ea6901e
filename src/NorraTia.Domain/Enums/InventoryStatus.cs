namespace NorraTia.Domain.Enums
{
    /// <summary>
    /// Item status in the inventory.
    /// </summary>
    public enum InventoryStatus
    {
        /// <summary>
        /// Available is 0, so an unset item status reads as Available.
        /// </summary>
        Available = 0,
        InMaintenance = 1,
        OnLoan = 2,
        ForSale = 3,
        Sold = 4,
        InStorage = 5,
        OnDisplay = 6,
        Missing = 7,
        Retired = 8
    }
}
