namespace NorraTia.Application.DTOs.Reports;

/// <summary>
/// Monthly data point for collection growth: items added and total value.
/// </summary>
public class CollectionGrowthData
{
    /// <summary>
    /// Year and Month are separate fields; no check here keeps Month within 1 to 12.
    /// </summary>
    public int Year { get; set; }
    public int Month { get; set; }
    public int ItemsAdded { get; set; }
    public decimal TotalValue { get; set; }
}
