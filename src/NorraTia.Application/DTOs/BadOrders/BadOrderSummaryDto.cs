/*
 * Tells whether one rolling stock item has an active bad order, with optional severity and days
 * out.
 */
namespace NorraTia.Application.DTOs.BadOrders;

public class BadOrderSummaryDto
{
    public Guid RollingStockId { get; set; }
    public bool HasActiveBadOrder { get; set; }
    public string? Severity { get; set; }
    public int? DaysOut { get; set; }
}
