using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Application.Commands.Feedback;
using NorraTia.Application.Interfaces;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Services.Security;
using static NorraTia.Tests.Application.UpdateFeatureRequestStatusCommandTests;

namespace NorraTia.Tests.Application;

/// <summary>
/// A bug report is stored with its text and browser context cleaned: credentials, tokens and
/// control characters never reach the database (TenantDbContext on EF InMemory).
/// </summary>
public class CreateBugReportCommandTests
{
    [Fact]
    public async Task Secrets_in_the_report_and_its_browser_context_are_redacted_before_storing()
    {
        var org = Guid.NewGuid();
        var options = new DbContextOptionsBuilder<TenantDbContext>().UseInMemoryDatabase(Guid.NewGuid().ToString()).Options;
        using var context = new TenantDbContext(options);
        context.SetTenantId(org);
        var handler = new CreateBugReportCommandHandler(context, new FeedbackSanitizer(new ExternalContentSanitizer()),
            DispatchProxy.Create<IStorageService, NoNotifications>(), DispatchProxy.Create<IFeedbackNotificationService, NoNotifications>(),
            NullLogger<CreateBugReportCommandHandler>.Instance);
        const string jwt = "eyJhbGciOiJIUzI1NiJ9.eyJzdWIiOiIxIn0.c2lnbmF0dXJl";

        var result = await handler.HandleAsync(new CreateBugReportCommand
        {
            OrganizationId = org,
            ReportedByUserId = Guid.NewGuid(),
            Title = "Login\u202E fails",
            Description = "I typed password=hunter2 and got Authorization: Bearer abc.def.ghi",
            PageUrl = "https://app.example/login?next=%2Fyard&access_token=xyz#section",
            LocalStorageSnapshot = $$"""{"auth":{"refreshToken":"r-123","user":"ann"},"theme":"dark","last":"{{jwt}}"}""",
            BrowserInfo = "Firefox 130",
        }, default);

        Assert.True(result.IsSuccess, result.ErrorMessage);
        var report = await context.BugReports.AsNoTracking().SingleAsync();
        Assert.Equal("Login fails", report.Title);
        Assert.Equal("I typed password=[REDACTED] and got Authorization: Bearer [REDACTED]", report.Description);
        Assert.Equal("https://app.example/login?next=%2Fyard#section", report.PageUrl);
        Assert.Equal("""{"auth":{"refreshToken":"[REDACTED]","user":"ann"},"theme":"dark","last":"[REDACTED]"}""", report.LocalStorageSnapshot);
        Assert.Equal("Firefox 130", report.BrowserInfo);
    }
}
