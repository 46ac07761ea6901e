using NorraTia.Domain.Enums;

namespace NorraTia.Application.DTOs.Reports;

/// <summary>
/// DTO for items with the highest value appreciation (current value vs purchase price).
/// </summary>
public class AppreciatingItemDto
{
    /// <summary>
    /// Ranks items by appreciation.
    /// </summary>
    public Guid Id { get; set; }
    public string ReportingMark { get; set; } = string.Empty;
    public string? RoadNumber { get; set; }
    public string Type { get; set; } = string.Empty;
    public decimal PurchasePrice { get; set; }
    public decimal CurrentValue { get; set; }
    /// <summary>
    /// For example, bought at 40 and now worth 50, the amount is 10 and the percent is 25.
    /// </summary>
    public decimal AppreciationAmount { get; set; }
    public decimal AppreciationPercent { get; set; }
}
