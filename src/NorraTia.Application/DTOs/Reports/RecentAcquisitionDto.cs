/*
 * Lists one recently bought item, with its identifying marks, type, purchase date and price, for
 * reports.
 */
namespace NorraTia.Application.DTOs.Reports;

public class RecentAcquisitionDto
{
    public Guid Id { get; set; }
    public string ReportingMark { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string? RoadNumber { get; set; }
    public DateTime PurchaseDate { get; set; }
    public decimal PurchasePrice { get; set; }
}
