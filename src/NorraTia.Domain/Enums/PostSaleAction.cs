namespace NorraTia.Domain.Enums;

/// <summary>
/// What happens to a catalog item after it is sold.
/// </summary>
public enum PostSaleAction
{
    ClearOnly = 0,
    TransferAndClear = 1,
    PermanentlyRemove = 2,
    RemoveFromInventory = 3,
    TransferToBuyer = 4,
    DeleteFromCatalog = 5
}
