/*
 * Input for changing an existing rolling stock item, covering identity, model, dimensions,
 * electrical, condition, purchase, location, notes, tags and custom fields. Every property is
 * nullable, value types included, so a request can leave any field unset. How an unset field is
 * applied is decided by the code that consumes this object.
 */
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.DTOs.RollingStock;

public class UpdateRollingStockDto
{
    public string? ReportingMark { get; set; }
    public string? RoadName { get; set; }
    public string? RoadNumber { get; set; }
    public RollingStockType? Type { get; set; }
    public string? Scale { get; set; }
    public string? Manufacturer { get; set; }
    public string? ModelNumber { get; set; }
    public string? ManufacturerSku { get; set; }
    public int? YearManufactured { get; set; }
    public decimal? Length { get; set; }
    public decimal? Width { get; set; }
    public decimal? Height { get; set; }
    public decimal? Weight { get; set; }
    public string? Color { get; set; }
    public string? AarType { get; set; }
    public string? SubType { get; set; }
    public string? Era { get; set; }
    public string? Class { get; set; }
    public string? CouplerType { get; set; }
    public string? TruckType { get; set; }
    public bool? HasSound { get; set; }
    public bool? HasDcc { get; set; }
    public string? DccAddress { get; set; }
    public ItemCondition? Condition { get; set; }
    public decimal? PurchasePrice { get; set; }
    public DateTime? PurchaseDate { get; set; }
    public string? PurchaseFrom { get; set; }
    public Guid? LocationId { get; set; }
    public string? StorageLocation { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// Tags and CustomFields have no initializer, unlike in the read DTOs, so an omitted collection
    /// stays null and can be told apart from an empty one.
    /// </summary>
    public List<string>? Tags { get; set; }
    public Dictionary<string, object>? CustomFields { get; set; }
}
