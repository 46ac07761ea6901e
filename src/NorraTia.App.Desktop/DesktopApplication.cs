/*
 * Registers the desktop app's services in a DI container, wiring a local SQL Server database, a
 * shared backend API client and a set of sidecar HTTP clients. Most catalog interfaces are
 * singleton mode-aware wrappers. Each wrapper is given the briefcase context, a remote
 * implementation built on the one BackendClient, and a device-side implementation reached through
 * the scope factory. The device-side database options and the sidecar base address are both
 * computed once, at registration time. Every TenantDbContext is created by a private factory that
 * stamps the embedded operator organization's id on it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NorraTia.App.Desktop.Backend;
using NorraTia.App.Services;

using NorraTia.Application.Common;
using NorraTia.Application.Extensions;
using NorraTia.Application.Interfaces;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Services;
using NorraTia.Infrastructure.Services.RailCommand;

namespace NorraTia.App.Desktop.Hosting;

/// <summary>
/// Desktop composition root. Data access is device-side: a <c>TenantDbContext</c> on a local SQL Server
/// database, scoped to the embedded operator organization. Each catalog is mode-aware: it uses the
/// cloud backend while online and the device-side implementation when a briefcase is loaded.
/// </summary>
public static class DesktopApplication
{
    /// <summary>
    /// Convenience overload that passes JoinSidecarConfig.None as the join settings, so the sidecar
    /// address is chosen from that value's IsJoinMode and BaseAddress.
    /// </summary>
    public static IServiceCollection AddDesktopApplication(this IServiceCollection services, IConfiguration config)
        => AddDesktopApplication(services, config, JoinSidecarConfig.None);

    /// <summary>
    /// Returns the same collection so calls can be chained. The three null checks run before
    /// anything is registered, so a null argument leaves the collection untouched.
    /// </summary>
    public static IServiceCollection AddDesktopApplication(this IServiceCollection services, IConfiguration config, JoinSidecarConfig joinConfig)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(joinConfig);

        // The memory cache and the in-process IDistributedCache are both registered; ICacheService
        // is scoped, so each scope gets its own InMemoryCacheService instance.
        services.AddLogging();
        services.AddMemoryCache();
        services.AddDistributedMemoryCache();
        services.AddScoped<ICacheService, InMemoryCacheService>();

        // --- Device-side database ---
        var configuredConnectionString = config.GetConnectionString("DefaultConnection");
        // When DefaultConnection is missing or whitespace, the device falls back to a local
        // NorraTia_Offline database. The one-second connection timeout makes an absent local
        // server fail fast instead of stalling startup.
        var connectionString = string.IsNullOrWhiteSpace(configuredConnectionString)
            ? "Server=localhost;Database=NorraTia_Offline;Encrypt=False;Connection Timeout=1;" +
              "TrustServerCertificate=True"
            : configuredConnectionString;

        // The options are built once, here, and the same instance is shared by every context the
        // factory creates, so connection and provider settings cannot vary per context.
        var options = new DbContextOptionsBuilder<TenantDbContext>()
            .UseSqlServer(connectionString, sql =>
            {
                // Up to 3 retries with at most 5 seconds between attempts; a null
                // errorNumbersToAdd keeps only the provider's default transient error numbers.
                // With a retrying strategy, EF Core rejects user-started transactions unless they
                // run inside the execution strategy.
                sql.EnableRetryOnFailure(maxRetryCount: 3, maxRetryDelay: TimeSpan.FromSeconds(5), errorNumbersToAdd: null);
                // Queries that include collections are issued as several SQL statements instead of
                // one joined statement.
                sql.UseQuerySplittingBehavior(QuerySplittingBehavior.SplitQuery);
                // Each SQL command may run up to 120 seconds, far longer than the one-second
                // connection timeout of the fallback connection string.
                sql.CommandTimeout(120);
            })
            .Options;

        // The factory is a singleton because it only holds the shared options; the contexts it
        // creates are not shared.
        services.AddSingleton<IDbContextFactory<TenantDbContext>>(new LocalTenantDbContextFactory(options));
        // Each scope gets one context from the factory, already bound to the operator
        // organization, and the container disposes it when the scope ends.
        services.AddScoped<TenantDbContext>(sp => sp.GetRequiredService<IDbContextFactory<TenantDbContext>>().CreateDbContext());
        // IApplicationDbContext resolves to the same scoped instance, so code using either type
        // within one scope shares one change tracker and one connection.
        services.AddScoped<IApplicationDbContext>(sp => sp.GetRequiredService<TenantDbContext>());

        // Application-level services (handlers, repositories, etc.)
        services.AddApplication();

        // --- Desktop-specific overrides ---
        services.AddScoped<IUsageTracker, NoOpUsageTracker>();
        // The fully qualified names pick these specific implementations from the Application and
        // Infrastructure namespaces.
        services.AddScoped<ICorrelationContext, NorraTia.Application.Common.CorrelationContext>();
        services.AddScoped<IExceptionPersistenceService, NorraTia.Infrastructure.Services.ExceptionPersistenceService>();

        // Token store + backend API client.
        services.AddSingleton<ITokenStore, EncryptedFileTokenStore>();
        // One BackendClient instance serves sign-in, the remote catalogs, briefcase sync, the link
        // launcher and the ops realtime service; it reads credentials through the singleton
        // ITokenStore.
        services.AddSingleton(sp => new BackendClient(tokenStore: sp.GetRequiredService<ITokenStore>()));

        // Sign-in is served by the backend client.
        services.AddSingleton<IAuthService>(sp => sp.GetRequiredService<BackendClient>());
        // Each catalog switches between the remote (backend) implementation and the device-side one,
        // depending on the briefcase context. The device-side catalogs are scoped and reached through
        // the scope factory.
        services.AddScoped<DesktopOrganizationCatalog>();
        services.AddScoped<DesktopLayoutCatalog>();
        // The singleton wrapper is given the IServiceScopeFactory rather than the scoped
        // DesktopOrganizationCatalog. Resolving that scoped catalog into a singleton would pin one
        // instance, and one TenantDbContext, for the whole process. The same arrangement repeats
        // for the catalogs below.
        services.AddSingleton<IOrganizationCatalog>(sp =>
            new ModeAwareOrganizationCatalog(
                sp.GetRequiredService<NorraTia.App.Services.IBriefcaseContext>(),
                new RemoteOrganizationCatalog(sp.GetRequiredService<BackendClient>()),
                new ScopedDesktopOrganizationCatalog(sp.GetRequiredService<IServiceScopeFactory>())));
        services.AddSingleton<ILayoutCatalog>(sp =>
            new ModeAwareLayoutCatalog(
                sp.GetRequiredService<NorraTia.App.Services.IBriefcaseContext>(),
                new RemoteLayoutCatalog(sp.GetRequiredService<BackendClient>()),
                new ScopedDesktopLayoutCatalog(sp.GetRequiredService<IServiceScopeFactory>())));
        // Registered as scoped like the other device-side catalogs, because it is reached through
        // ScopedDesktopLayoutEditorCatalog and the scope factory.
        services.AddScoped<DesktopLayoutEditorCatalog>();
        // The device-side layout editor writes follow the catalogs' scope-factory pattern.
        services.AddScoped<DesktopLayoutEditorWriter>();
        services.AddSingleton<ILayoutEditorCatalog>(sp =>
            new ModeAwareLayoutEditorCatalog(
                sp.GetRequiredService<NorraTia.App.Services.IBriefcaseContext>(),
                new RemoteLayoutEditorCatalog(sp.GetRequiredService<BackendClient>()),
                new ScopedDesktopLayoutEditorCatalog(sp.GetRequiredService<IServiceScopeFactory>())));
        // Writes follow the same switch as reads: the briefcase context decides whether an edit
        // goes to the backend or to the device-side writer.
        services.AddSingleton<ILayoutEditorWriter>(sp =>
            new ModeAwareLayoutEditorWriter(
                sp.GetRequiredService<NorraTia.App.Services.IBriefcaseContext>(),
                new RemoteLayoutEditorWriter(sp.GetRequiredService<BackendClient>()),
                new ScopedDesktopLayoutEditorWriter(sp.GetRequiredService<IServiceScopeFactory>())));
        services.AddScoped<DesktopSessionCatalog>();
        // Session reads switch between the remote and device-side implementations the same way as
        // the organization and layout catalogs.
        services.AddSingleton<ISessionCatalog>(sp =>
            new ModeAwareSessionCatalog(
                sp.GetRequiredService<NorraTia.App.Services.IBriefcaseContext>(),
                new RemoteSessionCatalog(sp.GetRequiredService<BackendClient>()),
                new ScopedDesktopSessionCatalog(sp.GetRequiredService<IServiceScopeFactory>())));
        services.AddScoped<DesktopOpsSessionCatalog>();
        services.AddSingleton<IOpsSessionCatalog>(sp =>
            new ModeAwareOpsSessionCatalog(
                sp.GetRequiredService<NorraTia.App.Services.IBriefcaseContext>(),
                new RemoteOpsSessionCatalog(sp.GetRequiredService<BackendClient>()),
                new ScopedDesktopOpsSessionCatalog(sp.GetRequiredService<IServiceScopeFactory>())));
        // Live ops session updates; transient so each consumer owns its instance.
        services.AddTransient<IOpsSessionRealtime>(sp => new DesktopOpsSessionRealtime(
            sp.GetRequiredService<BackendClient>(),
            sp.GetRequiredService<ISidecarCommandClient>(),
            sp.GetRequiredService<IServiceScopeFactory>(),
            sp.GetRequiredService<ICurrentLayoutContext>(),
            sp.GetRequiredService<IDesktopAlertSink>(),
            sp.GetRequiredService<ILogger<DesktopOpsSessionRealtime>>()));
        // The readiness catalog is registered like the others, with a remote side built on
        // BackendClient.
        services.AddScoped<DesktopOpsReadinessCatalog>();
        services.AddSingleton<IOpsReadinessCatalog>(sp =>
            new ModeAwareOpsReadinessCatalog(
                sp.GetRequiredService<NorraTia.App.Services.IBriefcaseContext>(),
                new RemoteOpsReadinessCatalog(sp.GetRequiredService<BackendClient>()),
                new ScopedDesktopOpsReadinessCatalog(sp.GetRequiredService<IServiceScopeFactory>())));
        services.AddScoped<DesktopCtcPanelCatalog>();
        // Here the remote side is constructed with no BackendClient; the Yardmaster, Conductor and
        // Trainmaster wrappers below are built the same way.
        services.AddSingleton<ICtcPanelCatalog>(sp =>
            new ModeAwareCtcPanelCatalog(
                sp.GetRequiredService<NorraTia.App.Services.IBriefcaseContext>(),
                new RemoteCtcPanelCatalog(),
                new ScopedDesktopCtcPanelCatalog(sp.GetRequiredService<IServiceScopeFactory>())));
        services.AddScoped<DesktopYardmasterCatalog>();
        services.AddSingleton<IYardmasterCatalog>(sp =>
            new ModeAwareYardmasterCatalog(
                sp.GetRequiredService<NorraTia.App.Services.IBriefcaseContext>(),
                new RemoteYardmasterCatalog(),
                new ScopedDesktopYardmasterCatalog(sp.GetRequiredService<IServiceScopeFactory>())));
        // Hardware connection records use a remote implementation over BackendClient and a scoped
        // device-side one.
        services.AddScoped<DesktopHardwareConnectionCatalog>();
        services.AddSingleton<IHardwareConnectionCatalog>(sp =>
            new ModeAwareHardwareConnectionCatalog(
                sp.GetRequiredService<NorraTia.App.Services.IBriefcaseContext>(),
                new RemoteHardwareConnectionCatalog(sp.GetRequiredService<BackendClient>()),
                new ScopedDesktopHardwareConnectionCatalog(sp.GetRequiredService<IServiceScopeFactory>())));
        // The crew catalog is registered like the others. The crew notification services
        // registered at the end of this method are scoped, like the device-side catalog.
        services.AddScoped<DesktopCrewCatalog>();
        services.AddSingleton<ICrewCatalog>(sp =>
            new ModeAwareCrewCatalog(
                sp.GetRequiredService<NorraTia.App.Services.IBriefcaseContext>(),
                new RemoteCrewCatalog(sp.GetRequiredService<BackendClient>()),
                new ScopedDesktopCrewCatalog(sp.GetRequiredService<IServiceScopeFactory>())));
        services.AddScoped<DesktopRosterCatalog>();
        services.AddSingleton<IRosterCatalog>(sp =>
            new ModeAwareRosterCatalog(
                sp.GetRequiredService<NorraTia.App.Services.IBriefcaseContext>(),
                new RemoteRosterCatalog(sp.GetRequiredService<BackendClient>()),
                new ScopedDesktopRosterCatalog(sp.GetRequiredService<IServiceScopeFactory>())));
        services.AddScoped<DesktopConductorCatalog>();
        services.AddSingleton<IConductorCatalog>(sp =>
            new ModeAwareConductorCatalog(
                sp.GetRequiredService<NorraTia.App.Services.IBriefcaseContext>(),
                new RemoteConductorCatalog(),
                new ScopedDesktopConductorCatalog(sp.GetRequiredService<IServiceScopeFactory>())));
        services.AddScoped<DesktopTrainmasterCatalog>();
        services.AddSingleton<ITrainmasterCatalog>(sp =>
            new ModeAwareTrainmasterCatalog(
                sp.GetRequiredService<NorraTia.App.Services.IBriefcaseContext>(),
                new RemoteTrainmasterCatalog(),
                new ScopedDesktopTrainmasterCatalog(sp.GetRequiredService<IServiceScopeFactory>())));
        // The open-in-browser links come from the same BackendClient as the catalogs.
        services.AddSingleton<IExternalLinkLauncher>(sp =>
            new DesktopExternalLinkLauncher(sp.GetRequiredService<BackendClient>()));
        // User preferences switch between the backend and the device-side store like the other
        // catalogs.
        services.AddScoped<DesktopUserPreferencesCatalog>();
        services.AddSingleton<IUserPreferencesCatalog>(sp =>
            new ModeAwareUserPreferencesCatalog(
                sp.GetRequiredService<NorraTia.App.Services.IBriefcaseContext>(),
                new RemoteUserPreferencesCatalog(sp.GetRequiredService<BackendClient>()),
                new ScopedDesktopUserPreferencesCatalog(sp.GetRequiredService<IServiceScopeFactory>())));
        // The editor's element-type catalog: a holder filled by ElementTypeCatalogLoader, exposed
        // as IElementTypeCatalog.
        services.AddSingleton<ElementTypeCatalogHolder>();
        // IElementTypeCatalog resolves to the same holder singleton, so whatever
        // ElementTypeCatalogLoader puts into the holder is what every consumer, including the
        // offline palette catalog, reads.
        services.AddSingleton<IElementTypeCatalog>(sp => sp.GetRequiredService<ElementTypeCatalogHolder>());
        // The loader is a singleton, so it shares the one holder instance registered above.
        services.AddSingleton<ElementTypeCatalogLoader>();
        // The palette catalog: remote while online, otherwise derived from the element-type catalog.
        services.AddSingleton<IElementPaletteCatalog>(sp =>
            new ModeAwareElementPaletteCatalog(
                sp.GetRequiredService<NorraTia.App.Services.IBriefcaseContext>(),
                new RemoteElementPaletteCatalog(sp.GetRequiredService<BackendClient>()),
                new DesktopElementPaletteCatalog(sp.GetRequiredService<IElementTypeCatalog>())));

        // One briefcase context per process, plus the offline scope policy.
        services.AddSingleton<NorraTia.App.Services.IBriefcaseContext, BriefcaseContext>();
        // The briefcase context and the scope policy are process-wide, so every singleton wrapper
        // reads the same mode.
        services.AddSingleton<IOfflineScopePolicy, OfflineScopePolicy>();
        // Briefcase loading and sync.
        services.AddSingleton<IBriefcaseLoader>(_ => new RspkgBriefcaseLoader());
        // Sync talks to the backend through the shared BackendClient.
        services.AddSingleton<IBriefcaseSyncService>(sp =>
            new BriefcaseSyncService(sp.GetRequiredService<BackendClient>()));
        // Sidecar base address: the join target when joining a host, otherwise the local sidecar port.
        string sidecarBase;
        // Example: in join mode with a BaseAddress set, the target is that Uri's string form. In
        // join mode with a null BaseAddress, or outside join mode, the target is the loopback
        // address on port 5080 with a trailing slash.
        if (joinConfig.IsJoinMode) sidecarBase = joinConfig.BaseAddress?.ToString() ?? $"http://127.0.0.1:{5080}/";
        else sidecarBase = $"http://127.0.0.1:{5080}/";
        // The chosen address is fixed here at registration, so a later change to the join settings
        // does not move existing clients. TimeoutSeconds keeps the value SidecarOptions
        // initializes it to.
        services.AddSingleton(new SidecarOptions { BaseAddress = sidecarBase });

        // Hardware telemetry from the sidecar and the health service built on it.
        services.AddSingleton<IHardwareTelemetryService>(sp => new SidecarHardwareTelemetryService(SidecarHttp(sp)));
        // Health is derived from the telemetry singleton, so both observe the same sidecar client.
        services.AddSingleton<ISidecarHealth>(sp => new SidecarHealth(
                sp.GetRequiredService<IHardwareTelemetryService>()));

        // The pairing credential, shared by all token consumers.
        services.AddSingleton<NorraTia.App.Desktop.Hosting.Pairing.SidecarPairingCredential>();
        // LAN pairing: mDNS sidecar discovery + the pairing client on the sidecar's endpoints.
        services.AddSingleton<NorraTia.App.Desktop.Hosting.Pairing.ISidecarDiscoveryClient>(_ =>
            new NorraTia.App.Desktop.Hosting.Pairing.MdnsSidecarDiscoveryClient());
        // The pairing client gets a delegate rather than a client, because a sidecar found by
        // discovery has an address unknown at registration. Each call of the delegate creates a
        // new HttpClient for the given address, using the configured REST timeout.
        services.AddSingleton<NorraTia.App.Desktop.Hosting.Pairing.ISidecarPairingClient>(sp =>
            new NorraTia.App.Desktop.Hosting.Pairing.SidecarPairingClient(baseAddress => new HttpClient
            {
                BaseAddress = baseAddress,
                Timeout = TimeSpan.FromSeconds(sp.GetRequiredService<SidecarOptions>().TimeoutSeconds),
            }));

        // The token provider has its own sidecar HttpClient and the shared pairing credential; the
        // throttle, event and command clients all obtain tokens from this single instance.
        services.AddSingleton(sp => new SidecarTokenProvider(
            SidecarHttp(sp), sp.GetRequiredService<NorraTia.App.Desktop.Hosting.Pairing.SidecarPairingCredential>()));

        // Throttle calls go through a separate REST client but authenticate through the shared
        // token provider.
        services.AddSingleton<IThrottleService>(sp => new SidecarThrottleService(
            SidecarHttp(sp),
            sp.GetRequiredService<SidecarTokenProvider>()));
        // The event stream uses its own client with a longer timeout than the REST calls.
        services.AddSingleton<NorraTia.Application.Interfaces.ISidecarEventClient>(sp => new SidecarEventClient(
            LongPollSidecarHttp(sp),
            sp.GetRequiredService<SidecarTokenProvider>()
        ));
        // The command client gets its own REST client; the ops realtime service resolves this
        // singleton.
        services.AddSingleton<NorraTia.Application.Interfaces.ISidecarCommandClient>(sp => new SidecarCommandClient(
            SidecarHttp(sp),
            sp.GetRequiredService<SidecarTokenProvider>()
        ));
        // The assignment board is read from the throttle service singleton rather than from its
        // own HTTP client.
        services.AddSingleton<NorraTia.Application.Interfaces.ISidecarAssignmentBoardSource>(sp => new ThrottleAssignmentBoardSource(sp.GetRequiredService<IThrottleService>()));
        // Capability reporting is a singleton desktop implementation.
        services.AddSingleton<INodeCapabilityService, DesktopNodeCapabilityService>();
        // The Ops read path.
        DesktopOpsReadPipeline.AddDesktopOpsReadPipeline(services);
        // The current user is the local device operator.
        services.AddScoped<NorraTia.Application.Interfaces.ICurrentUserService, LocalOperatorCurrentUserService>();

        // The tenant resolves to the embedded operator organization.
        services.AddScoped<NorraTia.Application.Common.ITenantService, LocalTenantService>();

        // The crew commands the crew catalog sends notify through these: in-app rows, then Web Push
        // when the Vapid settings are given.
        services.Configure<NorraTia.Infrastructure.Configuration.VapidOptions>(config.GetSection(NorraTia.Infrastructure.Configuration.VapidOptions.SectionName));
        // Push, notification and crew notification services are scoped, matching the scoped
        // device-side catalogs that use them; VapidOptions is bound from its configuration section
        // just above.
        services.AddScoped<NorraTia.Application.Interfaces.IPushNotificationService, NorraTia.Infrastructure.Services.PushNotificationService>();
        services.AddScoped<NorraTia.Application.Interfaces.INotificationService, NorraTia.Infrastructure.Services.NotificationService>();
        services.AddScoped<NorraTia.Application.Interfaces.ICrewNotificationService, NorraTia.Infrastructure.Services.CrewNotificationService>();
        // The same collection is returned for chaining.
        return services;
    }

    /// <summary>
    /// A client for the sidecar's REST calls, with the configured timeout. The event stream gets its own
    /// client from <see cref="LongPollSidecarHttp"/>.
    /// </summary>
    private static HttpClient SidecarHttp(IServiceProvider sp)
    {
        // Options are read at resolution time, so the address fixed during registration is used.
        var options = sp.GetRequiredService<SidecarOptions>();
        // Each call creates a new HttpClient, so every singleton built with it owns a separate
        // client. A malformed BaseAddress makes new Uri throw when the first such service is
        // resolved. The trailing slash lets relative request paths append to the base rather than
        // replace its last segment.
        return new HttpClient { BaseAddress = new Uri(options.BaseAddress), Timeout = TimeSpan.FromSeconds(options.TimeoutSeconds) };
    }

    /// <summary>
    /// Used only for the event stream; its timeout is fixed rather than taken from SidecarOptions.
    /// </summary>
    private static HttpClient LongPollSidecarHttp(IServiceProvider sp)
    {
        var options = sp.GetRequiredService<SidecarOptions>();
        // 40 seconds gives a waiting event request time to be answered before HttpClient cancels
        // it.
        return new HttpClient { BaseAddress = new Uri(options.BaseAddress), Timeout = TimeSpan.FromSeconds(40) };
    }

    /// <summary>
    /// Creates tenant contexts bound to the local operator organization.
    /// </summary>
    private sealed class LocalTenantDbContextFactory : IDbContextFactory<TenantDbContext>
    {
        /// <summary>
        /// The shared options from the method above; the factory never changes them.
        /// </summary>
        private readonly DbContextOptions<TenantDbContext> _options;

        public LocalTenantDbContextFactory(DbContextOptions<TenantDbContext> options)
        {
            _options = options;
        }

        /// <summary>
        /// Returns a new context on each call; the scoped registration disposes it, but direct
        /// callers of the factory must dispose it themselves.
        /// </summary>
        public TenantDbContext CreateDbContext()
        {
            var context = new TenantDbContext(_options);
            // The tenant id comes from DevOrganizationId and not from ITenantService, so every
            // context from this factory is bound to that organization.
            context.SetTenantId(LocalOperatorCurrentUserService.DevOrganizationId);
            return context;
        }
    }

    /// <summary>
    /// Device-local <see cref="ITenantService"/>: defaults to the embedded operator org
    /// (see <see cref="LocalOperatorCurrentUserService.DevOrganizationId"/>) and returns to it when cleared.
    /// </summary>
    private sealed class LocalTenantService : NorraTia.Application.Common.ITenantService
    {
        /// <summary>
        /// Because the service is scoped, each scope starts at the operator organization, and
        /// SetCurrentTenant lasts only for that scope.
        /// </summary>
        private Guid _tenant = LocalOperatorCurrentUserService.DevOrganizationId;

        /// <summary>
        /// Never null, since the field always holds a Guid.
        /// </summary>
        public Guid? CurrentTenantId => _tenant;
        public Guid GetCurrentTenantId() => _tenant;
        public void SetCurrentTenant(Guid tenantId) => _tenant = tenantId;
        /// <summary>
        /// Clearing resets to the operator organization instead of leaving the tenant unset.
        /// </summary>
        public void ClearCurrentTenant() => _tenant = LocalOperatorCurrentUserService.DevOrganizationId;
    }

    /// <summary>
    /// Usage tracking is a no-op on the desktop.
    /// </summary>
    private sealed class NoOpUsageTracker : IUsageTracker
    {
        /// <summary>
        /// Each method returns an already-completed task and records nothing, so callers awaiting
        /// tracking never wait or fail.
        /// </summary>
        public Task TrackAsync(NorraTia.Application.Models.UsageEvent evt, CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task TrackCommandAsync<TCommand>(TCommand command, TimeSpan duration, bool success, string? errorMessage = null, string? operationCode = null, CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task TrackQueryAsync<TQuery>(TQuery query, TimeSpan duration, int resultCount, CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task TrackPageViewAsync(string pageName, string? referrer = null, Dictionary<string, object>? metadata = null, CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task TrackInteractionAsync(string interactionType, string elementName, Dictionary<string, object>? metadata = null, CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task TrackExternalCallAsync(string serviceName, string operationName, TimeSpan duration, bool success, int? tokenCount = null, decimal? costUsd = null, CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task TrackBusinessEventAsync(string eventName, Dictionary<string, object>? metadata = null, CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task TrackErrorAsync(Exception exception, string? context = null, CancellationToken cancellationToken = default) => Task.CompletedTask;
    }
}
