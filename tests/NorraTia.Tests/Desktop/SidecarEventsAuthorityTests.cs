using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NorraTia.App.Desktop.Hosting;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Services.RailCommand;

namespace NorraTia.Tests.Desktop;

/// <summary>
/// The desktop's sidecar events subscriber: for a Live layout's active session with a healthy
/// sidecar, the authority the service resolves is the one its loop polls under.
/// </summary>
public class SidecarEventsAuthorityTests
{
    private sealed class RecordingEventClient : ISidecarEventClient
    {
        public TaskCompletionSource<long> Polled { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public Task<SidecarEventBatch?> PollAsync(long since, int timeoutMs, CancellationToken cancellationToken = default)
        {
            Polled.TrySetResult(since);
            return Task.FromResult<SidecarEventBatch?>(null);
        }
    }

    private sealed class HealthySidecar : ISidecarHealth
    {
        public SidecarHealthSnapshot GetCurrent() => new(true, true, DateTimeOffset.UtcNow);
    }

    [Fact]
    public async Task A_live_layout_with_a_healthy_sidecar_has_its_events_polled()
    {
        var events = new RecordingEventClient();
        var services = new ServiceCollection().AddDesktopApplication(new ConfigurationBuilder().Build());
        services.AddSingleton<IDbContextFactory<TenantDbContext>>(new InMemoryTenantContexts(
            new DbContextOptionsBuilder<TenantDbContext>().UseInMemoryDatabase(Guid.NewGuid().ToString()).Options));
        services.AddSingleton<ISidecarEventClient>(events);
        services.AddSingleton<ISidecarHealth>(new HealthySidecar());
        await using var provider = services.BuildServiceProvider();
        using (var scope = provider.CreateScope())
        {
            var context = scope.ServiceProvider.GetRequiredService<TenantDbContext>();
            var layout = Layout.Create(LocalOperatorCurrentUserService.DevOrganizationId, "Cedar Jct", "HO", LayoutStatus.Operational);
            layout.UpdateIntegrationSettings(OperationsIntegrationMode.Live, layout.SessionThemePolicy, null, false);
            context.Layouts.Add(layout);
            await context.SaveChangesAsync();
            var session = OpsSession.Create(LocalOperatorCurrentUserService.DevOrganizationId, Guid.NewGuid(), layout.Id, "Tuesday night", null);
            session.Start();
            context.OpsSessions.Add(session);
            await context.SaveChangesAsync();
        }
        var subscriber = provider.GetRequiredService<Ue5EventSubscriberService>();

        await subscriber.StartAsync(CancellationToken.None);
        var polled = await Task.WhenAny(events.Polled.Task, Task.Delay(TimeSpan.FromSeconds(10)));
        await subscriber.StopAsync(CancellationToken.None);

        Assert.Same(events.Polled.Task, polled);
    }
}
