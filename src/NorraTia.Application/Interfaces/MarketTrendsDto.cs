namespace NorraTia.Application.Interfaces;

/// <summary>
/// Market trends and analytics data
/// </summary>
public class MarketTrendsDto
{
    /// <summary>
    /// Year-to-date growth given as a percent.
    /// </summary>
    public decimal YtdGrowthPercent { get; set; }
    public int HotCategoriesCount { get; set; }
    public int ActiveListings { get; set; }
    public int AvgDaysToSell { get; set; }
    
    public List<ChartDataPointDto> ChartData { get; set; } = new();
    public List<TrendingItemDto> TrendingUp { get; set; } = new();
    public List<TrendingItemDto> TrendingDown { get; set; } = new();
    public List<HotCategoryDto> HotCategories { get; set; } = new();
    /// <summary>
    /// Reuses HotCategoryDto, so manufacturers fill Name the same way categories do.
    /// </summary>
    public List<HotCategoryDto> HotManufacturers { get; set; } = new();
    public List<MarketIndicatorDto> MarketIndicators { get; set; } = new();
    public List<RecentSaleDto> RecentSales { get; set; } = new();
}

/// <summary>
/// Hot category or manufacturer data
/// </summary>
public class HotCategoryDto
{
    public string Name { get; set; } = string.Empty;
    public int ListingCount { get; set; }
    public decimal Growth { get; set; }
    /// <summary>
    /// Whole-number share used for bar width, separate from Growth, which is a decimal change.
    /// </summary>
    public int Percentage { get; set; }
    /// <summary>
    /// A style class name, not a color value; the default is used unless one is set.
    /// </summary>
    public string BarColor { get; set; } = "bg-brand-primary";
}

/// <summary>
/// One month's bar of the market chart.
/// </summary>
public class ChartDataPointDto
{
    public string Label { get; set; } = string.Empty;
    public decimal Value { get; set; }
    public int Percentage { get; set; }
    public string Color { get; set; } = string.Empty;
}

/// <summary>
/// An item whose value moved most, up or down.
/// </summary>
public class TrendingItemDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Manufacturer { get; set; } = string.Empty;
    public decimal PercentChange { get; set; }
    public decimal CurrentValue { get; set; }
}

/// <summary>
/// A recent valuation shown as a sale.
/// </summary>
public class RecentSaleDto
{
    public string ItemName { get; set; } = string.Empty;
    public string Manufacturer { get; set; } = string.Empty;
    public string Condition { get; set; } = string.Empty;
    public decimal Price { get; set; }
    public string Source { get; set; } = string.Empty;
    public DateTime SaleDate { get; set; }
}

/// <summary>
/// A market indicator with its value and trend as display text.
/// </summary>
public class MarketIndicatorDto
{
    public string Name { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public string Trend { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Icon { get; set; } = string.Empty;
    public string Color { get; set; } = string.Empty;
    public string TrendColor { get; set; } = string.Empty;
}
