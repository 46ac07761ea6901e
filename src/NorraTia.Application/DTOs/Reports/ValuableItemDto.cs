/*
 * Reports one item's current value next to its purchase price and an appreciation percentage;
 * nothing here computes that percentage.
 */
namespace NorraTia.Application.DTOs.Reports;

public class ValuableItemDto
{
    public Guid Id { get; set; }
    public string ReportingMark { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string? RoadNumber { get; set; }
    public decimal CurrentValue { get; set; }
    public decimal PurchasePrice { get; set; }
    public decimal AppreciationPercent { get; set; }
}
