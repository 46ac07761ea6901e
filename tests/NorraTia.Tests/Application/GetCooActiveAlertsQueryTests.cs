/*
 * Checks the COO active-alerts panel through GetCooActiveAlertsQueryHandler. One railroad has two
 * closed quarters with equal revenue. The first quarter's operating expense is high and the second
 * quarter's is lower. The tenant is set through a TenantService over the same context. The test
 * expects no alerts, so the older, worse quarter must not raise one once the latest quarter is
 * healthy.
 */
using NorraTia.Application.Queries.RailCommand.Roles.Coo;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Services;

namespace NorraTia.Tests.Application;

/// <summary>
/// The COO active-alerts panel through GetCooActiveAlertsQueryHandler on the device-side
/// TenantDbContext (EF InMemory).
/// </summary>
public class GetCooActiveAlertsQueryTests
{
    /// <summary>
    /// Opens a quarter, applies revenue 1,000,000 and the given operating expense, then closes the
    /// quarter three months after it opened. For the first quarter, that closing moment is when the
    /// second opens.
    /// </summary>
    private static RailroadFinancialState ClosedQuarter(Guid organization, Guid railroad, string quarter, DateTime opened, long operatingExpense)
    {
        var state = RailroadFinancialState.Open(organization, railroad, quarter, RailroadEra.EarlySteam, opened);
        state.ApplyIncomeStatementDeltas(revenueDelta: 1_000_000, operatingExpenseDelta: operatingExpense);
        state.Close(opened.AddMonths(3));
        return state;
    }

    [Fact]
    public async Task An_old_high_operating_ratio_raises_no_financial_alert_after_a_healthy_latest_quarter()
    {
        var (organization, railroad) = (Guid.NewGuid(), Guid.NewGuid());
        using var context = new TenantDbContext(InMemoryTenantContexts.NewDatabase());
        var tenant = new TenantService(context);
        tenant.SetCurrentTenant(organization);
        // Operating ratio is operating expense divided by revenue. That gives 900,000 / 1,000,000
        // = 0.90 for the older quarter and 500,000 / 1,000,000 = 0.50 for the latest.
        context.RailroadFinancialState.AddRange(
            ClosedQuarter(organization, railroad, "2025-Q1", new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc), 900_000),
            ClosedQuarter(organization, railroad, "2025-Q2", new DateTime(2025, 4, 1, 0, 0, 0, DateTimeKind.Utc), 500_000));
        await context.SaveChangesAsync();

        var result = await new GetCooActiveAlertsQueryHandler(context, tenant).HandleAsync(new GetCooActiveAlertsQuery());

        Assert.True(result.IsSuccess);
        Assert.Empty(result.Value!.Alerts);
    }
}
