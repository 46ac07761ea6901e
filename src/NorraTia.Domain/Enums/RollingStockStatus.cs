namespace NorraTia.Domain.Enums;

/// <summary>
/// Status of a rolling stock record.
/// </summary>
public enum RollingStockStatus
{
    Active = 0,
    Draft = 1,
    Archived = 2,
    Available = 3
}
