/*
 * One commodity of the waybill catalog with its car types, per-car weight and handling flags.
 */
namespace NorraTia.Application.DTOs.RailCommand;

/// <summary>
/// One commodity of the waybill catalog.
/// </summary>
public class CommodityTypeDto
{
    public int Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string DefaultCarType { get; set; } = string.Empty;
    /// <summary>
    /// AlternateCarTypes is a single nullable string, while DefaultCarType starts as an empty
    /// string.
    /// </summary>
    public string? AlternateCarTypes { get; set; }
    public decimal WeightPerCarTons { get; set; }
    public bool IsPerishable { get; set; }
    public bool IsHazmat { get; set; }
    public bool IsBulk { get; set; }
}
