/*
 * Plain data shapes for five reports: inventory, valuation, museum exhibits, club membership and
 * marketplace sales. Each report carries its generation time, the filter it was built with where
 * it has one, totals, item rows and ReportBreakdown lists; the classes hold values only and
 * compute nothing. Strings and collections start empty rather than null, so a report with no rows
 * still has empty lists and empty text.
 */
namespace NorraTia.Application.Services;

/// <summary>One group of a report breakdown: its label, how many items and their value.</summary>
public class ReportBreakdown
{
    /// <summary>
    /// The group's label, such as one scale, type, manufacturer, condition, location, era, role or
    /// month in the lists that use this class.
    /// </summary>
    public string Category { get; set; } = string.Empty;
    public int Count { get; set; }
    /// <summary>
    /// Money values here and in the reports are decimal, which keeps amounts free of binary
    /// floating-point rounding.
    /// </summary>
    public decimal Value { get; set; }
}

public class InventoryReportFilter
{
    /// <summary>
    /// Every filter field is nullable, so an unset field can be told apart from an empty or zero
    /// one.
    /// </summary>
    public string? Scale { get; set; }
    public string? Type { get; set; }
    public string? Manufacturer { get; set; }
    public string? Condition { get; set; }
    public decimal? MinValue { get; set; }
    public decimal? MaxValue { get; set; }
}

public class InventoryReportItem
{
    public Guid Id { get; set; }
    public string RoadName { get; set; } = string.Empty;
    public string RoadNumber { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string Scale { get; set; } = string.Empty;
    public string Manufacturer { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public string Condition { get; set; } = string.Empty;
    public decimal PurchasePrice { get; set; }
    public decimal CurrentValue { get; set; }
    /// <summary>
    /// Nullable, so an item may have no acquisition date, unlike the text fields, which default to
    /// empty.
    /// </summary>
    public DateTime? AcquiredDate { get; set; }
    public string Notes { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, unlike LocationName on museum exhibit rows, which defaults to empty text.
    /// </summary>
    public string? LocationName { get; set; }
}

public class InventoryReportData
{
    public Guid OrganizationId { get; set; }
    public DateTime GeneratedAt { get; set; }
    /// <summary>
    /// Defaults to a new filter, so Filter is not null unless a caller sets it so.
    /// </summary>
    public InventoryReportFilter Filter { get; set; } = new();
    public int TotalItems { get; set; }
    public decimal TotalValue { get; set; }
    public decimal TotalPurchasePrice { get; set; }
    public decimal AverageValue { get; set; }
    /// <summary>
    /// Items holds the rows; the By lists hold grouped counts and values over the same report.
    /// </summary>
    public List<InventoryReportItem> Items { get; set; } = new();
    public List<ReportBreakdown> ByScale { get; set; } = new();
    public List<ReportBreakdown> ByType { get; set; } = new();
    public List<ReportBreakdown> ByManufacturer { get; set; } = new();
    public List<ReportBreakdown> ByCondition { get; set; } = new();
}

/// <summary>Purchase-date window of the valuation report.</summary>
public class ValuationReportFilter
{
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
}

public class ValuationReportData
{
    public Guid OrganizationId { get; set; }
    public DateTime GeneratedAt { get; set; }
    public ValuationReportFilter Filter { get; set; } = new();
    public int TotalItems { get; set; }
    public decimal TotalCurrentValue { get; set; }
    public decimal TotalPurchasePrice { get; set; }
    public decimal TotalAppreciation { get; set; }
    public decimal AppreciationPercentage { get; set; }
    public decimal AverageCurrentValue { get; set; }
    public decimal AveragePurchasePrice { get; set; }
    /// <summary>
    /// Both lists reuse InventoryReportItem, so they carry purchase price and current value per
    /// row.
    /// </summary>
    public List<InventoryReportItem> TopValuedItems { get; set; } = new();
    public List<InventoryReportItem> HighestAppreciation { get; set; } = new();
    public List<ReportBreakdown> ByCategory { get; set; } = new();
}

public class MuseumExhibitsReportFilter
{
    public string? LocationName { get; set; }
    /// <summary>
    /// Defaults to false when not set.
    /// </summary>
    public bool OnDisplayOnly { get; set; }
}

public class MuseumExhibitItem
{
    public Guid Id { get; set; }
    public string RoadName { get; set; } = string.Empty;
    public string RoadNumber { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string Scale { get; set; } = string.Empty;
    public string Manufacturer { get; set; } = string.Empty;
    public string Era { get; set; } = string.Empty;
    public string LocationName { get; set; } = string.Empty;
    /// <summary>
    /// A per-item flag; the report's OnDisplay, InStorage and Unlocated fields are counts.
    /// </summary>
    public bool IsOnDisplay { get; set; }
    public decimal CurrentValue { get; set; }
    public string Description { get; set; } = string.Empty;
}

public class MuseumExhibitsReportData
{
    public Guid OrganizationId { get; set; }
    public DateTime GeneratedAt { get; set; }
    public MuseumExhibitsReportFilter Filter { get; set; } = new();
    public int TotalItems { get; set; }
    /// <summary>
    /// Counts over the report's items, kept as int like TotalItems.
    /// </summary>
    public int OnDisplay { get; set; }
    public int InStorage { get; set; }
    public int Unlocated { get; set; }
    public decimal TotalValue { get; set; }
    public List<MuseumExhibitItem> Items { get; set; } = new();
    public List<ReportBreakdown> ByLocation { get; set; } = new();
    public List<ReportBreakdown> ByEra { get; set; } = new();
}

public class ClubMemberItem
{
    public Guid UserId { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string Role { get; set; } = string.Empty;
    public DateTime JoinedAt { get; set; }
    public int PostCount { get; set; }
    /// <summary>
    /// Nullable, so a member may have no recorded activity.
    /// </summary>
    public DateTime? LastActivityAt { get; set; }
}

public class ClubMembershipReportData
{
    public Guid ClubId { get; set; }
    public string ClubName { get; set; } = string.Empty;
    public DateTime GeneratedAt { get; set; }
    public int TotalMembers { get; set; }
    public int ActiveMembers { get; set; }
    public int PendingMembers { get; set; }
    public int SuspendedMembers { get; set; }
    public List<ClubMemberItem> Members { get; set; } = new();
    public List<ReportBreakdown> ByRole { get; set; } = new();
    /// <summary>
    /// RecentJoins and TopContributors reuse ClubMemberItem, so they share the shape of Members.
    /// </summary>
    public List<ClubMemberItem> RecentJoins { get; set; } = new();
    public List<ClubMemberItem> TopContributors { get; set; } = new();
}

/// <summary>Sale-date window of the marketplace sales report.</summary>
public class MarketplaceSalesReportFilter
{
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
}

public class MarketplaceSaleItem
{
    public Guid ListingId { get; set; }
    public string ItemName { get; set; } = string.Empty;
    public decimal SalePrice { get; set; }
    public DateTime SaleDate { get; set; }
    public string BuyerName { get; set; } = string.Empty;
}

public class MarketplaceSalesReportData
{
    public Guid OrganizationId { get; set; }
    public DateTime GeneratedAt { get; set; }
    public MarketplaceSalesReportFilter Filter { get; set; } = new();
    public int TotalSales { get; set; }
    public decimal TotalRevenue { get; set; }
    public decimal AverageSalePrice { get; set; }
    public List<MarketplaceSaleItem> TopSales { get; set; } = new();
    /// <summary>
    /// Monthly groups use ReportBreakdown, with Count and Value per month.
    /// </summary>
    public List<ReportBreakdown> SalesByMonth { get; set; } = new();
}
