/*
 * Holds a cloud cost total for a period, when it was last updated, and a cost per service.
 */
namespace NorraTia.Application.DTOs.Analytics;

// GCP Cost Response DTOs
public class GCPCostData
{
    public decimal TotalCost { get; set; }
    public string Period { get; set; } = string.Empty;
    public DateTime LastUpdated { get; set; }
    /// <summary>
    /// String keys map to decimal costs; the dictionary starts empty rather than null.
    /// </summary>
    public Dictionary<string, decimal> Services { get; set; } = new();
}
