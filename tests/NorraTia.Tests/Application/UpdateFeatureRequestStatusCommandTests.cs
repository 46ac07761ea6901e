/*
 * Checks the feature-request status handler on a single request. A move to Planned is accepted,
 * reported in lower case, and records the planned release and the official response. Shipping
 * without a version and an unknown status are both refused and leave the stored status unchanged,
 * while notifications go to a proxy that does nothing.
 */
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Application.Commands.Feedback;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Tests.Application;

/// <summary>
/// The team moves a feature request through its statuses: planning records the release,
/// shipping needs a version, an unknown status is refused (TenantDbContext on EF InMemory).
/// </summary>
public class UpdateFeatureRequestStatusCommandTests
{
    [Fact]
    public async Task Status_changes_follow_the_feature_request_rules()
    {
        var options = new DbContextOptionsBuilder<TenantDbContext>().UseInMemoryDatabase(Guid.NewGuid().ToString()).Options;
        using var context = new TenantDbContext(options);
        context.SetTenantId(Guid.NewGuid());
        // The request is saved first so that the handler finds it in the same context.
        var request = FeatureRequest.Create(Guid.NewGuid(), "Car cards", "Print car cards", "operations", null, null, true, false);
        context.FeatureRequests.Add(request);
        await context.SaveChangesAsync();
        // DispatchProxy.Create builds an IFeedbackNotificationService whose every call runs
        // NoNotifications.Invoke.
        var handler = new UpdateFeatureRequestStatusCommandHandler(
            context, DispatchProxy.Create<IFeedbackNotificationService, NoNotifications>(),
            NullLogger<UpdateFeatureRequestStatusCommandHandler>.Instance);
        // Builds a status change for the same request by a new user id, with no release, version
        // or response.
        UpdateFeatureRequestStatusCommand Command(string status) => new() { FeatureRequestId = request.Id, Status = status, UpdatedByUserId = Guid.NewGuid() };

        var planned = await handler.HandleAsync(new UpdateFeatureRequestStatusCommand
        {
            FeatureRequestId = request.Id, Status = "Planned", PlannedRelease = "2027.1", OfficialResponse = "Coming in spring"
        }, default);
        var shippedWithoutVersion = await handler.HandleAsync(Command("shipped"), default);
        var unknown = await handler.HandleAsync(Command("someday"), default);

        Assert.Equal((true, "planned"), (planned.IsSuccess, planned.NewStatus));
        Assert.Equal(("2027.1", "Coming in spring"), (request.PlannedRelease, request.OfficialResponse));
        Assert.False(shippedWithoutVersion.IsSuccess);
        Assert.False(unknown.IsSuccess);
        // AsNoTracking reads the stored row rather than the tracked request, showing that the
        // refused changes were not saved.
        Assert.Equal("planned", (await context.FeatureRequests.AsNoTracking().SingleAsync()).Status);
    }

    /// <summary>Notifications are sent and forgotten; here they go nowhere.</summary>
    public class NoNotifications : DispatchProxy
    {
        /// <summary>
        /// Returns a completed Task for every method, which fits only members whose return type
        /// accepts a plain Task. DispatchProxy needs this type to be public and not sealed, with a
        /// parameterless constructor.
        /// </summary>
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) => Task.CompletedTask;
    }
}
