/*
 * Describes one subscription plan's row in a revenue breakdown, such as an entry of
 * FinOpsStatsDto.PlanBreakdown, with price, subscriber count, revenue and share.
 */
namespace NorraTia.Application.DTOs.Admin;

public class PlanBreakdownDto
{
    public string PlanName { get; set; } = string.Empty;
    public decimal MonthlyPrice { get; set; }
    public int SubscriberCount { get; set; }
    public decimal TotalRevenue { get; set; }
    public decimal PercentageOfTotal { get; set; }
}
