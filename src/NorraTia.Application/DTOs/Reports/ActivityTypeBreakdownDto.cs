namespace NorraTia.Application.DTOs.Reports;

/// <summary>
/// How many activities of one type happened in a period, with its share and display colours.
/// </summary>
public class ActivityTypeBreakdownDto
{
    public string Type { get; set; } = string.Empty;
    public int Count { get; set; }
    public decimal Percentage { get; set; }
    public string Icon { get; set; } = string.Empty;
    public string Color { get; set; } = string.Empty;
    public string BarColor { get; set; } = string.Empty;
}
