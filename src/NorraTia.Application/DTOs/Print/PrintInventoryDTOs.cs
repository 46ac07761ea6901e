using System.Text.Json.Serialization;

namespace NorraTia.Application.DTOs.Print;

/// <summary>
/// Layout used when printing the inventory list.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum InventoryListLayout
{
    /// <summary>
    /// Serialized by name because of JsonStringEnumConverter; renaming a member breaks existing
    /// JSON.
    /// </summary>
    Condensed,
    Standard,
    Gallery
}

/// <summary>
/// Sort direction for printed inventory lists.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SortDirection
{
    /// <summary>
    /// Serialized as strings, so clients send "Ascending" or "Descending", not numbers.
    /// </summary>
    Ascending,
    Descending
}

/// <summary>
/// What to print in an inventory list: which items, in what order, with which columns and totals.
/// </summary>
public class InventoryListPrintOptions
{
    public InventoryListLayout Layout { get; set; } = InventoryListLayout.Standard;
    public List<Guid>? SelectedItemIds { get; set; }
    public string? ScaleFilter { get; set; }
    public string? StatusFilter { get; set; }
    public decimal? MinValue { get; set; }
    public decimal? MaxValue { get; set; }
    public string? SortBy { get; set; }
    public SortDirection SortDirection { get; set; }
    public PrintPageSize PageSize { get; set; }
    public PrintPageOrientation Orientation { get; set; }
    public bool IncludeHeader { get; set; } = true;
    public string ReportTitle { get; set; } = "Inventory List";
    public bool IncludePageNumbers { get; set; } = true;
    public bool IncludeTotalCount { get; set; } = true;
    public bool IncludeTotalValue { get; set; } = true;
    public List<string> SelectedColumns { get; set; } = ["RoadName", "RoadNumber", "ReportingMark", "Type", "Scale", "Condition", "Manufacturer", "Value"];
}

/// <summary>
/// Which sections to print on an item detail sheet.
/// </summary>
public class ItemDetailPrintOptions
{
    public PrintPageSize PageSize { get; set; }
    public PrintPageOrientation Orientation { get; set; }
    public bool IncludeQrCode { get; set; } = true;
    public bool ShowIdentification { get; set; } = true;
    public bool ShowManufacturer { get; set; } = true;
    public bool ShowPhysicalDetails { get; set; } = true;
    public bool ShowValuation { get; set; } = true;
    public bool ShowLocation { get; set; } = true;
    public bool ShowNotes { get; set; } = true;
    public bool IncludeVerificationHash { get; set; } = true;
}
