namespace NorraTia.Domain.Enums;

/// <summary>
/// Ownership disposition of rolling stock in personal collections.
/// Tracks whether the item is physically present or referenced.
/// </summary>
public enum EquipmentDisposition
{
    /// <summary>Item is physically owned and in the collection</summary>
    PhysicallyOwned = 1,

    /// <summary>Item has been ordered but not yet received</summary>
    OnOrder = 2,

    /// <summary>Item is on the wish list for future acquisition</summary>
    WishList = 3,

    /// <summary>Digital/virtual equipment — spotting scope tracking without physical presence</summary>
    Virtual = 4,

    /// <summary>At a museum site — documented visit during spotting session</summary>
    MuseumVisit = 5,

    /// <summary>Scale model kit or research reference catalog entry</summary>
    ResearchReference = 6,

    /// <summary>Item was physically owned previously but has been sold, traded, or discarded</summary>
    PreviouslyOwned = 7,

    /// <summary>Item is currently out on loan to another member, library, or exhibition</summary>
    OnLoan = 8,

    /// <summary>Item is owned but sitting in dry dock or climate-controlled storage</summary>
    InStorage = 9,

    /// <summary>Item is actively on display in a primary operating layout or exhibition showcase</summary>
    OnDisplay = 10
}

/// <summary>
/// Physical condition of a piece of equipment.
/// </summary>
public enum EquipmentCondition
{
    /// <summary>
    /// Starts at 1, so 0 is not a named condition. Values rise as the condition gets worse, up to
    /// Damaged, with UnderRepair last.
    /// </summary>
    Excellent = 1,
    Good = 2,
    Fair = 3,
    Poor = 4,
    Damaged = 5,
    UnderRepair = 6,
    Missing = 7
}

/// <summary>
/// Extended acquisition disposition types for library circulation.
/// </summary>
public enum LoanStatus
{
    /// <summary>
    /// Starts at 1, so a zero value matches no status. The comma after Purchased is allowed in C#.
    /// </summary>
    Active = 1,
    Returned = 2,
    Overdue = 3,
    Lost = 4,
    ReturnedDamaged = 5,
    Extended = 6,
    Reserved = 7,
    Purchased = 8,
    Damaged = 9,
    CheckedOut = Active
}
