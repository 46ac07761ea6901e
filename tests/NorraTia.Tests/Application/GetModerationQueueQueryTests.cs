/*
 * Checks that GetModerationQueueQueryHandler, given a priority name as text, returns only the
 * reports with that priority. Three reports of different severities are seeded in one
 * organization, and the current-user fake answers with that organization's id.
 */
using NorraTia.Application.Features.Moderation.Queries;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Identity;
using NorraTia.Infrastructure.Data;
using static NorraTia.Tests.Application.ScheduledJobTests;

namespace NorraTia.Tests.Application;

/// <summary>
/// Reading the moderation queue through the Features GetModerationQueueQueryHandler on the EF InMemory
/// TenantDbContext.
/// </summary>
public class GetModerationQueueQueryTests
{
    [Fact]
    public async Task A_priority_filter_returns_only_the_pending_reports_of_that_priority()
    {
        var (organization, reporter, reported) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        using var context = new TenantDbContext(InMemoryTenantContexts.NewDatabase());
        context.SetTenantId(organization);
        context.Users.AddRange(new ApplicationUser { Id = reporter, UserName = "ann@example.org" }, new ApplicationUser { Id = reported, UserName = "bob@example.org" });
        foreach (var (severity, title) in new[] { (PlayerReportSeverity.Critical, "Threats"), (PlayerReportSeverity.Low, "Spam"), (PlayerReportSeverity.Minor, "Rude") })
        {
            var report = PlayerReport.Create(organization, reporter, reported, PlayerReportCategory.Other, severity, title, "details");
            // Each report is saved after SetPriority, so the filter runs on whatever priority it
            // assigned; only the report titled Threats is expected to match Critical.
            report.SetPriority();
            context.PlayerReports.Add(report);
        }
        await context.SaveChangesAsync();

        // The lambda ignores the member called and its arguments and returns the organization id,
        // so every call on the fake yields it.
        var queue = await new GetModerationQueueQueryHandler(context, Fake<ICurrentUserService>.With((method, args) => organization))
            .HandleAsync(new GetModerationQueueQuery { PriorityFilter = "Critical" }, default);

        Assert.Equal("Threats", Assert.Single(queue.Value!).Title);
    }
}
