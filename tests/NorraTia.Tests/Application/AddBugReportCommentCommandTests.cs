/*
 * Seeds one bug report, three users and their follower rows into a fresh in-memory tenant
 * database, then runs the comment handler with a notification service whose e-mail dependency is a
 * DispatchProxy. The proxy appends each call's first argument to a static list, which the test
 * empties after seeding and then compares with the single address expected.
 */
using System.Reflection;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Application.Commands.Feedback;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Identity;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Services;

namespace NorraTia.Tests.Application;

/// <summary>
/// Commenting on a bug report through AddBugReportCommentCommandHandler and the feedback
/// notification service on the device-side TenantDbContext (EF InMemory), with an e-mail service
/// that records whom it mails.
/// </summary>
public class AddBugReportCommentCommandTests
{
    public class RecordingEmail : DispatchProxy
    {
        /// <summary>
        /// Static, so the test reads recipients without a reference to the proxy; being shared, it
        /// must be cleared before acting.
        /// </summary>
        public static readonly List<string> To = new();

        /// <summary>
        /// Every method called through the proxy lands here: its first argument is recorded as a
        /// string and a completed Task is returned.
        /// </summary>
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            To.Add((string)args![0]!);
            return Task.CompletedTask;
        }
    }

    [Fact]
    public async Task A_comment_mails_the_followers_who_asked_for_comment_notices_but_not_the_commenter()
    {
        var org = Guid.NewGuid();
        // All three follow the report: the commenter and the follower ask for comment notices, the
        // quiet one does not.
        var (commenter, follower, quiet) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        using var context = new TenantDbContext(InMemoryTenantContexts.NewDatabase());
        context.SetTenantId(org);
        var report = BugReport.Create(org, Guid.NewGuid(), "Turnout flickers", "Panel turnout 4 flickers", "ui", "low");
        context.AddRange(report,
            new ApplicationUser { Id = commenter, UserName = "cy", Email = "cy@example.org" },
            new ApplicationUser { Id = follower, UserName = "fay", Email = "fay@example.org" },
            new ApplicationUser { Id = quiet, UserName = "quinn", Email = "quinn@example.org" },
            BugReportFollower.Create(report.Id, commenter, org, notifyOnComments: true),
            BugReportFollower.Create(report.Id, follower, org, notifyOnComments: true),
            BugReportFollower.Create(report.Id, quiet, org, notifyOnComments: false));
        // Saved before the handler is built, so its queries see the seeded rows.
        await context.SaveChangesAsync();
        RecordingEmail.To.Clear();
        var notifications = new FeedbackNotificationService(context, DispatchProxy.Create<IEmailService, RecordingEmail>(), null!,
            NullLogger<FeedbackNotificationService>.Instance);
        var handler = new AddBugReportCommentCommandHandler(context, notifications, NullLogger<AddBugReportCommentCommandHandler>.Instance);

        var result = await handler.HandleAsync(new AddBugReportCommentCommand
        {
            BugReportId = report.Id, UserId = commenter, OrganizationId = org, Content = "Same here on turnout 5.",
        }, default);

        Assert.True(result.IsSuccess, result.ErrorMessage);
        // Exactly one mail: fay gets it, cy is excluded as the commenter and quinn by opting out.
        Assert.Equal(["fay@example.org"], RecordingEmail.To);
    }
}
