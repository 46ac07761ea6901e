/*
 * Holds a user's dashboard counts, estimated collection value and subscription quota as plain
 * settable numbers.
 */
namespace NorraTia.Application.DTOs.Dashboard;

public class UserStatsDto
{
    public int ItemCount { get; set; }
    public int PhotoCount { get; set; }
    public int ActiveListings { get; set; }
    public decimal EstimatedValue { get; set; }
    public int SubscriptionLimit { get; set; }
    public int QuotaPercentage { get; set; }
}
