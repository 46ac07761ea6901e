namespace NorraTia.Application.DTOs.Admin;

/// <summary>
/// Monthly subscription revenue from one country and its share of the total.
/// </summary>
public class GeographicRevenueDto
{
    public string Country { get; set; } = string.Empty;
    public string CountryCode { get; set; } = string.Empty;
    public decimal Revenue { get; set; }
    public int SubscriberCount { get; set; }
    public decimal Percentage { get; set; }
}
