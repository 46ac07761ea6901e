/*
 * Holds this month's signups, subscription conversions and a conversion rate; nothing here
 * computes the rate.
 */
namespace NorraTia.Application.DTOs.Analytics;

public class ConversionMetricsDto
{
    public int SignupsThisMonth { get; set; }
    public int SubscriptionConversions { get; set; }
    public decimal ConversionRate { get; set; }
}
