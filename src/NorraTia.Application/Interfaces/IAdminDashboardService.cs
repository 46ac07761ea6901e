using NorraTia.Application.DTOs.Admin;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for fetching real-time admin dashboard statistics
/// </summary>
public interface IAdminDashboardService
{
    /// <summary>
    /// Get comprehensive admin dashboard statistics
    /// </summary>
    Task<AdminStatsDto> GetAdminStatsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Get user growth data for the last N days
    /// </summary>
    Task<List<int>> GetUserGrowthDataAsync(int days, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get revenue data for the last N months
    /// </summary>
    Task<List<decimal>> GetRevenueDataAsync(int months, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get recent system activity (sign-ups, logins, AI usage, etc.)
    /// </summary>
    Task<List<SystemActivityDto>> GetRecentActivityAsync(int limit = 10, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get system alerts and notifications
    /// </summary>
    Task<List<SystemAlertDto>> GetSystemAlertsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Get FinOps financial health statistics (MRR, ARR, ARPU, Churn, NRR, Stripe revenue)
    /// </summary>
    Task<FinOpsStatsDto> GetFinOpsStatsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Get plan breakdown with user counts and MRR contribution per plan
    /// </summary>
    Task<List<PlanBreakdownDto>> GetPlanBreakdownAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Get geographic revenue distribution by country
    /// </summary>
    Task<List<GeographicRevenueDto>> GetGeographicRevenueAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Get cohort retention analysis (weekly cohorts M1-M4 retention rates)
    /// </summary>
    Task<List<CohortRetentionDto>> GetCohortRetentionAsync(int cohortCount = 4, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get monthly revenue history from actual payment transactions
    /// </summary>
    Task<List<MonthlyRevenueDto>> GetMonthlyRevenueHistoryAsync(int months = 12, CancellationToken cancellationToken = default);
}
