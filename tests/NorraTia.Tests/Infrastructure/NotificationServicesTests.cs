using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using NorraTia.App.Desktop.Hosting;
using NorraTia.Application.Commands.BatchCatalog;
using NorraTia.Application.Commands.Crew;
using NorraTia.Application.Commands.Transfers;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Notifications;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.Identity;
using NorraTia.Infrastructure.Configuration;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Services;
using static NorraTia.Tests.Application.ScheduledJobTests;

namespace NorraTia.Tests.Infrastructure;

/// <summary>
/// In-app notifications (rows the notification screens read, handed on to push) as the transfer and
/// crew commands send them, and the batch catalog's progress notices.
/// </summary>
public class NotificationServicesTests
{
    /// <summary>
    /// The operator organization that owns the seeded stock, crew, train and batch records.
    /// </summary>
    private static readonly Guid Org = LocalOperatorCurrentUserService.DevOrganizationId;

    [Fact]
    public async Task Initiating_a_transfer_notifies_the_recipient_in_their_home_organization()
    {
        var factory = new InMemoryTenantContexts(InMemoryTenantContexts.NewDatabase());
        using var context = factory.CreateDbContext();
        // The recipient's home organization is this club, and that is where the notification must
        // be filed, not under the sender's organization.
        var club = Organization.Create("Everett Club", OrganizationType.Club, "club@example.org");
        var recipient = new ApplicationUser { Id = Guid.NewGuid(), Email = "ann@example.org", UserName = "ann@example.org" };
        var stock = RollingStock.Create(Org, "GN", "Great Northern", RollingStockType.Boxcar, "HO");
        context.Organizations.Add(club);
        context.Users.Add(recipient);
        context.OrganizationMemberships.Add(OrganizationMembership.CreateHomeOrganizationMembership(recipient.Id, club.Id));
        context.RollingStocks.Add(stock);
        await context.SaveChangesAsync();
        var notifications = new NotificationService(context,
            new PushNotificationService(context, NullLogger<PushNotificationService>.Instance, Options.Create(new VapidOptions())));

        // The email differs in case from the stored one, so success shows the recipient is found
        // regardless of letter case.
        var result = await new InitiateTransferCommandHandler(context, new LocalOperatorCurrentUserService(), notifications,
                NullLogger<InitiateTransferCommandHandler>.Instance)
            .HandleAsync(new InitiateTransferCommand { RollingStockId = stock.Id, RecipientEmail = "Ann@example.org", TransferType = TransferType.Gift });

        Assert.True(result.IsSuccess, result.ErrorMessage);
        // Global query filters are dropped so the row is read whatever organization it was filed
        // under.
        var notification = await context.Notifications.IgnoreQueryFilters().SingleAsync();
        Assert.Equal((recipient.Id, club.Id, LocalOperatorCurrentUserService.LocalUserId), (notification.UserId, notification.OrganizationId, notification.SenderId!.Value));
        Assert.Equal((NotificationType.TransferRequest, "TransferRequest", result.TransferRequestId), (notification.Type, notification.EntityType, notification.EntityId));
        // With default VapidOptions and no push subscription stored, the row stays marked as not
        // pushed.
        Assert.False(notification.DeliveredPush);
    }

    [Fact]
    public async Task A_notification_is_pushed_unless_the_user_turned_push_off()
    {
        using var context = new InMemoryTenantContexts(InMemoryTenantContexts.NewDatabase()).CreateDbContext();
        var (pushOn, pushOff) = (Guid.NewGuid(), Guid.NewGuid());
        // Only pushOff gets a preferences row, with push turned off. pushOn has none, and the test
        // expects it to be pushed to.
        var preferences = NotificationPreferences.CreateDefault(pushOff);
        preferences.EnablePushNotifications = false;
        context.NotificationPreferences.Add(preferences);
        await context.SaveChangesAsync();
        var push = new DevicesReached();

        await new NotificationService(context, push).SendBulkNotificationAsync([pushOn, pushOff], "Ops session tonight", "Doors at 7", NotificationType.Announcement);

        Assert.Equal([pushOn], push.Users);
        var rows = await context.Notifications.ToListAsync();
        Assert.Equal(2, rows.Count);
        // Both users get a row, and DeliveredPush follows whether the push for that user went out.
        Assert.True(rows.Single(n => n.UserId == pushOn).DeliveredPush);
        Assert.False(rows.Single(n => n.UserId == pushOff).DeliveredPush);
    }

    [Fact]
    public async Task Assigning_crew_on_the_desktop_notifies_the_crew_members_user()
    {
        var services = InMemoryTenantContexts.Desktop();
        using var provider = services.BuildServiceProvider();
        using var scope = provider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<TenantDbContext>();
        var user = Guid.NewGuid();
        // The crew member is tied to a user account, and the notification goes to that user id,
        // not to the crew member's id.
        var crew = CrewMember.Create(Org, "Dale Ortiz", "DO", [CrewRole.Engineer], userId: user);
        var train = Train.Create(Guid.NewGuid(), Org, "Way Freight");
        context.AddRange(crew, train);
        await context.SaveChangesAsync();

        // The dispatcher comes from the same scope as the seeding context.
        var result = await scope.ServiceProvider.GetRequiredService<IDispatcher>()
            .SendAsync(new AssignCrewCommand { CrewMemberId = crew.Id, TrainId = train.Id, DccAddress = 4412, Role = CrewRole.Engineer });

        Assert.True(result.IsSuccess, result.Error);
        var notification = await context.Notifications.SingleAsync();
        Assert.Equal((user, "Train assignment"), (notification.UserId, notification.Title));
        // The message carries the DCC address from the command.
        Assert.Contains("DCC address 4412", notification.Message);
    }

    [Fact]
    public async Task A_processed_batch_item_is_published_as_photo_progress_of_its_job()
    {
        using var context = new InMemoryTenantContexts(InMemoryTenantContexts.NewDatabase()).CreateDbContext();
        var job = BatchCatalogJob.CreateBatchUpload(Org, "Shelf 3");
        var photo = Photo.Create(Org, Guid.NewGuid(), "BatchCatalogItem", "local://shelf3/1.jpg", "1.jpg", "image/jpeg", 3,
            PhotoPosition.Left, LocalOperatorCurrentUserService.LocalUserId);
        context.AddRange(job, photo);
        await context.SaveChangesAsync();
        // The item links the already saved job and photo by their ids.
        var item = BatchCatalogItem.CreateForPhoto(Org, job.Id, photo.Id, 1, "1.jpg", 3);
        context.Add(item);
        await context.SaveChangesAsync();
        var published = new List<PhotoProgressNotification>();
        // Records the first argument of each progress call as the published notice.
        var progress = Fake<IProgressNotificationService>.With((_, args) =>
        {
            published.Add((PhotoProgressNotification)args![0]!);
            return Task.CompletedTask;
        });
        // Storage hands back a three-byte stream and vision a fixed GN 40112 HO reading for the
        // item to process.
        var storage = Fake<IStorageService>.With((_, _) => Task.FromResult<Stream>(new MemoryStream([1, 2, 3])));
        var vision = Fake<IVisionService>.With((_, _) => Task.FromResult(new VisionAnalysisDto { ReportingMark = "GN", RoadNumber = "40112", Scale = "HO" }));
        // The push and Telegram fakes throw NotSupportedException on any call.
        var notifications = new BatchCatalogNotificationService(context, progress, Fake<IPushNotificationService>.With((_, _) => throw new NotSupportedException()));

        var result = await new ProcessBatchItemCommandHandler(context, Fake<ITenantService>.With((_, _) => Org), vision, storage, notifications,
                Fake<ITelegramNotificationService>.With((_, _) => throw new NotSupportedException()), NullLogger<ProcessBatchItemCommandHandler>.Instance)
            .HandleAsync(new ProcessBatchItemCommand { ItemId = item.Id, OrganizationId = Org });

        Assert.True(result.Success, result.ErrorMessage);
        var notice = Assert.Single(published);
        // The notice names the job as its vision batch and reports the item's photo as Completed.
        Assert.Equal((Org, photo.Id, job.Id, "Completed"), (notice.OrganizationId, notice.PhotoId, notice.VisionBatchId!.Value, notice.Status));
    }

    /// <summary>Push stand-in: every user has one device that takes the message.</summary>
    private sealed class DevicesReached : IPushNotificationService
    {
        /// <summary>
        /// The users reached, in call order.
        /// </summary>
        public List<Guid> Users { get; } = [];

        /// <summary>
        /// Records the user and reports the message as taken, as if the user's one device received
        /// it.
        /// </summary>
        public Task<bool> SendPushNotificationAsync(Guid userId, string title, string body, string url = null, CancellationToken cancellationToken = default)
        {
            Users.Add(userId);
            return Task.FromResult(true);
        }

        /// <summary>
        /// The remaining members throw NotSupportedException.
        /// </summary>
        public Task<int> SendBulkPushNotificationsAsync(IEnumerable<Guid> userIds, string title, string body, string url = null, CancellationToken cancellationToken = default)
            => throw new NotSupportedException();

        public Task CleanupExpiredSubscriptionsAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();

        public Task<bool> HasActivePushSubscriptionAsync(Guid userId, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }
}
