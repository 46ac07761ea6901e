/*
 * Builds the numbers behind an admin dashboard and a financial-operations view by running
 * aggregate Entity Framework Core queries over users, subscriptions, organizations, photos and
 * page analytics, and by calling error-tracking, performance and health services. Each method
 * opens its own short-lived context from the factory and disposes it on return, so methods keep no
 * state between calls. Every query calls IgnoreQueryFilters, so results span all tenants and
 * include soft-deleted rows unless a DeletedAt check is written out. GetFinOpsStatsAsync combines
 * the plan, geographic, history and cohort methods with private cost, unit-economics, payment and
 * SaaS helpers. Public methods catch failures, log them and return zeroed or empty results, while
 * the private helpers let exceptions rise to the FinOps caller.
 */
using NorraTia.Application.DTOs.Admin;
using NorraTia.Application.DTOs.Health;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Services;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Admin dashboard service implementation
/// </summary>
public class AdminDashboardService : IAdminDashboardService
{
    /// <summary>
    /// Used to create a fresh TenantDbContext inside each method; no context is held on the
    /// instance, so separate dashboard calls never share one.
    /// </summary>
    private readonly IDbContextFactory<TenantDbContext> _contextFactory;
    private readonly ILogger<AdminDashboardService> _logger;
    private readonly IPageAnalyticsService _pageAnalytics;
    private readonly IErrorTrackingService _errorTracking;
    private readonly IPerformanceMetricsService _performanceMetrics;
    private readonly IHealthCheckService _healthCheckService;

    /// <summary>
    /// All six dependencies are stored exactly as injected; nothing here checks them for null.
    /// </summary>
    public AdminDashboardService(
        IDbContextFactory<TenantDbContext> contextFactory,
        ILogger<AdminDashboardService> logger,
        IPageAnalyticsService pageAnalytics,
        IErrorTrackingService errorTracking,
        IPerformanceMetricsService performanceMetrics,
        IHealthCheckService healthCheckService)
    {
        _contextFactory = contextFactory;
        _logger = logger;
        _pageAnalytics = pageAnalytics;
        _errorTracking = errorTracking;
        _performanceMetrics = performanceMetrics;
        _healthCheckService = healthCheckService;
    }

    /// <summary>
    /// Produces the headline figures: user counts, subscription counts and growth, revenue, and
    /// today's traffic and error numbers. The queries run one after another on one context,
    /// followed by the two service calls. An exception in any step goes to the catch, which returns
    /// an all-zero result rather than a partial one.
    /// </summary>
    public async Task<AdminStatsDto> GetAdminStatsAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Loading admin dashboard stats");

            // Query database for actual stats
            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
            
            // Capturing now once keeps every window in this method on the same instant. startOfDay
            // is midnight UTC of that instant, and startOfMonth is the first of its month at
            // midnight with Kind set to Utc.
            var now = DateTime.UtcNow;
            var startOfDay = now.Date;
            var startOfMonth = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc);

            // Total users
            var totalUsers = await context.Users
                .IgnoreQueryFilters()
                .CountAsync(cancellationToken);

            // New users today
            var newUsersToday = await context.Users
                .IgnoreQueryFilters()
                .CountAsync(u => u.CreatedAt >= startOfDay, cancellationToken);

            // Active subscriptions
            var activeSubscriptions = await context.OrganizationSubscriptions
                .IgnoreQueryFilters()
                .CountAsync(s => s.Status == SubscriptionStatus.Active && s.DeletedAt == null, cancellationToken);

            // Subscription growth rate (month over month)
            var lastMonthStart = startOfMonth.AddMonths(-1);
            // Both month counts include subscriptions of any status and exclude only soft-deleted
            // rows. The current month runs from startOfMonth up to now, while the previous month
            // covers the whole calendar month before it.
            var currentMonthSubs = await context.OrganizationSubscriptions
                .IgnoreQueryFilters()
                .CountAsync(s => s.CreatedAt >= startOfMonth && s.DeletedAt == null, cancellationToken);
            var lastMonthSubs = await context.OrganizationSubscriptions
                .IgnoreQueryFilters()
                .CountAsync(s => s.CreatedAt >= lastMonthStart && s.CreatedAt < startOfMonth && s.DeletedAt == null, cancellationToken);
            // The subtraction is done in int and then cast to decimal, so the division is not
            // integer division. For example, 15 this month against 10 last month gives (5 / 10) *
            // 100 = 50, and 6 against 10 gives -40. With no subscriptions last month the rate is
            // reported as 0 instead of dividing by zero.
            var subscriptionGrowthRate = lastMonthSubs > 0
                ? ((decimal)(currentMonthSubs - lastMonthSubs) / lastMonthSubs) * 100
                : 0;

            // Monthly revenue - calculate from active subscriptions and their plans
            var monthlyRevenue = await context.OrganizationSubscriptions
                .IgnoreQueryFilters()
                .Include(s => s.Plan)
                .Where(s => s.Status == SubscriptionStatus.Active && s.DeletedAt == null)
                .SumAsync(s => s.Plan.MonthlyPriceCents / 100m, cancellationToken);

            // Average revenue per user
            var averageRevenuePerUser = totalUsers > 0
                ? monthlyRevenue / totalUsers
                : 0;

            var uptime = DateTime.UtcNow - StartupDelayService.StartupTime;
            var uptimePercent = 100.0; // Default to 100% if no downtime recorded

            // Get today's API call count and success rate from actual metrics
            var apiCallsToday = await context.PageAnalytics
                .IgnoreQueryFilters() // Bypass tenant filtering to see all traffic
                .CountAsync(p => p.CreatedAt >= startOfDay, cancellationToken);

            // Errors are counted over the same window as apiCallsToday, from midnight UTC to now,
            // so the two figures can be divided against each other.
            var errorStats = await _errorTracking.GetErrorStatisticsAsync(startOfDay, now);

            // The denominator is today's page-analytics row count, replaced by 1 only when there
            // are no rows. For example, 200 rows and 5 errors give an errorRate of 2.5 and an
            // apiSuccessRate of 97.5.
            var successfulRequests = apiCallsToday > 0 ? apiCallsToday : 1; // Avoid divide by zero
            var errorRate = (double)errorStats.TotalErrors / successfulRequests * 100.0;
            var apiSuccessRate = 100.0 - errorRate;

            // Get average response time from application metrics
            var avgResponseTimeMs = await _performanceMetrics.GetAverageResponseTimeAsync(cancellationToken);
            // The cast truncates toward zero, so an average of 123.9 ms is reported as 123.
            var averageResponseTime = (int)avgResponseTimeMs;

            return new AdminStatsDto
            {
                TotalUsers = totalUsers,
                NewUsersToday = newUsersToday,
                ActiveSubscriptions = activeSubscriptions,
                SubscriptionGrowthRate = subscriptionGrowthRate,
                MonthlyRevenue = monthlyRevenue,
                AverageRevenuePerUser = averageRevenuePerUser,
                UptimePercent = uptimePercent,
                ApiCallsToday = apiCallsToday, // Actual calls from database
                ApiSuccessRate = apiSuccessRate,
                AverageResponseTime = averageResponseTime,
                ErrorRate = errorRate
            };
        }
        catch (Exception ex)
        {
            // Callers cannot tell this zeroed result from an empty system. GetFinOpsStatsAsync and
            // GetUnitEconomicsAsync then compute with zero subscriptions, zero users and an ARPU
            // of zero.
            _logger.LogError(ex, "Error loading admin dashboard stats");

            // Return zero stats on error
            return new AdminStatsDto
            {
                TotalUsers = 0,
                NewUsersToday = 0,
                ActiveSubscriptions = 0,
                SubscriptionGrowthRate = 0,
                MonthlyRevenue = 0,
                AverageRevenuePerUser = 0,
                UptimePercent = 0,
                ApiCallsToday = 0,
                ApiSuccessRate = 0,
                AverageResponseTime = 0,
                ErrorRate = 0
            };
        }
    }

    /// <summary>
    /// Returns one count of new users per UTC calendar day, oldest first and ending with today. For
    /// example, days = 3 yields counts for two days ago, yesterday and today. Each day is a
    /// separate count query, so cost grows with days. A days value of zero or less skips the loop
    /// and returns an empty list.
    /// </summary>
    public async Task<List<int>> GetUserGrowthDataAsync(int days, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Loading user growth data for {Days} days", days);

            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

            var now = DateTime.UtcNow;

            var growthData = new List<int>();
            for (int i = days - 1; i >= 0; i--)
            {
                // Each window is the half-open range from midnight up to the next midnight, so a
                // user created exactly at midnight is counted in one day only.
                var targetDate = now.Date.AddDays(-i);
                var nextDate = targetDate.AddDays(1);
                var count = await context.Users
                    .IgnoreQueryFilters() // Show all users regardless of tenant
                    .CountAsync(u => u.CreatedAt >= targetDate && u.CreatedAt < nextDate, cancellationToken);
                growthData.Add(count);
            }

            return growthData;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading user growth data for {Days} days", days);
            // On failure the list is empty rather than zero-filled, so a chart receives no points
            // instead of a flat line.
            return new List<int>(); // No users - empty list
        }
    }

    /// <summary>
    /// Returns one revenue total per calendar month, oldest first and ending with the current
    /// month, with one sum query per month. A months value of zero or less returns an empty list.
    /// </summary>
    public async Task<List<decimal>> GetRevenueDataAsync(int months, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Loading revenue data for {Months} months", months);

            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

            var now = DateTime.UtcNow;

            var revenueData = new List<decimal>();
            for (int i = months - 1; i >= 0; i--)
            {
                // AddMonths clamps the day of the month. Going back one month from 31 March gives
                // 28 or 29 February, so the month start is still 1 February and no month is
                // skipped or repeated.
                var targetMonth = now.Date.AddMonths(-i);
                var monthStart = new DateTime(targetMonth.Year, targetMonth.Month, 1, 0, 0, 0, DateTimeKind.Utc);
                // A subscription counts toward a month when its current status is Active, it was
                // created before the month ends, and it has either no cancellation date or one on
                // or after the month starts. Each matching row adds its plan's monthly price in
                // cents divided by 100.
                var monthEnd = monthStart.AddMonths(1);

                // Calculate revenue from active subscriptions at the end of this month
                // Include subscriptions that were active during this month
                var monthRevenue = await context.OrganizationSubscriptions
                    .IgnoreQueryFilters()
                    .Include(s => s.Plan)
                    .Where(s => s.Status == SubscriptionStatus.Active 
                        && s.CreatedAt < monthEnd 
                        && (s.CancelledAt == null || s.CancelledAt >= monthStart)
                        && s.DeletedAt == null)
                    .SumAsync(s => (s.Plan!.MonthlyPriceCents / 100m), cancellationToken);

                revenueData.Add(monthRevenue);
            }

            return revenueData;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading revenue data for {Months} months", months);
            return new List<decimal>(); // No revenue - empty list
        }
    }

    /// <summary>
    /// Merges recent user signups, subscriptions and organizations into one feed, each entry
    /// stamped with the row's CreatedAt. The three queries run one after another on the same
    /// context.
    /// </summary>
    public async Task<List<SystemActivityDto>> GetRecentActivityAsync(int limit = 10, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Loading recent system activity (limit: {Limit})", limit);

            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

            var activities = new List<SystemActivityDto>();

            // Get recent user signups using ApplicationUser (Identity) not User
            var recentUsers = await context.Users
                .IgnoreQueryFilters()
                .OrderByDescending(u => u.CreatedAt)
                .Take(limit / 3)
                .Select(u => new SystemActivityDto
                {
                    Level = "info",
                    Message = $"New user registered: {u.Email}",
                    Timestamp = u.CreatedAt
                })
                .ToListAsync(cancellationToken);
            // Each source contributes at most limit / 3 rows, using integer division. The default
            // limit of 10 gives 3 per source and at most 9 entries in the merged feed, and a limit
            // below 3 gives an empty feed.
            activities.AddRange(recentUsers);

            // Get recent subscription changes
            var recentSubs = await context.OrganizationSubscriptions
                .IgnoreQueryFilters()
                .Include(s => s.Plan)
                .Where(s => s.DeletedAt == null)
                .OrderByDescending(s => s.CreatedAt)
                .Take(limit / 3)
                .Select(s => new SystemActivityDto
                {
                    Level = "info",
                    Message = $"New subscription: {s.Plan.Name}",
                    Timestamp = s.CreatedAt
                })
                .ToListAsync(cancellationToken);
            // Each entry's message shows the plan name read from the related Plan row. Only
            // subscriptions without a DeletedAt value take part.
            activities.AddRange(recentSubs);

            // Get recent organization changes
            var recentOrgs = await context.Organizations
                .IgnoreQueryFilters()
                .Where(o => o.DeletedAt == null)
                .OrderByDescending(o => o.CreatedAt)
                .Take(limit / 3)
                .Select(o => new SystemActivityDto
                {
                    Level = "info",
                    Message = $"New organization created: {o.Name}",
                    Timestamp = o.CreatedAt
                })
                .ToListAsync(cancellationToken);
            // The three lists are appended source by source, so the final sort by Timestamp
            // descending is what interleaves them into one timeline.
            activities.AddRange(recentOrgs);

            // Sort by timestamp and take requested limit
            return activities
                .OrderByDescending(a => a.Timestamp)
                .Take(limit)
                .ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading recent system activity");
            return new List<SystemActivityDto>(); // Return empty list
        }
    }

    /// <summary>
    /// Builds a list of alerts from three subscription counts and the health service's report. Each
    /// condition adds at most one alert, so a healthy system returns an empty list.
    /// </summary>
    public async Task<List<SystemAlertDto>> GetSystemAlertsAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Loading system alerts");

            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

            var alerts = new List<SystemAlertDto>();
            // Every alert uses this moment as its Timestamp, so an alert shows when the check ran,
            // not when the condition began.
            var now = DateTime.UtcNow;

            // Check for past due subscriptions
            var pastDueCount = await context.OrganizationSubscriptions
                .IgnoreQueryFilters()
                .CountAsync(s => s.Status == SubscriptionStatus.PastDue && s.DeletedAt == null, cancellationToken);

            // Ids 1, 2 and 3 are fixed for the three subscription alerts, and each appears only
            // when its count is above zero.
            if (pastDueCount > 0)
            {
                alerts.Add(new SystemAlertDto
                {
                    Id = 1,
                    Severity = "warning",
                    Title = "Past Due Subscriptions",
                    Message = $"{pastDueCount} subscription(s) are past due and require attention",
                    Timestamp = now
                });
            }

            // Check for cancelled subscriptions pending deletion
            var pendingCancelCount = await context.OrganizationSubscriptions
                .IgnoreQueryFilters()
                .CountAsync(s => s.Status == SubscriptionStatus.Cancelling && s.DeletedAt == null, cancellationToken);

            // This alert counts subscriptions whose status is Cancelling and reports them at info
            // severity rather than as a warning.
            if (pendingCancelCount > 0)
            {
                alerts.Add(new SystemAlertDto
                {
                    Id = 2,
                    Severity = "info",
                    Title = "Pending Cancellations",
                    Message = $"{pendingCancelCount} subscription(s) scheduled for cancellation",
                    Timestamp = now
                });
            }

            // Check for expired trials
            var expiredTrialsCount = await context.OrganizationSubscriptions
                .IgnoreQueryFilters()
                .CountAsync(s => s.Status == SubscriptionStatus.Trialing 
                    && s.TrialEndDate.HasValue 
                    && s.TrialEndDate < now 
                    && s.DeletedAt == null, cancellationToken);

            // Only subscriptions still marked Trialing whose TrialEndDate has passed are counted;
            // subscriptions without a trial end date are ignored.
            if (expiredTrialsCount > 0)
            {
                alerts.Add(new SystemAlertDto
                {
                    Id = 3,
                    Severity = "warning",
                    Title = "Expired Trials",
                    Message = $"{expiredTrialsCount} trial(s) have expired and need attention",
                    Timestamp = now
                });
            }

            // Check for failed health checks
            try
            {
                // Health checks sit in their own try, so a failure of the health service loses
                // only the health alerts; the subscription alerts already collected are still
                // returned.
                var healthResult = await _healthCheckService.GetOverallHealthAsync(cancellationToken);
                // Statuses are compared as exact, case-sensitive strings. Any value other than
                // "Healthy" raises an alert.
                if (healthResult != null && healthResult.Status != "Healthy")
                {
                    // "Degraded" maps to warning, and any other non-healthy status maps to error.
                    var statusSeverity = healthResult.Status == "Degraded" ? "warning" : "error";
                    
                    // Add overall status alert if it's not healthy
                    alerts.Add(new SystemAlertDto
                    {
                        Id = 100,
                        Severity = statusSeverity,
                        Title = $"System Health: {healthResult.Status}",
                        Message = "One or more health checks are reporting issues. Check the health dashboard for details.",
                        Timestamp = now
                    });
                }
                    
                // Component alerts are numbered from 101 in the order database, storage, API,
                // schema, counting only the ones that fire. If storage and schema fail, storage
                // gets 101 and schema gets 102, so an Id does not identify a component.
                int alertId = 101;
                    
                // Check database
                if (healthResult?.DatabaseHealth != null && healthResult.DatabaseHealth.Status != "Healthy")
                {
                    // Each component alert uses the component's own Message when present,
                    // otherwise a generated sentence that names its status.
                    var dbSeverity = healthResult.DatabaseHealth.Status == "Degraded" ? "warning" : "error";
                    alerts.Add(new SystemAlertDto
                    {
                        Id = alertId++,
                        Severity = dbSeverity,
                        Title = $"Health Check Failed: Database",
                        Message = healthResult.DatabaseHealth.Message ?? $"Database is {healthResult.DatabaseHealth.Status}",
                        Timestamp = now
                    });
                }
                    
                // Check storage
                if (healthResult?.StorageHealth != null && healthResult.StorageHealth.Status != "Healthy")
                {
                    // Storage follows the same severity and message rules as the database check.
                    var storageSeverity = healthResult.StorageHealth.Status == "Degraded" ? "warning" : "error";
                    alerts.Add(new SystemAlertDto
                    {
                        Id = alertId++,
                        Severity = storageSeverity,
                        Title = $"Health Check Failed: Storage",
                        Message = healthResult.StorageHealth.Message ?? $"Storage is {healthResult.StorageHealth.Status}",
                        Timestamp = now
                    });
                }
                    
                // Check API
                if (healthResult?.ApiHealth != null && healthResult.ApiHealth.Status != "Healthy")
                {
                    // API health is reported with the title "External APIs", using the same
                    // severity and message rules.
                    var apiSeverity = healthResult.ApiHealth.Status == "Degraded" ? "warning" : "error";
                    alerts.Add(new SystemAlertDto
                    {
                        Id = alertId++,
                        Severity = apiSeverity,
                        Title = $"Health Check Failed: External APIs",
                        Message = healthResult.ApiHealth.Message ?? $"External APIs are {healthResult.ApiHealth.Status}",
                        Timestamp = now
                    });
                }
                    
                // Check schema
                if (healthResult?.SchemaHealth != null && healthResult.SchemaHealth.Status != "Healthy")
                {
                    // Schema health is the last check, so it receives the highest alert Id when
                    // several components fail.
                    var schemaSeverity = healthResult.SchemaHealth.Status == "Degraded" ? "warning" : "error";
                    alerts.Add(new SystemAlertDto
                    {
                        Id = alertId++,
                        Severity = schemaSeverity,
                        Title = $"Health Check Failed: Schema Sync",
                        Message = healthResult.SchemaHealth.Message ?? $"Schema Sync is {healthResult.SchemaHealth.Status}",
                        Timestamp = now
                    });
                }
            }
            catch (Exception ex)
            {
                // Logged as a warning rather than an error, because the subscription alerts are
                // still returned.
                _logger.LogWarning(ex, "Failed to retrieve health check alerts");
            }

            return alerts;
        }
        catch (Exception ex)
        {
            // Reached only when a subscription count or context creation fails. Alerts already
            // built are discarded and an empty list is returned.
            _logger.LogError(ex, "Error loading system alerts");
            return new List<SystemAlertDto>(); // Return empty list, no alerts
        }
    }

    /// <summary>
    /// Assembles the financial view from the public breakdown, history and cohort methods, the
    /// admin stats, and four private helpers. All calls are awaited one after another, and each
    /// opens its own context.
    /// </summary>
    public async Task<FinOpsStatsDto> GetFinOpsStatsAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Loading FinOps dashboard stats");

            // These four methods catch their own failures, so a failure in one of them leaves an
            // empty list in that slot without stopping the rest.
            var planBreakdown = await GetPlanBreakdownAsync(cancellationToken);
            var geographicRevenue = await GetGeographicRevenueAsync(cancellationToken);
            var revenueHistory = await GetMonthlyRevenueHistoryAsync(12, cancellationToken);
            var cohortRetention = await GetCohortRetentionAsync(4, cancellationToken);

            // The admin stats supply ARPU, subscription and user counts; they are computed again
            // inside GetUnitEconomicsAsync.
            var stats = await GetAdminStatsAsync(cancellationToken);

            // Calculate MRR from plan breakdown
            var mrr = planBreakdown.Sum(p => p.TotalRevenue);
            // The history is ordered oldest first, so [^2] is the previous month's entry. With
            // fewer than two entries the previous revenue falls back to mrr, which makes the
            // growth rate 0.
            var previousMonthRevenue = revenueHistory.Count >= 2 ? revenueHistory[^2].Revenue : mrr;
            // For example, an mrr of 1000 against 800 last month gives (200 / 800) * 100 = 25. A
            // previous revenue of zero yields 0 instead of dividing by zero.
            var growthRate = previousMonthRevenue > 0 
                ? ((mrr - previousMonthRevenue) / previousMonthRevenue) * 100 
                : 0;

            // ARR is mrr multiplied by 12. The four helpers awaited in the initializer have no
            // catch of their own, so an exception from any of them goes to the outer catch.
            return new FinOpsStatsDto
            {
                MonthlyRecurringRevenue = mrr,
                AnnualRecurringRevenue = mrr * 12,
                AverageRevenuePerUser = stats.AverageRevenuePerUser,
                ActiveSubscriptions = stats.ActiveSubscriptions,
                TotalUsers = stats.TotalUsers,
                RevenueGrowthRate = growthRate,
                PlanBreakdown = planBreakdown,
                GeographicRevenue = geographicRevenue,
                RevenueHistory = revenueHistory,
                CohortRetention = cohortRetention,
                Costs = await GetCostAnalysisAsync(mrr, cancellationToken),
                UnitEconomics = await GetUnitEconomicsAsync(cancellationToken),
                PaymentHealth = await GetPaymentHealthAsync(cancellationToken),
                SaaSMetrics = await GetSaaSMetricsAsync(mrr, growthRate, cancellationToken)
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading FinOps stats");
            // On failure the whole DTO is replaced by a default-constructed one, discarding any
            // parts already computed.
            return new FinOpsStatsDto();
        }
    }

    /// <summary>
    /// Groups active, non-deleted subscriptions by plan. Each group's TotalRevenue is the sum of
    /// the plan's monthly price over its subscribers, which equals SubscriberCount times
    /// MonthlyPrice. Groups are ordered by revenue, highest first.
    /// </summary>
    public async Task<List<PlanBreakdownDto>> GetPlanBreakdownAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

            // Get active subscriptions grouped by plan
            var planData = await context.OrganizationSubscriptions
                .IgnoreQueryFilters()
                .Include(s => s.Plan)
                .Where(s => s.Status == SubscriptionStatus.Active && s.DeletedAt == null)
                .GroupBy(s => new { s.Plan.Id, s.Plan.Name, s.Plan.MonthlyPriceCents })
                .Select(g => new PlanBreakdownDto
                {
                    PlanName = g.Key.Name,
                    MonthlyPrice = g.Key.MonthlyPriceCents / 100m, // Convert cents to dollars
                    SubscriberCount = g.Count(),
                    TotalRevenue = g.Sum(s => s.Plan.MonthlyPriceCents / 100m)
                })
                .OrderByDescending(p => p.TotalRevenue)
                .ToListAsync(cancellationToken);

            // Calculate total revenue from the list itself
            var totalRevenue = planData.Sum(p => p.TotalRevenue);
            
            // Calculate percentages
            foreach (var plan in planData)
            {
                // Shares are computed in memory after loading because they need the grand total.
                // For example, plans bringing 600 and 400 get 60 and 40 percent. If every total is
                // zero, all shares are 0.
                plan.PercentageOfTotal = totalRevenue > 0 
                    ? (plan.TotalRevenue / totalRevenue) * 100 
                    : 0;
            }

            return planData;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading plan breakdown");
            return new List<PlanBreakdownDto>();
        }
    }

    /// <summary>
    /// Groups active subscriptions by the organization's Country, using "Unknown" when it is null,
    /// and keeps the ten groups with the highest revenue.
    /// </summary>
    public async Task<List<GeographicRevenueDto>> GetGeographicRevenueAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

            // Get revenue by country from organizations with active subscriptions
            var geoRevenue = await context.OrganizationSubscriptions
                .IgnoreQueryFilters()
                .Include(s => s.Plan)
                .Include(s => s.Organization)
                .Where(s => s.Status == SubscriptionStatus.Active && s.DeletedAt == null)
                .GroupBy(s => s.Organization.Country ?? "Unknown")
                .Select(g => new
                {
                    Country = g.Key,
                    Revenue = g.Sum(s => s.Plan.MonthlyPriceCents / 100m),
                    SubscriberCount = g.Count()
                })
                .OrderByDescending(g => g.Revenue)
                .Take(10)
                .ToListAsync(cancellationToken);

            // The total covers only the ten groups returned, so the percentages add up to 100
            // across the shown countries rather than across all revenue.
            var totalRevenue = geoRevenue.Sum(g => g.Revenue);

            // Country codes are derived in memory after the query. For example, the "Unknown"
            // group gets "UN" through GetCountryCode's fallback.
            return geoRevenue.Select(g => new GeographicRevenueDto
            {
                Country = g.Country,
                CountryCode = GetCountryCode(g.Country),
                Revenue = g.Revenue,
                SubscriberCount = g.SubscriberCount,
                Percentage = totalRevenue > 0 ? (g.Revenue / totalRevenue) * 100 : 0
            }).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading geographic revenue");
            return new List<GeographicRevenueDto>();
        }
    }

    /// <summary>
    /// Builds retention rows for cohorts spaced three months apart, oldest first. Each cohort is
    /// one calendar month of new subscriptions, loaded into memory and then counted.
    /// </summary>
    public async Task<List<CohortRetentionDto>> GetCohortRetentionAsync(int cohortCount = 4, CancellationToken cancellationToken = default)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

            var now = DateTime.UtcNow;
            var cohorts = new List<CohortRetentionDto>();

            // With the default of 4, i runs 3, 2, 1, 0, giving cohorts that start 9, 6, 3 and 0
            // months before the current month.
            for (int i = cohortCount - 1; i >= 0; i--)
            {
                var cohortDate = now.AddMonths(-i * 3); // Each cohort represents ~quarter
                var cohortStart = new DateTime(cohortDate.Year, cohortDate.Month, 1, 0, 0, 0, DateTimeKind.Utc);
                // The cohort window is a single month, from its first day up to the first day of
                // the next month.
                var cohortEnd = cohortStart.AddMonths(1);

                // Get subscriptions that started in this cohort
                var cohortSubs = await context.OrganizationSubscriptions
                    .IgnoreQueryFilters()
                    .Where(s => s.CreatedAt >= cohortStart && s.CreatedAt < cohortEnd && s.DeletedAt == null)
                    .ToListAsync(cancellationToken);

                // Months with no subscriptions are skipped, so the result can hold fewer than
                // cohortCount rows.
                if (cohortSubs.Count == 0) continue;

                // CohortMonth is formatted with the current culture's month abbreviation. Month 0
                // is always 100 percent.
                var cohort = new CohortRetentionDto
                {
                    CohortMonth = cohortStart.ToString("MMM yyyy"),
                    InitialCount = cohortSubs.Count,
                    Month0Retention = 100m
                };

                // Calculate retention at each stage
                var monthsSinceCohortStart = (now.Year - cohortStart.Year) * 12 + (now.Month - cohortStart.Month);

                // A milestone is filled only once that many calendar months have passed since the
                // cohort began. The cohort from 9 months back gets months 1, 3 and 6, while month
                // 12 keeps its default.
                if (monthsSinceCohortStart >= 1)
                {
                    // A subscription counts as retained if its current status is Active or if it
                    // was cancelled after the milestone date. For example, 15 of 20 matching gives
                    // 75.
                    var month1Active = cohortSubs.Count(s => s.Status == SubscriptionStatus.Active || 
                        (s.CancelledAt.HasValue && s.CancelledAt > cohortStart.AddMonths(1)));
                    cohort.Month1Retention = (decimal)month1Active / cohortSubs.Count * 100;
                }

                if (monthsSinceCohortStart >= 3)
                {
                    var month3Active = cohortSubs.Count(s => s.Status == SubscriptionStatus.Active || 
                        (s.CancelledAt.HasValue && s.CancelledAt > cohortStart.AddMonths(3)));
                    cohort.Month3Retention = (decimal)month3Active / cohortSubs.Count * 100;
                }

                if (monthsSinceCohortStart >= 6)
                {
                    var month6Active = cohortSubs.Count(s => s.Status == SubscriptionStatus.Active || 
                        (s.CancelledAt.HasValue && s.CancelledAt > cohortStart.AddMonths(6)));
                    cohort.Month6Retention = (decimal)month6Active / cohortSubs.Count * 100;
                }

                if (monthsSinceCohortStart >= 12)
                {
                    var month12Active = cohortSubs.Count(s => s.Status == SubscriptionStatus.Active || 
                        (s.CancelledAt.HasValue && s.CancelledAt > cohortStart.AddMonths(12)));
                    cohort.Month12Retention = (decimal)month12Active / cohortSubs.Count * 100;
                }

                // Cohorts are appended in loop order, so the list runs oldest first.
                cohorts.Add(cohort);
            }

            return cohorts;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading cohort retention");
            return new List<CohortRetentionDto>();
        }
    }

    /// <summary>
    /// Applies the same per-month revenue rule as GetRevenueDataAsync and adds each month's growth
    /// over the one before. Entries are oldest first, and the last entry is the current month.
    /// </summary>
    public async Task<List<MonthlyRevenueDto>> GetMonthlyRevenueHistoryAsync(int months = 12, CancellationToken cancellationToken = default)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

            var now = DateTime.UtcNow;
            var history = new List<MonthlyRevenueDto>();

            // Starts as null so the first month, which has nothing to compare against, gets a
            // growth rate of 0.
            decimal? previousRevenue = null;

            for (int i = months - 1; i >= 0; i--)
            {
                var targetMonth = now.Date.AddMonths(-i);
                var monthStart = new DateTime(targetMonth.Year, targetMonth.Month, 1, 0, 0, 0, DateTimeKind.Utc);
                var monthEnd = monthStart.AddMonths(1);

                var revenue = await context.OrganizationSubscriptions
                    .IgnoreQueryFilters()
                    .Include(s => s.Plan)
                    .Where(s => s.Status == SubscriptionStatus.Active 
                        && s.CreatedAt < monthEnd 
                        && (s.CancelledAt == null || s.CancelledAt >= monthStart)
                        && s.DeletedAt == null)
                    .SumAsync(s => s.Plan.MonthlyPriceCents / 100m, cancellationToken);

                // For example, 800 followed by 1000 gives 25, and a previous month of 0 gives 0
                // instead of dividing by zero.
                var growthRate = previousRevenue.HasValue && previousRevenue.Value > 0
                    ? ((revenue - previousRevenue.Value) / previousRevenue.Value) * 100
                    : 0;

                history.Add(new MonthlyRevenueDto
                {
                    Month = monthStart.ToString("MMM"),
                    Year = monthStart.Year,
                    Revenue = revenue,
                    GrowthRate = growthRate
                });

                // Carried into the next iteration, so each entry's growth compares two adjacent
                // calendar months.
                previousRevenue = revenue;
            }

            return history;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading monthly revenue history");
            return new List<MonthlyRevenueDto>();
        }
    }

    #region Cost Analysis

    /// <summary>
    /// Combines the static resource cost table with live counts to produce cost totals, margin,
    /// per-user figures and break-even figures. The mrr argument is the plan-breakdown total from
    /// GetFinOpsStatsAsync.
    /// </summary>
    private async Task<CostAnalysisDto> GetCostAnalysisAsync(decimal mrr, CancellationToken cancellationToken)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

        // Get Azure resources
        var resources = GetAzureResourceCosts();
        // The table entries add up to 1670, which becomes totalAzureCosts.
        var totalAzureCosts = resources.Sum(r => r.EstimatedMonthlyCost);

        // Group by category
        var categories = resources
            .GroupBy(r => r.Category)
            .Select(g => new AzureCostCategoryDto
            {
                Category = g.Key,
                MonthlyCost = g.Sum(r => r.EstimatedMonthlyCost),
                CssColorClass = GetCategoryColorClass(g.Key)
            })
            .OrderByDescending(c => c.MonthlyCost)
            .ToList();

        // The shares are computed after grouping. With the table as written, Compute holds 600 +
        // 100 + 40 = 740, which is about 44.3 percent of 1670.
        foreach (var cat in categories)
        {
            cat.PercentageOfTotal = totalAzureCosts > 0 ? (cat.MonthlyCost / totalAzureCosts) * 100 : 0;
        }

        // Estimate additional costs
        var azureSupport = 100m; // Standard Azure support tier
        var activeSubCount = await context.OrganizationSubscriptions
            .IgnoreQueryFilters()
            .CountAsync(s => s.Status == SubscriptionStatus.Active && s.DeletedAt == null, cancellationToken);
        // For example, an mrr of 1000 with 50 active subscriptions gives 29 + 15 = 44.
        var stripeProcessing = mrr * 0.029m + (activeSubCount * 0.30m); // 2.9% + $0.30 per transaction

        // AI services cost from photos analyzed this month
        var monthStart = new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1, 0, 0, 0, DateTimeKind.Utc);
        // Only photos created this month with a non-null AiConfidence are counted, at 0.02 each,
        // so 500 such photos cost 10.
        var analyzedPhotos = await context.Photos
            .IgnoreQueryFilters()
            .CountAsync(p => p.CreatedAt >= monthStart && p.AiConfidence != null, cancellationToken);
        var aiServicesCost = analyzedPhotos * 0.02m;

        var totalMonthlyCosts = totalAzureCosts + azureSupport + stripeProcessing + aiServicesCost;
        // For example, an mrr of 2000 against total costs of 1800 gives a margin of 10 percent.
        // With no mrr the margin is 0.
        var grossMargin = mrr > 0 ? ((mrr - totalMonthlyCosts) / mrr) * 100 : 0;

        // Cost per user
        var activeUserCount = await context.OrganizationMemberships
            .IgnoreQueryFilters()
            .Where(m => m.DeletedAt == null)
            .Select(m => m.UserId)
            .Distinct()
            .CountAsync(cancellationToken);
        // Users are counted as distinct user ids among non-deleted memberships, with a minimum of
        // 1 so that the per-user divisions never divide by zero.
        var totalUsers = Math.Max(activeUserCount, 1);
        // The cost figures are divided by member count, while the revenue and margin figures are
        // divided by active subscription count, so the two kinds of per-user figure use different
        // denominators.
        var costPerUser = new CostPerUserDto
        {
            AzureCostPerUser = totalAzureCosts / totalUsers,
            TotalCostPerUser = totalMonthlyCosts / totalUsers,
            AverageRevenuePerUser = activeSubCount > 0 ? mrr / activeSubCount : 0,
            MarginPerUser = activeSubCount > 0 ? (mrr - totalMonthlyCosts) / activeSubCount : 0,
            TotalActiveUsers = activeUserCount
        };

        // Break-even analysis
        var fixedCosts = totalAzureCosts + azureSupport;
        // Fixed costs are divided by each tier's constant and rounded up. With 1670 + 100 = 1770,
        // the first tier needs ceil(1770 / 19) = 94. The burn rate becomes negative once mrr
        // exceeds total costs.
        var breakEven = new BreakEvenDto
        {
            FixedMonthlyCosts = fixedCosts,
            BreakEvenHobbyistUsers = fixedCosts > 0 ? (int)Math.Ceiling(fixedCosts / 19m) : 0,
            BreakEvenFamilyUsers = fixedCosts > 0 ? (int)Math.Ceiling(fixedCosts / 29m) : 0,
            BreakEvenProUsers = fixedCosts > 0 ? (int)Math.Ceiling(fixedCosts / 49m) : 0,
            BreakEvenClubOrgs = fixedCosts > 0 ? (int)Math.Ceiling(fixedCosts / 129m) : 0,
            BreakEvenMuseumOrgs = fixedCosts > 0 ? (int)Math.Ceiling(fixedCosts / 349m) : 0,
            MonthlyBurnRate = mrr > 0 ? totalMonthlyCosts - mrr : totalMonthlyCosts,
            RunwayMonths = 0 // Would need cash balance to calculate
        };

        return new CostAnalysisDto
        {
            TotalAzureCosts = totalAzureCosts,
            AiServices = aiServicesCost,
            StripeProcessing = stripeProcessing,
            AzureSupport = azureSupport,
            TotalMonthlyCosts = totalMonthlyCosts,
            GrossMargin = grossMargin,
            AzureCostCategories = categories,
            AzureResources = resources,
            CostPerUser = costPerUser,
            BreakEven = breakEven
        };
    }

    /// <summary>
    /// Returns a new list on each call. The values are hard-coded monthly estimates, not live
    /// billing data. The cache entry is filed under "Compute", so it is grouped with the App
    /// Service plans.
    /// </summary>
    private static List<AzureResourceCostDto> GetAzureResourceCosts()
    {
        return new()
        {
            // === Compute ===
            new() { Name = "norratia-prod-plan", ResourceType = "App Service Plan", Sku = "P2v3 × 3 workers", Category = "Compute", EstimatedMonthlyCost = 600m, Location = "West US 2", Notes = "Production HA (3 instances)" },
            new() { Name = "norratia-nonprod-plan", ResourceType = "App Service Plan", Sku = "S2 × 1 worker", Category = "Compute", EstimatedMonthlyCost = 100m, Location = "West US 2", Notes = "Hosts test + pridador-dev" },

            // === Databases ===
            new() { Name = "norratia-sql (primary pool)", ResourceType = "SQL Elastic Pool", Sku = "Standard 100 DTU", Category = "Databases", EstimatedMonthlyCost = 150m, Location = "West US 2", Notes = "prod + test + pridador-dev DBs" },
            new() { Name = "norratia-sql-secondary (geo-replica pool)", ResourceType = "SQL Elastic Pool", Sku = "Standard 100 DTU", Category = "Databases", EstimatedMonthlyCost = 150m, Location = "West US", Notes = "DR replica: prod + test + ControlPlaneDB" },
            new() { Name = "SQL Backup & Storage", ResourceType = "SQL Backup", Sku = "Geo-redundant", Category = "Databases", EstimatedMonthlyCost = 80m, Location = "Multi-region", Notes = "Automated backups" },

            // === Networking ===
            new() { Name = "norratia-fd", ResourceType = "Front Door", Sku = "Premium_AzureFrontDoor", Category = "Networking", EstimatedMonthlyCost = 165m, Location = "Global", Notes = "CDN + WAF (Premium tier)" },
            new() { Name = "norratia-signalr", ResourceType = "SignalR Service", Sku = "Standard_S1 × 1 unit", Category = "Networking", EstimatedMonthlyCost = 50m, Location = "West US 2", Notes = "Blazor Server real-time" },
            new() { Name = "DNS Zones (3)", ResourceType = "DNS Zone", Sku = "Standard", Category = "Networking", EstimatedMonthlyCost = 1.50m, Location = "Global", Notes = "norratia.example, pridador.example, sytetec.example" },
            new() { Name = "Bandwidth / Egress", ResourceType = "Data Transfer", Sku = "Standard", Category = "Networking", EstimatedMonthlyCost = 70m, Location = "Multi-region", Notes = "Outbound data transfer" },

            // === Containers ===
            new() { Name = "norratiaacr", ResourceType = "Container Registry", Sku = "Standard", Category = "Containers", EstimatedMonthlyCost = 5m, Location = "West US 2", Notes = "Docker image registry" },
            new() { Name = "Container compute", ResourceType = "Container Instances", Sku = "Standard", Category = "Containers", EstimatedMonthlyCost = 55m, Location = "Various", Notes = "Build tasks / ACI" },

            // === Security ===
            new() { Name = "norratia-kv", ResourceType = "Key Vault", Sku = "Standard", Category = "Security", EstimatedMonthlyCost = 5m, Location = "West US 2", Notes = "Secrets and certificates" },
            new() { Name = "Defender for Cloud", ResourceType = "Security Center", Sku = "Standard", Category = "Security", EstimatedMonthlyCost = 49m, Location = "Global", Notes = "Threat protection" },

            // === AI + ML ===
            new() { Name = "norratia-openai", ResourceType = "Azure AI Services", Sku = "S0", Category = "AI + Machine Learning", EstimatedMonthlyCost = 17m, Location = "East US 2", Notes = "GPT-4o Vision" },
            new() { Name = "norratia-vision", ResourceType = "Computer Vision", Sku = "S1", Category = "AI + Machine Learning", EstimatedMonthlyCost = 6m, Location = "East US 2", Notes = "OCR / image analysis" },
            new() { Name = "norratia-openai (FLUX)", ResourceType = "Azure AI Services", Sku = "S0", Category = "AI + Machine Learning", EstimatedMonthlyCost = 3m, Location = "East US 2", Notes = "FLUX-1.1-pro image generation (Black Forest Labs)" },

            // === Analytics ===
            new() { Name = "norratia-prod-insights", ResourceType = "Application Insights", Sku = "Pay-as-you-go", Category = "Analytics", EstimatedMonthlyCost = 20m, Location = "East US", Notes = "Production APM" },
            new() { Name = "norratia-test-insights", ResourceType = "Application Insights", Sku = "Pay-as-you-go", Category = "Analytics", EstimatedMonthlyCost = 5m, Location = "East US", Notes = "Test environment" },
            new() { Name = "Log Analytics workspaces (3)", ResourceType = "Log Analytics", Sku = "Pay-as-you-go", Category = "Analytics", EstimatedMonthlyCost = 10m, Location = "East US", Notes = "norratia-logs + defaults" },
            new() { Name = "Orphaned Functions insights (4)", ResourceType = "Application Insights", Sku = "Pay-as-you-go", Category = "Analytics", EstimatedMonthlyCost = 8m, Location = "East US", Notes = "Legacy — can be deleted" },
            new() { Name = "Web availability tests (2)", ResourceType = "Availability Test", Sku = "Standard", Category = "Analytics", EstimatedMonthlyCost = 2m, Location = "East US", Notes = "US + EU probes" },

            // === Developer Tools ===
            new() { Name = "Azure DevOps (pridador)", ResourceType = "DevOps Organization", Sku = "Basic", Category = "Developer Tools", EstimatedMonthlyCost = 33m, Location = "Central US", Notes = "CI/CD pipelines" },

            // === Management and Governance ===
            new() { Name = "norratia-appconfig", ResourceType = "App Configuration", Sku = "Standard", Category = "Management and Governance", EstimatedMonthlyCost = 36m, Location = "East US", Notes = "Feature flags & config" },

            // === Integration ===
            new() { Name = "norratia-servicebus", ResourceType = "Service Bus", Sku = "Standard", Category = "Integration", EstimatedMonthlyCost = 9m, Location = "East US", Notes = "Deprecated — migrated to DB polling Dec 2025" },

            // === Cache ===
            new() { Name = "norratia-redis", ResourceType = "Azure Cache for Redis", Sku = "Standard C1", Category = "Compute", EstimatedMonthlyCost = 40m, Location = "East US", Notes = "Session + cache layer" },

            // === Storage ===
            new() { Name = "Storage accounts (3)", ResourceType = "Blob Storage", Sku = "Standard LRS", Category = "Storage", EstimatedMonthlyCost = 0.50m, Location = "Various", Notes = "Minimal usage" },

            // === Identity ===
            new() { Name = "norratia.onmicrosoft.example", ResourceType = "Entra External ID", Sku = "CIAM", Category = "Security", EstimatedMonthlyCost = 0m, Location = "United States", Notes = "Free tier" }
        };
    }

    /// <summary>
    /// Maps each category to a CSS background class. Any category missing from the list, including
    /// new ones, falls back to gray.
    /// </summary>
    private static string GetCategoryColorClass(string category) => category switch
    {
        "Compute" => "bg-blue-500",
        "Databases" => "bg-purple-500",
        "Networking" => "bg-cyan-500",
        "Security" => "bg-red-500",
        "AI + Machine Learning" => "bg-green-500",
        "Analytics" => "bg-yellow-500",
        "Developer Tools" => "bg-orange-500",
        "Integration" => "bg-pink-500",
        "Containers" => "bg-indigo-500",
        "Storage" => "bg-teal-500",
        "Management and Governance" => "bg-amber-500",
        _ => "bg-gray-500"
    };

    #endregion

    /// <summary>
    /// Estimates lifetime value from the observed lifetimes of cancelled subscriptions and ARPU,
    /// against a fixed acquisition cost of 50.
    /// </summary>
    private async Task<UnitEconomicsDto> GetUnitEconomicsAsync(CancellationToken cancellationToken)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

        // Calculate average customer lifetime (using cancelled subscriptions)
        var cancelledSubs = await context.OrganizationSubscriptions
            .IgnoreQueryFilters()
            .Where(s => s.CancelledAt != null && s.DeletedAt == null)
            .Select(s => new { s.CreatedAt, s.CancelledAt })
            .ToListAsync(cancellationToken);

        var averageLifetimeMonths = 24m; // Default assumption
        if (cancelledSubs.Count > 0)
        {
            // Lifetime is the mean number of days between creation and cancellation divided by 30.
            // For example, 60 and 120 days give 2 and 4 months, an average of 3. With no cancelled
            // subscriptions the default of 24 months is used.
            averageLifetimeMonths = (decimal)cancelledSubs
                .Average(s => (s.CancelledAt!.Value - s.CreatedAt).TotalDays / 30.0);
        }

        // This runs the full admin stats again, because ARPU comes from there. If that call fails
        // internally, ARPU is 0, which makes both LTV and the payback period 0.
        var stats = await GetAdminStatsAsync(cancellationToken);
        var arpu = stats.AverageRevenuePerUser;

        // LTV = ARPU × Average Lifetime in Months
        var ltv = arpu * averageLifetimeMonths;

        // CAC estimate: $50 per customer
        var estimatedCac = 50m;

        // For example, an ARPU of 10 over 3 months gives an LTV of 30, an LTV/CAC ratio of 0.6 and
        // a payback period of 5 months.
        return new UnitEconomicsDto
        {
            CustomerLifetimeValue = ltv,
            CustomerAcquisitionCost = estimatedCac,
            LtvCacRatio = estimatedCac > 0 ? ltv / estimatedCac : 0,
            PaybackPeriodMonths = arpu > 0 ? estimatedCac / arpu : 0,
            AverageRetentionMonths = averageLifetimeMonths
        };
    }

    /// <summary>
    /// Treats subscriptions as transactions: the total is subscriptions created since the start of
    /// the previous month, and the failures are all past-due subscriptions, whenever they were
    /// created.
    /// </summary>
    private async Task<PaymentHealthDto> GetPaymentHealthAsync(CancellationToken cancellationToken)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

        // Get subscription status distribution
        var now = DateTime.UtcNow;
        var startOfMonth = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc);
        
        // Created on or after the first of last month, so the window grows from about one month to
        // about two as the current month goes on.
        var totalSubs = await context.OrganizationSubscriptions
            .IgnoreQueryFilters()
            .Where(s => s.DeletedAt == null && s.CreatedAt >= startOfMonth.AddMonths(-1))
            .CountAsync(cancellationToken);

        var failedSubs = await context.OrganizationSubscriptions
            .IgnoreQueryFilters()
            .Where(s => s.Status == SubscriptionStatus.PastDue && s.DeletedAt == null)
            .CountAsync(cancellationToken);

        // Calculate rates (using real data, estimated failure breakdown)
        var totalTransactions = Math.Max(totalSubs, 1);
        var failedTransactions = failedSubs;
        // The total is at least 1 because of the Math.Max call. For example, 40 subscriptions with
        // 4 past due give a success rate of 90 and a failure rate of 10.
        var successRate = totalTransactions > 0 
            ? ((decimal)(totalTransactions - failedTransactions) / totalTransactions) * 100 
            : 100;
        var failureRate = 100 - successRate;

        // The failure rate is split by fixed fractions that add up to 1. A failure rate of 10
        // yields 5, 3.2, 1.1 and 0.7.
        return new PaymentHealthDto
        {
            SuccessRate = successRate,
            FailureRate = failureRate,
            InsufficientFundsRate = failureRate * 0.5m,
            ExpiredCardsRate = failureRate * 0.32m,
            InvalidCardsRate = failureRate * 0.11m,
            OtherFailuresRate = failureRate * 0.07m,
            TotalTransactions = totalTransactions,
            FailedTransactions = failedTransactions
        };
    }

    /// <summary>
    /// Derives churn, retention, a Rule of 40 score and a letter grade from subscription counts,
    /// together with the mrr and growth rate passed in by GetFinOpsStatsAsync.
    /// </summary>
    private async Task<SaaSMetricsDto> GetSaaSMetricsAsync(decimal mrr, decimal growthRate, CancellationToken cancellationToken)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

        // Calculate NRR - comparing this month's revenue from last month's customers
        var now = DateTime.UtcNow;
        // Subscriptions counted as present at month start are those of any status created before
        // it and not cancelled before it.
        var monthStart = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc);
        var previousMonthStart = monthStart.AddMonths(-1);

        // Get revenue from existing customers (existed before this month started)
        var subsAtMonthStart = await context.OrganizationSubscriptions
            .IgnoreQueryFilters()
            .Where(s => s.CreatedAt < monthStart && (s.CancelledAt == null || s.CancelledAt >= monthStart) && s.DeletedAt == null)
            .CountAsync(cancellationToken);

        // For example, 5 cancellations since month start among 50 subscriptions present at month
        // start give a churn rate of 10.
        var cancelledMidMonth = await context.OrganizationSubscriptions
            .IgnoreQueryFilters()
            .Where(s => s.CancelledAt >= monthStart && s.CancelledAt < now && s.DeletedAt == null)
            .CountAsync(cancellationToken);

        // Simple churn rate estimation
        var churnRate = subsAtMonthStart > 0 
            ? ((decimal)cancelledMidMonth / subsAtMonthStart) * 100 
            : 0;

        // NRR calculation: (Starting MRR + Expansion - Contraction - Churn) / Starting MRR
        // Simplified: assuming growth driven by new customers and churn by losses
        var netRevenueRetention = 100m - churnRate + (growthRate > 0 ? growthRate * 0.3m : 0);
        // Net retention adds 30 percent of any positive growth. With churn 10 and growth 20 it is
        // 100 - 10 + 6 = 96, and negative growth adds nothing.
        var grossRevenueRetention = 100m - churnRate;

        // Calculate Rule of 40
        // Score = Growth Rate (%) + Profit Margin (%)
        // Use a simple estimation for profit margin
        var estimatedProfitMargin = mrr > 0 ? 80m : 0m; // Assuming 80% profit margin
        // The profit margin is a fixed 80 whenever mrr is positive, so the score is the growth
        // rate plus 80. With no revenue it is the growth rate alone.
        var ruleOf40Score = growthRate + estimatedProfitMargin;

        // The arms are checked top down. A score of 35 is graded "B", and anything below 20,
        // including negative scores, is graded "D".
        var healthGrade = ruleOf40Score switch
        {
            >= 80 => "A+",
            >= 60 => "A",
            >= 40 => "B+",
            >= 30 => "B",
            >= 20 => "C",
            _ => "D"
        };

        // Net retention is capped at 150 and gross retention at 100; the raw score and churn are
        // passed through unchanged.
        return new SaaSMetricsDto
        {
            MonthlyGrowthRate = growthRate,
            NetRevenueRetention = Math.Min(netRevenueRetention, 150m), // Cap at 150%
            GrossRevenueRetention = Math.Min(grossRevenueRetention, 100m),
            RuleOf40Score = ruleOf40Score,
            HealthGrade = healthGrade,
            ChurnRate = churnRate
        };
    }

    /// <summary>
    /// Map country name to ISO country code
    /// </summary>
    private static string GetCountryCode(string? countryName)
    {
        // Matches the upper-cased name against the listed names. Anything else takes its first two
        // characters upper-cased, so "Brazil" becomes "BR". Null or one-character input falls
        // through to "XX".
        return countryName?.ToUpperInvariant() switch
        {
            "UNITED STATES" or "USA" or "US" => "US",
            "CANADA" => "CA",
            "UK" or "GB" or "UNITED KINGDOM" => "GB",
            "GERMANY" or "DEUTSCHLAND" => "DE",
            "AUSTRALIA" => "AU",
            "FRANCE" => "FR",
            "JAPAN" => "JP",
            "NETHERLANDS" => "NL",
            "ITALY" => "IT",
            "SPAIN" => "ES",
            _ => countryName?.Length >= 2 ? countryName[..2].ToUpperInvariant() : "XX"
        };
    }
}
